/*
 * Checks the IOT classes through their public behaviour: how WorkOrder is written to and read from
 * JSON with Newtonsoft.Json, how its copy constructor and AddResult share one result list, how
 * test values are rounded, that the string extensions Crypt and Decrypt reverse each other, and
 * which message CertificateHelper gives for each missing or invalid argument.
 */
using System;
using System.IO;
using System.Linq;
using BrakeCheckConnected.IOT;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorriLix.Tests
{
    public class IotTests
    {
        [Fact]
        public void WorkOrderJsonCarriesItsNumbersStateAndResults()
        {
            var order = new WorkOrder { SiteNumber = "91", TestNumber = "T-7", WorkOrderState = State.COMPLETE, ObdTestResult = new OBDTestResult() };
            order.AddResult(new BrakeTesterResult());
            order.AddResult(new BrakeTesterResult());

            var json = JObject.Parse(JsonConvert.SerializeObject(order));

            Assert.Equal("91", (string)json["siteNumber"]);
            Assert.Equal("T-7", (string)json["testNumber"]);
            Assert.Equal("COMPLETE", (string)json["workOrderState"]);
            Assert.Equal(2, json["brakeTestResult"].Count());
            // The whole name sequence is compared, so its order matters and no other property may
            // appear, not even one for the OBD result set above.
            Assert.Equal(new[] { "siteNumber", "testNumber", "Vehicle", "brakeTestResult", "workOrderState" }, json.Properties().Select(p => p.Name));
        }

        [Fact]
        public void WorkOrderStateIsReadInAnyCaseAndUnknownOtherwise()
        {
            // Mixed case is accepted.
            Assert.Equal(State.CANCELLED, JsonConvert.DeserializeObject<WorkOrder>("{\"workOrderState\":\"cAnCelled\"}").WorkOrderState);

            var order = JsonConvert.DeserializeObject<WorkOrder>("{\"workOrderState\":\"closed\"}");
            // A state name that matches none does not make deserialization throw.
            Assert.Equal(State.UNKNOWN, order.WorkOrderState);
            Assert.Equal("Invalid status", order.WorkOrderStateStr);
        }

        [Fact]
        public void CopiedWorkOrderTakesNumbersAndResultAndAppendsMore()
        {
            var first = new BrakeTesterResult();
            var second = new BrakeTesterResult();
            var order = new WorkOrder(new WorkOrder { SiteNumber = "12", TestNumber = "34", WorkOrderState = State.NEW }, first);
            var results = order.BrakeTestResult;
            order.AddResult(second);

            Assert.Equal(new[] { "12", "34" }, new[] { order.SiteNumber, order.TestNumber });
            // Same instance: AddResult appends to the list taken over by the copy rather than
            // replacing it.
            Assert.Same(results, order.BrakeTestResult);
            Assert.Equal(new[] { first, second }, order.BrakeTestResult);
        }

        [Fact]
        public void TestValuesRoundToThreePlacesHalfToEven()
        {
            var spark = new SparkTestResult { FastIdleCOValue = 1.23450m, NaturalIdleCOValue = 1.23350m };
            var compression = new CompressionTestResult { MeanValue = 1.23450m, ZeroDrift = 1.23350m };

            // Half to even at three places: 1.2345 becomes 1.234 because 4 is even, and 1.2335
            // rounds up to 1.234 because 3 is odd.
            Assert.Equal(new[] { 1.234m, 1.234m, 1.234m, 1.234m },
                new[] { spark.FastIdleCOValue, spark.NaturalIdleCOValue, compression.MeanValue, compression.ZeroDrift });
        }

        [Fact]
        public void CryptGivesBase64ThatDecryptTurnsBack()
        {
            var secret = "client 91 secret".Crypt();

            // The output must be valid Base64 that decodes to at least one byte.
            Assert.NotEmpty(Convert.FromBase64String(secret));
            Assert.Equal("client 91 secret", secret.Decrypt());
        }

        [Fact]
        public void CertificateHelperChecksEachArgument()
        {
            using (var folder = new TempFolder())
            {
                // An existing certificate file lets the last two cases reach the private key
                // checks.
                var certificate = folder.File("client.pem", "certificate");
                // Only a path; nothing is written, so the file does not exist.
                var missing = folder.File("missing.pem");

                Assert.Equal("No Certificate was provided", Refused(null, certificate));
                Assert.Equal("Invalid Certificate provided", Refused(missing, certificate));
                Assert.Equal("No Private Key was provided", Refused(certificate, ""));
                Assert.Equal("Invalid Private Key provided", Refused(certificate, missing));
            }
        }

        private static string Refused(string certificateFile, string keyFile)
        {
            // Each case must throw ApplicationException, and its message is returned for
            // comparison.
            return Assert.Throws<ApplicationException>(() => CertificateHelper.GetPKCS12Certificate(certificateFile, keyFile, "name")).Message;
        }
    }
}
