/*
 * Exercises AppTools and its helpers: the in-memory and daily-file log, the desktop shortcut, and
 * server time taken from an HTTP Date header through a local proxy. It also covers the MQTT client
 * built from saved certificates, message boxes, tray notifications, a checked list whose disabled
 * items keep their state, and the serial port list. Several tests touch static state, the log
 * event and WebRequest.DefaultWebProxy, and restore it in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using BrakeCheckConnected;
using BrakeCheckConnected.Common;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace LorriLix.Tests
{
    public class AppToolsTests
    {
        /// <summary>
        /// Settings saved in the sandbox send log lines to a temporary folder. The listener is
        /// removed in finally because LogChangeEvent is static and would otherwise keep collecting
        /// lines in later tests.
        /// </summary>
        [Fact]
        public void WriteToLogTellsListenersAndAppendsToTheDailyFile()
        {
            using (new RegistrySandbox())
            using (var folder = new TempFolder())
            {
                RegistrySandbox.Save(s => { s.OutputPath = folder.Folder; s.SaveToLog = true; });
                var heard = new List<string>();
                AppTools.LogMessageReceived listener = (s, line) => heard.Add(line);
                AppTools.LogChangeEvent += listener;
                try
                {
                    AppTools.WriteToLog("first");
                    AppTools.WriteToLog("second");
                }
                finally
                {
                    AppTools.LogChangeEvent -= listener;
                }

                // Each line is a timestamp (two-digit pairs, a four-digit year, then hh:mm:ss), "
                // - " and the message; the same lines end CurrentLog and fill Daily_<yyMMdd>.log
                // in OutputPath.
                Assert.Matches(@"^\d\d/\d\d/\d{4} \d\d:\d\d:\d\d - first$", heard[0]);
                Assert.Equal(heard, AppTools.CurrentLog.Skip(AppTools.CurrentLog.Count - 2));
                Assert.Equal(heard, File.ReadAllLines(folder.File($"Daily_{DateTime.Now:yyMMdd}.log")));
            }
        }

        /// <summary>
        /// With SaveToLog off the line still reaches CurrentLog, but the output folder stays empty.
        /// </summary>
        [Fact]
        public void WriteToLogWritesNoFileWithSaveToLogOff()
        {
            using (new RegistrySandbox())
            using (var folder = new TempFolder())
            {
                RegistrySandbox.Save(s => { s.OutputPath = folder.Folder; s.SaveToLog = false; });

                AppTools.WriteToLog("not in a file");

                Assert.EndsWith(" - not in a file", AppTools.CurrentLog.Last());
                Assert.Empty(Directory.GetFiles(folder.Folder));
            }
        }

        /// <summary>
        /// Runs against the real desktop folder, creating it when missing and deleting it
        /// afterwards only if this test created it, so an existing desktop is left alone.
        /// </summary>
        [Fact]
        public void ShortcutIsCreatedOnTheDesktopAndRemoved()
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            var made = !Directory.Exists(desktop);
            Directory.CreateDirectory(desktop);
            try
            {
                AppTools.CreateShortcut();
                Assert.True(File.Exists(Path.Combine(desktop, "LorriLix.lnk")));

                AppTools.RemoveShortcut();
                Assert.False(File.Exists(Path.Combine(desktop, "LorriLix.lnk")));
            }
            finally
            {
                if (made)
                    Directory.Delete(desktop, true);
            }
        }

        /// <summary>
        /// A loopback listener on a free port (port 0) acts as the HTTP proxy: it reads the request
        /// once and answers with an empty 200 whose Date header is the chosen time in RFC 1123
        /// form.
        /// </summary>
        [Fact]
        public void ServerTimeComesFromTheDateHeader()
        {
            var date = new DateTime(2026, 3, 1, 12, 30, 15, DateTimeKind.Utc);
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            proxy.AcceptTcpClientAsync().ContinueWith(accepted =>
            {
                using (var client = accepted.Result)
                {
                    var stream = client.GetStream();
                    stream.Read(new byte[4096], 0, 4096);
                    var reply = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nDate: {date:R}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    stream.Write(reply, 0, reply.Length);
                }
            });
            try
            {
                // The header time is UTC, and the call returns it converted to local time.
                Assert.Equal(date.ToLocalTime(), ThroughProxy(((IPEndPoint)proxy.LocalEndpoint).Port));
            }
            finally
            {
                proxy.Stop();
            }
        }

        /// <summary>
        /// Starting and stopping a listener yields a port with nothing behind it, so the request
        /// through that proxy fails and the PC clock is used instead, with a log line saying so.
        /// </summary>
        [Fact]
        public void ServerTimeFallsBackToThePcTime()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            var before = DateTime.Now;
            var time = ThroughProxy(port);

            Assert.InRange(time, before, DateTime.Now);
            Assert.EndsWith("Server date not available. reverting to PC's date", AppTools.CurrentLog.Last());
        }

        /// <summary>
        /// A self-signed certificate and RSA key are written as PEM files and named in the
        /// settings; RefreshSettings follows each save so that AppTools uses the new values when
        /// the client is built.
        /// </summary>
        [Fact]
        public void MtsClientIsBuiltFromTheSettingsCertificates()
        {
            using (new RegistrySandbox())
            using (var folder = new TempFolder())
            {
                var certificate = folder.File("client.pem");
                var key = folder.File("key.pem");
                WriteCertificate(certificate, key);
                var settings = RegistrySandbox.Save(s =>
                {
                    s.RootCertificatePath = s.ClientCertificatePath = certificate;
                    s.PrivateKeyPath = key;
                    s.RootCertificateBytes = new byte[] { 1 };
                });
                AppTools.RefreshSettings();

                var client = new AppTools().GetMTSClient();

                Assert.Equal(settings.IotUrl, client.BrokerHostName);
                // No port was saved, so the broker port is the default 8883.
                Assert.Equal(8883, client.BrokerPort);
                Assert.Equal("CN=LorriLix Test", client.ClientCert.Subject);

                // Pointing the root certificate at a file that does not exist makes building the
                // client throw FileNotFoundException.
                RegistrySandbox.Save(s => s.RootCertificatePath = folder.File("missing.pem"));
                AppTools.RefreshSettings();
                Assert.Throws<FileNotFoundException>(() => new AppTools().GetMTSClient());
                AppTools.RefreshSettings();
            }
        }

        /// <summary>
        /// ShowErrorMessage logs two lines: first the extra info with the error message, then the
        /// exception's type and message. Ui.CloseDialogs closes both boxes and records their
        /// captions, "Oops.." and "Info".
        /// </summary>
        [Fact]
        public void MessagesAreShownAndLogged()
        {
            using (new RegistrySandbox())
            {
                var captions = new List<string>();
                using (Ui.CloseDialogs(captions))
                {
                    AppTools.ShowErrorMessage(null, new InvalidOperationException("port busy"), "while testing");
                    Assert.Contains("Addition Info: while testing\n\nError Details: \nport busy", AppTools.CurrentLog[AppTools.CurrentLog.Count - 2]);
                    Assert.Contains("InvalidOperationException: port busy", AppTools.CurrentLog.Last());

                    AppTools.ShowInfoMessage(null, "update done", "Info");
                    Assert.EndsWith(" - update done", AppTools.CurrentLog.Last());
                }
                Assert.Equal(new[] { "Oops..", "Info" }, captions);
            }
        }

        /// <summary>
        /// The message is raised on a background thread, so that thread cannot keep the test
        /// process alive; the single caption "Device" shows the box appeared once.
        /// </summary>
        [Fact]
        public void MessageFromAnotherThreadIsShownOnTheOwnersThread()
        {
            var captions = new List<string>();
            using (var owner = new Form())
            using (Ui.CloseDialogs(captions))
            {
                owner.Show();
                var other = new Thread(() => CommonTools.ShowMessageError(owner, "device lost", "Device")) { IsBackground = true };
                other.Start();
                Ui.WaitFor(() => !other.IsAlive);
            }
            Assert.Equal(new[] { "Device" }, captions);
        }

        /// <summary>
        /// With ShowNotification off the icon is left as it was; switched on, the title, text, tip
        /// icon and application icon are all set.
        /// </summary>
        [Fact]
        public void NotificationIsShownOnlyWhenSwitchedOn()
        {
            using (new RegistrySandbox())
            using (var icon = new NotifyIcon { BalloonTipTitle = "before" })
            {
                var settings = new AppSettings { ShowNotification = false };
                AppTools.NotifyMessage(settings, icon, ToolTipIcon.Info, "text", "title");
                Assert.Equal("before", icon.BalloonTipTitle);
                Assert.Null(icon.Icon);

                settings.ShowNotification = true;
                AppTools.NotifyMessage(settings, icon, ToolTipIcon.Warning, "text", "title");
                Assert.Equal(new object[] { "title", "text", ToolTipIcon.Warning, SystemIcons.Application },
                    new object[] { icon.BalloonTipTitle, icon.BalloonTipText, icon.BalloonTipIcon, icon.Icon });
            }
        }

        /// <summary>
        /// Given false, "old" counts as disabled: SetItemChecked(0, true) leaves it unchecked,
        /// while "new", given true, takes the check.
        /// </summary>
        [Fact]
        public void DisabledItemKeepsItsCheckState()
        {
            using (var list = new CheckedListBoxEx())
            {
                list.Items.AddRange(new object[] { "old", "new" });
                list.CheckedListBoxItems.Add(new CheckedListBoxItem("old", false));
                list.CheckedListBoxItems.Add(new CheckedListBoxItem("new", true));

                list.SetItemChecked(0, true);
                list.SetItemChecked(1, true);

                Assert.False(list.GetItemChecked(0));
                Assert.True(list.GetItemChecked(1));
            }
        }

        /// <summary>
        /// GetPorts must list the same names in the same order as SerialPort.GetPortNames.
        /// </summary>
        [Fact]
        public void PortsAreTheSystemsSerialPortsWithoutWmi()
        {
            Assert.Equal(SerialPort.GetPortNames(), new ComPortTools().GetPorts());
        }

        /// <summary>
        /// Sends AppTools.GetServerTime through a proxy on the given loopback port; the
        /// process-wide default proxy is restored in finally so later web requests are unaffected.
        /// </summary>
        private static DateTime ThroughProxy(int port)
        {
            var original = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
            try
            {
                using (new RegistrySandbox())
                    return AppTools.GetServerTime();
            }
            finally
            {
                WebRequest.DefaultWebProxy = original;
            }
        }

        /// <summary>
        /// Makes a 1024-bit RSA pair and a certificate signed by its own key, with subject and
        /// issuer both "CN=LorriLix Test", valid from a day before now to a day after. It then
        /// writes the certificate and private key as PEM.
        /// </summary>
        private static void WriteCertificate(string certificateFile, string keyFile)
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new SecureRandom(), 1024));
            var keys = generator.GenerateKeyPair();
            var name = new X509Name("CN=LorriLix Test");
            var certificate = new X509V3CertificateGenerator();
            certificate.SetSerialNumber(BigInteger.One);
            certificate.SetIssuerDN(name);
            certificate.SetSubjectDN(name);
            certificate.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certificate.SetNotAfter(DateTime.UtcNow.AddDays(1));
            certificate.SetPublicKey(keys.Public);
            // Both items are cast to object so one tuple type can carry the certificate and the
            // key through the same PEM writer loop.
            foreach (var pem in new[] { Tuple.Create(certificateFile, (object)certificate.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private))),
                Tuple.Create(keyFile, (object)keys.Private) })
            {
                using (var writer = new StreamWriter(pem.Item1))
                    new PemWriter(writer).WriteObject(pem.Item2);
            }
        }
    }
}
