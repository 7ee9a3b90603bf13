/*
 * Keeps the application's settings in the current user's registry and exposes them as properties.
 * The constructor calls LoadSettings at once, and every load or save first goes through
 * GetStartingKey. GetStartingKey returns the writable settings key and, when only the older key
 * layout exists, moves its values across with TransferKeys. During a load, when a root certificate
 * path is set but no certificate bytes are stored, TransferCertificates reads the certificate and
 * key files from disk into binary registry values. Missing values get defaults and some are
 * written back, so even reading can change the registry, while SaveSettings writes every property
 * back to the same key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace BrakeCheckConnected
{
    /// <summary>
    /// This class holds the Application settings which are stored in the registry
    /// </summary>
    /// 
    public class AppSettings
    {
        #region ImageNames enum

        public enum ImageNames
        {
            About,
            Splash
        }

        #endregion

        #region Registry values

        /// <summary>
        /// Settings are stored under HKEY_CURRENT_USER\Software\&lt;vendor key&gt;\&lt;sub key&gt;,
        /// a path GetStartingKey builds from the first three constants. The older layout was
        /// Software\&lt;sub key&gt; with a child key, and that layout is migrated from.
        /// </summary>
        private const string REGISTRY_ROOT = "Software";
        private const string BM_REGISTRY_SUB_KEY = "LorriLix";
        private const string BM_REGISTRY_VENDOR = "Telrefen";
        private const string REGISTRY_SETTING_PORT = "port";
        private const string REGISTRY_SETTING_OUTPUT_PATH = "outputpath";
        private const string REGISTRY_SETTING_ROOT_CERT_PATH = "rootcertpath";
        private const string REGISTRY_SETTING_ROOT_CERT = "rootcertificate";
        private const string REGISTRY_SETTING_CLIENT_NO = "clientNo";
        private const string REGISTRY_SETTING_SITE_NUMBER = "siteNumber";
        private const string REGISTRY_SETTING_SAVE_LOG = "SaveToLog";
        private const string REGISTRY_SETTING_CLIENT_CERT_PATH = "clientcertpath";
        private const string REGISTRY_SETTING_CLIENT_CERT = "clientcertificate";
        private const string REGISTRY_SETTING_URL = "url";
        private const string REGISTRY_SETTING_IOT_PORT = "iotport";
        /// <summary>
        /// The private key path is stored under the value name held here, and the file contents go
        /// under REGISTRY_SETTING_PRIVATE_KEY.
        /// </summary>
        private const string REGISTRY_SETTING_PRIVATE_KEY_PATH = "clientprivatekey";
        private const string REGISTRY_SETTING_PRIVATE_KEY = "privatekey";

        /// <summary>
        /// LoadSettings uses these when the url or port value is missing or empty, and it parses
        /// the port default to an int like a stored value.
        /// </summary>
        private const string IOT_DEFAULT_URL = "iot-endpoint.example";
        private const string IOT_DEFAULT_PORT = "8883";
        public int AboutImageNo { get; set; }
        public int SplashImageNo { get; set; }

        private const string REGISTRY_SETTING_IOT_TOPIC_IN = "IOTTopicIn";
        private const string REGISTRY_SETTING_IOT_TOPIC_OUT = "IOTTopicOut";
        private const string REGISTRY_SETTING_SHOW_NOTIFICATION = "ShowNotification";
        private const string REGISTRY_SETTING_MTS_MODE = "MTSMode";
        private const string REGISTRY_SETTING_MTS_AUTO_CONNECT = "MTSAutoConnect";
        private const string REGISTRY_SETTING_ABOUT_IMAGE = "0";
        private const string REGISTRY_SETTING_SPLASH_IMAGE = "0";
        /// <summary>
        /// Besides holding the flag, the mere presence of this value decides RegistrySettingExist
        /// in LoadSettings.
        /// </summary>
        private const string REGISTRY_SETTING_COMPORT_AUTOSCAN = "ComPortAutoscan";
        private const string REGISTRY_SETTING_COMPORT = "ComPort";

        #endregion

        /// <summary>
        /// Set from LoadSettings, which returns true whenever it completes; a failed load throws
        /// out of the constructor instead of setting false.
        /// </summary>
        public bool IsValid { get; set; }
        /// <summary>
        /// The folder where to save printings to
        /// </summary>
        public string OutputPath { get; set; }
        /// <summary>
        /// The Root Certificate to server (i.e. iot service) path on disk
        /// </summary>
        public string RootCertificatePath { get; set; }
        /// <summary>
        /// Holds the ASCII bytes of the root certificate file, kept as a binary registry value, or
        /// an empty array when nothing has been stored.
        /// </summary>
        public byte[] RootCertificateBytes { get; set; }
        /// <summary>
        /// The client certificate path on disk
        /// </summary>
        public string ClientCertificatePath { get; set; }
        /// <summary>
        /// LoadSettings leaves this null when a stored value exists but is not binary.
        /// </summary>
        public byte[] ClientCertificateBytes { get; set; }
        /// <summary>
        /// The client key path on disk
        /// </summary>
        public string PrivateKeyPath { get; set; }
        /// <summary>
        /// Same storage and null case as ClientCertificateBytes, but for the private key file.
        /// </summary>
        public byte[] PrivateKeyBytes { get; set; }
        /// <summary>
        /// The friendly name assigned to the root certificate
        /// </summary>
        public string RootCertificateFriendlyName => ROOT_CERTIFICATE_FRIENDLY_NAME;

        private const string CLIENT_CERTIFICATE_FRIENDLY_NAME = "LorriLix Client Certificate";
        private const string ROOT_CERTIFICATE_FRIENDLY_NAME = "LorriLix Root Certificate";

        /// <summary>
        /// The client Id assigned to this printer
        /// </summary>
        public string ClientId { get; set; }
        /// <summary>
        /// The site number assigned to this printer
        /// </summary>
        public string SiteNumber { get; set; }

        /// <summary>
        /// Stored as the string "True" or "False", and SaveSettings forces it to false when
        /// OutputPath is empty.
        /// </summary>
        public bool SaveToLog { get; set; }

        /// <summary>
        /// The base url for the IOT service to use to connect to
        /// </summary>
        public string IotUrl { get; set; }
        /// <summary>
        /// The port to use to connect to the IOT service
        /// </summary>
        public int IotPort { get; set; }
        /// <summary>
        /// The friendly name assigned to the client certificate
        /// </summary>
        public string ClientCertificateFriendlyName => CLIENT_CERTIFICATE_FRIENDLY_NAME;
        /// <summary>
        /// The Iot Topic to subscribe to for input messages.
        /// For exapmle: mot/in/91
        /// </summary>
        public string TopicIn { get; set; }
        /// <summary>
        /// The Iot Topic to use for pushing out messages.
        /// For exapmle: mot/out/91
        /// </summary>
        public string TopicOut { get; set; }
        /// <summary>
        /// Defines if system notifications should be shown
        /// </summary>
        public bool ShowNotification { get; set; }
        /// <summary>
        /// Indicates if we only support Iot connection or
        /// also support legacy PDF+Email
        /// </summary>
        public bool UseMtsOnly { get; set; }
        /// <summary>
        /// Connect to server on startup
        /// </summary>
        public bool AutoConnect { get; set; }
        /// <summary>
        /// Indicates of the settings that exist are valid for connection
        /// </summary>
        public bool CanConnect => !string.IsNullOrEmpty(RootCertificatePath) && ClientId.Length > 0 &&
                                  !string.IsNullOrEmpty(ClientCertificatePath) && PrivateKeyPath.Length > 0 && IotPort > 0 &&
                                  IotUrl.Length > 0 && UseMtsOnly;

        /// <summary>
        /// Autoscan for comport 
        /// </summary>
        public bool ComPortAutoscan { get; set; }

        /// <summary>
        /// The com port Number to use
        /// </summary>
        public string ComPort { get; set; }
        /// <summary>
        /// True when the COM port autoscan value exists in the registry, whatever its content;
        /// LoadSettings detects this with a sentinel default.
        /// </summary>
        public bool RegistrySettingExist { get; set; }

        /// <summary>
        /// Loads at construction, so creating an instance opens, may create or migrate registry
        /// keys, and may write default values. A KeyNotFoundException from GetStartingKey or a
        /// FormatException from a malformed flag propagates to the caller.
        /// </summary>
        public AppSettings()
        {
            IsValid = LoadSettings();
        }

        /// <summary>
        /// Transfers the keys.
        /// </summary>
        /// <param name="root">The root.</param>
        private static void TransferKeys(RegistryKey root)
        {
            // Copies a fixed set of values from Software\<sub key>\Brakecheck Printer into the
            // vendor key, then deletes the old sub key tree. Missing source values become empty
            // strings, except the flags, which get the defaults that LoadSettings reads ("False"
            // for the log and auto-connect, "True" for notifications). Site number, topic in, MTS
            // mode and COM port values are not copied.
            try
            {
                // CreateSubKey opens the key when it exists and creates it otherwise, so the
                // vendor key exists after this line even if nothing is copied.
                var vendorKey = root.CreateSubKey(BM_REGISTRY_VENDOR);

                if (vendorKey != null)
                {
                    var newKey = vendorKey.CreateSubKey(BM_REGISTRY_SUB_KEY);
                    var oldKey = root.CreateSubKey(BM_REGISTRY_SUB_KEY);

                    // This key is created if absent, and in that case every copied value is its
                    // default.
                    var oldCurrentUser = oldKey?.CreateSubKey("Brakecheck Printer");

                    if (newKey != null && oldCurrentUser != null)
                    {
                        newKey.SetValue(REGISTRY_SETTING_OUTPUT_PATH,
                            oldCurrentUser.GetValue(REGISTRY_SETTING_OUTPUT_PATH) ?? "");
                        newKey.SetValue(REGISTRY_SETTING_CLIENT_CERT_PATH,
                            oldCurrentUser.GetValue(REGISTRY_SETTING_CLIENT_CERT_PATH) ?? "");
                        newKey.SetValue(REGISTRY_SETTING_ROOT_CERT_PATH,
                            oldCurrentUser.GetValue(REGISTRY_SETTING_ROOT_CERT_PATH) ?? "");
                        newKey.SetValue(REGISTRY_SETTING_CLIENT_NO,
                            oldCurrentUser.GetValue(REGISTRY_SETTING_CLIENT_NO) ?? "");
                        newKey.SetValue(REGISTRY_SETTING_SAVE_LOG,
                            oldCurrentUser.GetValue(REGISTRY_SETTING_SAVE_LOG) ?? "False");
                        newKey.SetValue(REGISTRY_SETTING_IOT_TOPIC_OUT,
                            oldCurrentUser.GetValue(REGISTRY_SETTING_IOT_TOPIC_OUT) ?? "");
                        newKey.SetValue(REGISTRY_SETTING_PRIVATE_KEY_PATH,
                            oldCurrentUser.GetValue(REGISTRY_SETTING_PRIVATE_KEY_PATH) ?? "");
                        newKey.SetValue(REGISTRY_SETTING_URL,
                            oldCurrentUser.GetValue(REGISTRY_SETTING_URL) ?? "");
                        newKey.SetValue(REGISTRY_SETTING_IOT_PORT,
                            oldCurrentUser.GetValue(REGISTRY_SETTING_IOT_PORT) ?? "");
                        newKey.SetValue(REGISTRY_SETTING_SHOW_NOTIFICATION,
                            oldCurrentUser.GetValue(REGISTRY_SETTING_SHOW_NOTIFICATION) ?? "True");
                        newKey.SetValue(REGISTRY_SETTING_MTS_AUTO_CONNECT,
                            oldCurrentUser.GetValue(REGISTRY_SETTING_MTS_AUTO_CONNECT) ?? "False");
                    }

                    // The handles are closed before the old tree is deleted below.
                    oldCurrentUser?.Close();
                    oldKey?.Close();
                    newKey?.Close();
                }

                vendorKey?.Close();

                // Might fail
                try
                {
                    // Even when this delete fails, the vendor key now exists, so GetStartingKey
                    // will not run the migration again.
                    root.DeleteSubKeyTree(BM_REGISTRY_SUB_KEY);
                }
                catch (Exception)
                {
                    // ignored
                }
            }
            catch (Exception ex)
            {
                // Any other failure is only written to the console, and the caller goes on with
                // whatever keys exist.
                Console.WriteLine(ex);
            }
        }


        /// <summary>
        /// Transfers the certificates.
        /// </summary>
        private void TransferCertificates()
        {
            // Reads each certificate or key file whose path value exists as text, then stores its
            // ASCII bytes in the matching property and in a binary registry value; characters
            // outside ASCII become '?'. One try covers all three files, so an exception, for
            // example from a missing file or an empty path, skips the remaining items and is only
            // written to the console.
            try
            {
                var root = GetStartingKey();

                if (root.GetValue(REGISTRY_SETTING_ROOT_CERT_PATH) != null)
                {
                    using (StreamReader infile = new StreamReader(root.GetValue(REGISTRY_SETTING_ROOT_CERT_PATH).ToString()))
                    {
                        RootCertificateBytes = Encoding.ASCII.GetBytes(infile.ReadToEnd());
                        // Storing the bytes means later loads no longer need the files, because
                        // LoadSettings only calls this method while the stored root bytes are
                        // empty.
                        root.SetValue(REGISTRY_SETTING_ROOT_CERT, RootCertificateBytes, RegistryValueKind.Binary);
                    }
                }

                if (root.GetValue(REGISTRY_SETTING_CLIENT_CERT_PATH) != null)
                {
                    using (StreamReader infile = new StreamReader(root.GetValue(REGISTRY_SETTING_CLIENT_CERT_PATH).ToString()))
                    {
                        ClientCertificateBytes = Encoding.ASCII.GetBytes(infile.ReadToEnd());
                        root.SetValue(REGISTRY_SETTING_CLIENT_CERT, ClientCertificateBytes, RegistryValueKind.Binary);
                    }
                }

                if (root.GetValue(REGISTRY_SETTING_PRIVATE_KEY_PATH) != null)
                {
                    using (StreamReader infile = new StreamReader(root.GetValue(REGISTRY_SETTING_PRIVATE_KEY_PATH).ToString()))
                    {
                        PrivateKeyBytes = Encoding.ASCII.GetBytes(infile.ReadToEnd());
                        root.SetValue(REGISTRY_SETTING_PRIVATE_KEY, PrivateKeyBytes, RegistryValueKind.Binary);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Gets the starting registry key.
        /// </summary>
        /// <returns></returns>
        private RegistryKey GetStartingKey()
        {
            // This key is opened writable through CreateSubKey. The key returned at the end also
            // comes from CreateSubKey, so it is writable too, and the caller must Close it.
            var subKey = Registry.CurrentUser.CreateSubKey(REGISTRY_ROOT);

            if (subKey == null)
            {
                throw new KeyNotFoundException("Unable to access registry root key");
            }

            var currentUser = subKey.OpenSubKey(BM_REGISTRY_SUB_KEY);
            var vendorKey = subKey.OpenSubKey(BM_REGISTRY_VENDOR);

            // Migration runs only when the old key has at least one child key and the vendor key
            // does not exist yet, so an old key holding only values is left alone.
            if (currentUser != null && currentUser.SubKeyCount > 0 && vendorKey == null)
            {
                TransferKeys(subKey);
            }

            currentUser?.Close();
            vendorKey?.Close();

            // Child handles stay valid after their parent handle is closed, so subKey can be
            // closed right after this call.
            var writableVendorKey = subKey.CreateSubKey(BM_REGISTRY_VENDOR);
            subKey.Close();

            if (writableVendorKey == null)
            {
                throw new KeyNotFoundException("Unable to access vendor registry key");
            }

            subKey = writableVendorKey.CreateSubKey(BM_REGISTRY_SUB_KEY);
            writableVendorKey.Close();

            if (subKey == null)
            {
                throw new KeyNotFoundException("Unable to access vendor sub registry key");
            }

            return subKey;
        }

        /// <summary>
        /// Loads the settings from the registry
        /// </summary>
        /// <returns></returns>
        private bool LoadSettings()
        {
            // Each value below falls back to a default when missing, and missing certificate byte
            // values are also written back as empty binary values.
            var currentUser = GetStartingKey();

            var valueRead = currentUser.GetValue(REGISTRY_SETTING_OUTPUT_PATH, "C:\\Output");

            // An empty stored path is treated like a missing one, so for example "" becomes
            // C:\Output.
            if (valueRead == null || string.IsNullOrEmpty(valueRead.ToString()))
            {
                valueRead = "C:\\Output";
            }

            // A value of another registry kind, such as a number, is not a string, so OutputPath
            // stays null on a new instance.
            if (valueRead is string folder)
            {
                OutputPath = folder;
            }

            var certRead = currentUser.GetValue(REGISTRY_SETTING_ROOT_CERT_PATH);

            if (certRead != null)
            {
                RootCertificatePath = certRead.ToString();
            }
            else
            {
                RootCertificatePath = string.Empty;
            }

            // A missing value is written as an empty binary value, so the check that follows sees
            // length 0 and the value exists on later loads.
            if (currentUser.GetValue(REGISTRY_SETTING_ROOT_CERT) != null)
            {
                RootCertificateBytes = (byte[])currentUser.GetValue(REGISTRY_SETTING_ROOT_CERT);
            }
            else
            {
                RootCertificateBytes = new byte[0];
                currentUser.SetValue(REGISTRY_SETTING_ROOT_CERT, RootCertificateBytes,
                    RegistryValueKind.Binary);
            }

            // Example: after a migration from the old layout, the root path is set and the empty
            // array written just above has length 0. All three files are then read into the
            // registry, which also fills the client certificate and private key values before they
            // are read again below.
            if (!string.IsNullOrEmpty(RootCertificatePath) && RootCertificateBytes.Length == 0)
            {
                TransferCertificates();
            }

            certRead = currentUser.GetValue(REGISTRY_SETTING_CLIENT_CERT_PATH);

            if (certRead != null)
            {
                ClientCertificatePath = certRead.ToString();
            }
            else
            {
                ClientCertificatePath = string.Empty;
            }

            if (currentUser.GetValue(REGISTRY_SETTING_CLIENT_CERT) != null)
            {
                // If the value exists but is not binary, ClientCertificateBytes keeps its current
                // value, which is null on a new instance.
                if (currentUser.GetValueKind(REGISTRY_SETTING_CLIENT_CERT) == RegistryValueKind.Binary)
                {
                    ClientCertificateBytes = (byte[])currentUser.GetValue(REGISTRY_SETTING_CLIENT_CERT);
                }
            }
            else
            {
                ClientCertificateBytes = new byte[0];
                currentUser.SetValue(REGISTRY_SETTING_CLIENT_CERT, ClientCertificateBytes,
                    RegistryValueKind.Binary);
            }

            if (currentUser.GetValue(REGISTRY_SETTING_PRIVATE_KEY) != null)
            {
                if (currentUser.GetValueKind(REGISTRY_SETTING_PRIVATE_KEY) == RegistryValueKind.Binary)
                {
                    PrivateKeyBytes = (byte[])currentUser.GetValue(REGISTRY_SETTING_PRIVATE_KEY);
                }
            }
            else
            {
                PrivateKeyBytes = new byte[0];
                currentUser.SetValue(REGISTRY_SETTING_PRIVATE_KEY, PrivateKeyBytes,
                    RegistryValueKind.Binary);
            }

            var keyRead = currentUser.GetValue(REGISTRY_SETTING_PRIVATE_KEY_PATH);

            if (keyRead != null)
            {
                PrivateKeyPath = keyRead.ToString();
            }
            else
            {
                PrivateKeyPath = string.Empty;
            }

            var clientNoRead = currentUser.GetValue(REGISTRY_SETTING_CLIENT_NO);

            ClientId = clientNoRead != null ? clientNoRead.ToString() : string.Empty;

            var siteRead = currentUser.GetValue(REGISTRY_SETTING_SITE_NUMBER);
            SiteNumber = siteRead != null ? siteRead.ToString() : string.Empty;
            
            // bool.Parse accepts only True or False, ignoring case and surrounding spaces, so any
            // other stored text throws a FormatException out of the load. SaveSettings writes
            // these flags as exactly those strings.
            var flagRead = currentUser.GetValue(REGISTRY_SETTING_SAVE_LOG, "False");
            SaveToLog = bool.Parse(flagRead.ToString());

            flagRead = currentUser.GetValue(REGISTRY_SETTING_SHOW_NOTIFICATION, "True");
            ShowNotification = bool.Parse(flagRead.ToString());

            // MTS-only mode defaults to on, and CanConnect requires it to be on.
            flagRead = currentUser.GetValue(REGISTRY_SETTING_MTS_MODE, "True");
            UseMtsOnly = bool.Parse(flagRead.ToString());

            var urlRead = currentUser.GetValue(REGISTRY_SETTING_URL, IOT_DEFAULT_URL);

            if (string.IsNullOrEmpty(urlRead.ToString()))
            {
                urlRead = IOT_DEFAULT_URL;
            }

            IotUrl = urlRead.ToString();

            // SaveSettings stores the port as a DWORD, so the value may come back as an int;
            // calling ToString lets one parse handle both int and string values.
            var iotPortRead = currentUser.GetValue(REGISTRY_SETTING_IOT_PORT, IOT_DEFAULT_PORT);

            if (string.IsNullOrEmpty(iotPortRead.ToString()))
            {
                iotPortRead = IOT_DEFAULT_PORT;
            }

            // When parsing fails or gives zero or less, IotPort keeps its previous value, which is
            // 0 on a new instance. For example, a stored "abc" leaves 0, and CanConnect is then
            // false.
            int.TryParse(iotPortRead.ToString(), out int iotPort);

            if (iotPort > 0)
            {
                IotPort = iotPort;
            }

            TopicIn = currentUser.GetValue(REGISTRY_SETTING_IOT_TOPIC_IN, "mot/in/")?.ToString();

            // An empty stored topic is replaced with the same default as a missing one, and the
            // same holds for the outgoing topic below.
            if (string.IsNullOrEmpty(TopicIn))
            {
                TopicIn = "mot/in/";
            }

            TopicOut = currentUser.GetValue(REGISTRY_SETTING_IOT_TOPIC_OUT, "mot/out/")?.ToString();

            if (string.IsNullOrEmpty(TopicOut))
            {
                TopicOut = "mot/out/";
            }

            flagRead = currentUser.GetValue(REGISTRY_SETTING_MTS_AUTO_CONNECT, "False");
            AutoConnect = bool.Parse(flagRead.ToString());



            // The sentinel "99" comes back only when the value is missing, so any stored value,
            // even "False", makes RegistrySettingExist true. The cast expects a string value,
            // which is what SaveSettings writes for this flag.
            RegistrySettingExist = (string)currentUser.GetValue(REGISTRY_SETTING_COMPORT_AUTOSCAN, "99") != "99";

            flagRead = currentUser.GetValue(REGISTRY_SETTING_COMPORT_AUTOSCAN, "True");
            ComPortAutoscan = bool.Parse(flagRead.ToString());

            // The COM port is kept as text and defaults to "2" when missing or empty.
            ComPort = currentUser.GetValue(REGISTRY_SETTING_COMPORT, "2")?.ToString();

            if (string.IsNullOrEmpty(ComPort))
            {
                ComPort = "2";
            }

            currentUser.Close();
            // Always returns true when reached, because failures surface as exceptions instead.
            return true;
        }

        /// <summary>
        /// Saves the settings to the registry
        /// </summary>
        public void SaveSettings()
        {
            // This is forced before writing so the stored flag is false whenever there is no
            // output path.
            if(string.IsNullOrEmpty(OutputPath))
            {
                SaveToLog = false;
            }

            // Every string and byte array property must be non-null here, because
            // RegistryKey.SetValue rejects a null value.
            var currentUser = GetStartingKey();

            currentUser.SetValue(REGISTRY_SETTING_OUTPUT_PATH, OutputPath);

            currentUser.SetValue(REGISTRY_SETTING_ROOT_CERT_PATH, RootCertificatePath);
            currentUser.SetValue(REGISTRY_SETTING_ROOT_CERT, RootCertificateBytes,
                RegistryValueKind.Binary);

            currentUser.SetValue(REGISTRY_SETTING_CLIENT_CERT_PATH, ClientCertificatePath);
            currentUser.SetValue(REGISTRY_SETTING_CLIENT_CERT, ClientCertificateBytes, RegistryValueKind.Binary);

            currentUser.SetValue(REGISTRY_SETTING_PRIVATE_KEY_PATH, PrivateKeyPath);
            currentUser.SetValue(REGISTRY_SETTING_PRIVATE_KEY, PrivateKeyBytes, RegistryValueKind.Binary);

            currentUser.SetValue(REGISTRY_SETTING_CLIENT_NO, ClientId);
            currentUser.SetValue(REGISTRY_SETTING_SITE_NUMBER, SiteNumber);
            currentUser.SetValue(REGISTRY_SETTING_SAVE_LOG, SaveToLog ? "True" : "False");

            currentUser.SetValue(REGISTRY_SETTING_URL, IotUrl);
            // An int is stored as a DWORD, which LoadSettings reads back through ToString.
            currentUser.SetValue(REGISTRY_SETTING_IOT_PORT, IotPort);

            currentUser.SetValue(REGISTRY_SETTING_IOT_TOPIC_IN, TopicIn);
            currentUser.SetValue(REGISTRY_SETTING_IOT_TOPIC_OUT, TopicOut);
            // A bool is stored as the string "True" or "False", which is the form bool.Parse
            // expects on load.
            currentUser.SetValue(REGISTRY_SETTING_SHOW_NOTIFICATION, ShowNotification);
            currentUser.SetValue(REGISTRY_SETTING_MTS_MODE, UseMtsOnly);
            currentUser.SetValue(REGISTRY_SETTING_MTS_AUTO_CONNECT, AutoConnect);

            currentUser.SetValue(REGISTRY_SETTING_COMPORT_AUTOSCAN, ComPortAutoscan);
            currentUser.SetValue(REGISTRY_SETTING_COMPORT, ComPort);

            currentUser.Close();
        }
    }
}
