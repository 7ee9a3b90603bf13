// Replacement for the M2Mqtt library (uPLibrary.Networking.M2Mqtt), which NuGet does not serve:
// only the members that LorriLix calls. The client keeps what it is given; it does not connect.
using System.Security.Cryptography.X509Certificates;

namespace uPLibrary.Networking.M2Mqtt
{
    public enum MqttSslProtocols
    {
        TLSv1_2
    }

    public class MqttClient
    {
        public string BrokerHostName { get; }
        public int BrokerPort { get; }
        public bool Secure { get; }
        public X509Certificate CaCert { get; }
        public X509Certificate ClientCert { get; }
        public MqttSslProtocols SslProtocol { get; }

        public MqttClient(string brokerHostName, int brokerPort, bool secure, X509Certificate caCert,
            X509Certificate clientCert, MqttSslProtocols sslProtocol)
        {
            BrokerHostName = brokerHostName;
            BrokerPort = brokerPort;
            Secure = secure;
            CaCert = caCert;
            ClientCert = clientCert;
            SslProtocol = sslProtocol;
        }
    }
}
