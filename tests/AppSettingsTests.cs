/*
 * Checks that AppSettings keeps its values under the registry key Software\Telrefen\LorriLix:
 * saved values are read back, a fresh key gives defaults, a negative stored port blocks
 * connecting, settings under Software\LorriLix are moved over, and certificate files named only by
 * path are loaded. Each test runs inside a RegistrySandbox scope, and RegistrySandbox.Save returns
 * the AppSettings its callback filled in, which serves as the expected value.
 */
using System.Linq;
using System.Text;
using BrakeCheckConnected;
using Microsoft.Win32;
using Xunit;

namespace LorriLix.Tests
{
    public class AppSettingsTests
    {
        /// <summary>
        /// Sets the settings to non-default values, so a field that is read back wrongly, or not at
        /// all, shows up as a difference in the JSON comparison.
        /// </summary>
        [Fact]
        public void SavedSettingsAreReadBack()
        {
            using (new RegistrySandbox())
            {
                var saved = RegistrySandbox.Save(s =>
                {
                    s.OutputPath = "/srv/out";
                    s.RootCertificatePath = "/srv/root.pem";
                    s.RootCertificateBytes = new byte[] { 1, 2 };
                    s.ClientCertificatePath = "/srv/client.pem";
                    s.ClientCertificateBytes = new byte[] { 3 };
                    s.PrivateKeyPath = "/srv/key.pem";
                    s.PrivateKeyBytes = new byte[] { 4, 5, 6 };
                    s.ClientId = "client-7";
                    s.SiteNumber = "91";
                    s.SaveToLog = true;
                    s.ShowNotification = false;
                    s.UseMtsOnly = false;
                    s.AutoConnect = true;
                    s.IotUrl = "broker.example";
                    s.IotPort = 1883;
                    s.TopicIn = "mot/in/91";
                    s.TopicOut = "mot/out/91";
                    s.ComPortAutoscan = false;
                    s.ComPort = "7";
                });

                var read = new AppSettings();

                Assert.True(read.RegistrySettingExist);
                // The read copy reports an existing key while the saved copy may not; copying the
                // flag over leaves only the other properties for the JSON comparison to judge.
                read.RegistrySettingExist = saved.RegistrySettingExist;
                Assert.Equal(JsonOf(saved), JsonOf(read));
            }
        }

        /// <summary>
        /// An empty key yields the built-in defaults, including broker port 8883, COM port "2" and
        /// notifications on, and reports that no stored settings exist.
        /// </summary>
        [Fact]
        public void FreshKeyGivesTheDefaults()
        {
            using (new RegistrySandbox())
            {
                var settings = new AppSettings();

                Assert.Equal(new object[] { "iot-endpoint.example", 8883, "mot/in/", "mot/out/", "2", true, false },
                    new object[] { settings.IotUrl, settings.IotPort, settings.TopicIn, settings.TopicOut, settings.ComPort, settings.ShowNotification, settings.RegistrySettingExist });

                // A first run's settings, certificates and key still empty, save as they are.
                settings.SaveSettings();
                // Saving once, even with empty certificate fields, is enough for the next read to
                // find the key.
                Assert.True(new AppSettings().RegistrySettingExist);
            }
        }

        /// <summary>
        /// With certificate paths, root certificate bytes and a client id saved, CanConnect is
        /// true, so the later change to false comes from the port alone.
        /// </summary>
        [Fact]
        public void OnlyAPositivePortLetsTheSettingsConnect()
        {
            using (new RegistrySandbox())
            {
                RegistrySandbox.Save(s =>
                {
                    s.RootCertificatePath = s.ClientCertificatePath = s.PrivateKeyPath = "/srv/cert.pem";
                    s.RootCertificateBytes = new byte[] { 1 };
                    s.ClientId = "client-7";
                });
                Assert.True(new AppSettings().CanConnect);

                // The port is stored as a string; "-1" reads back as IotPort 0, which CanConnect
                // rejects.
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Telrefen\LorriLix", true))
                    key.SetValue("iotport", "-1");
                var settings = new AppSettings();

                Assert.Equal(0, settings.IotPort);
                Assert.False(settings.CanConnect);
            }
        }

        /// <summary>
        /// Settings under Software\LorriLix\Brakecheck Printer are taken over with their own value
        /// names, such as "url" for IotUrl and "clientNo" for ClientId, and with flags stored as
        /// the strings "True" and "False".
        /// </summary>
        [Fact]
        public void OldKeyIsMovedUnderTheVendorKey()
        {
            using (new RegistrySandbox())
            {
                using (var old = Registry.CurrentUser.CreateSubKey(@"Software\LorriLix\Brakecheck Printer"))
                {
                    old.SetValue("outputpath", "/srv/old");
                    old.SetValue("clientNo", "client-3");
                    old.SetValue("SaveToLog", "True");
                    old.SetValue("ShowNotification", "False");
                    old.SetValue("url", "old.example");
                    old.SetValue("iotport", "8884");
                    old.SetValue("IOTTopicOut", "mot/out/3");
                }

                var settings = new AppSettings();

                Assert.Equal(new object[] { "/srv/old", "client-3", true, false, "old.example", 8884, "mot/out/3", false },
                    new object[] { settings.OutputPath, settings.ClientId, settings.SaveToLog, settings.ShowNotification, settings.IotUrl, settings.IotPort, settings.TopicOut, settings.AutoConnect });
                // After the move the whole Software\LorriLix key is gone, not just its subkey.
                Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\LorriLix"));
            }
        }

        /// <summary>
        /// With only outputpath in the old key, SaveToLog defaults to off and ShowNotification to
        /// on.
        /// </summary>
        [Fact]
        public void OldKeyWithoutTheFlagsGivesTheirDefaults()
        {
            using (new RegistrySandbox())
            {
                using (var old = Registry.CurrentUser.CreateSubKey(@"Software\LorriLix\Brakecheck Printer"))
                    old.SetValue("outputpath", "/srv/old");

                var settings = new AppSettings();

                Assert.Equal(new object[] { "/srv/old", false, true }, new object[] { settings.OutputPath, settings.SaveToLog, settings.ShowNotification });
            }
        }

        /// <summary>
        /// Only paths are stored, with no byte values, so the bytes come from reading each named
        /// file.
        /// </summary>
        [Fact]
        public void StoredPathsWithoutCertificateBytesAreReadFromTheFiles()
        {
            using (new RegistrySandbox())
            using (var folder = new TempFolder())
            {
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Telrefen\LorriLix"))
                {
                    key.SetValue("rootcertpath", folder.File("root.pem", "root text"));
                    key.SetValue("clientcertpath", folder.File("client.pem", "client text"));
                    key.SetValue("clientprivatekey", folder.File("key.pem", "key text"));
                }

                var settings = new AppSettings();

                Assert.Equal(new[] { "root text", "client text", "key text" }, new[] { settings.RootCertificateBytes, settings.ClientCertificateBytes, settings.PrivateKeyBytes }
                    .Select(Encoding.ASCII.GetString));
                // Reading also stores the private key's bytes under the "privatekey" value.
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Telrefen\LorriLix"))
                    Assert.Equal(Encoding.ASCII.GetBytes("key text"), key.GetValue("privatekey"));
            }
        }

        /// <summary>
        /// Comparing Json.NET output compares every serialized public member at once, with byte
        /// arrays as base64.
        /// </summary>
        private static string JsonOf(AppSettings settings)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(settings);
        }
    }
}
