/*
 * Static helpers shared by the forms: message boxes, a desktop shortcut, balloon notifications, a
 * server clock, an in-memory log with optional daily log files, and creation of the TLS MQTT
 * client. Each message and error helper ends in WriteToLog. WriteToLog timestamps the text, raises
 * LogChangeEvent, appends to CurrentLog, may append to a daily file depending on the settings, and
 * then prunes old log files. OutputFolder and GetMTSClient share settings cached in
 * currentSettings until RefreshSettings clears them, while WriteToLog reads a fresh AppSettings on
 * each call, and every access to CurrentLog here takes the lock on LockString.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using uPLibrary.Networking.M2Mqtt;
using IWshRuntimeLibrary;

namespace BrakeCheckConnected
{
    public class AppTools
    {
        /// <summary>
        /// Handlers receive a null sender and the timestamped log line.
        /// </summary>
        public delegate void LogMessageReceived (object s, string message);
        
        /// <summary>
        /// Raised from WriteToLog while the lock on LockString is held, so handlers run inside that
        /// lock.
        /// </summary>
        public static event LogMessageReceived LogChangeEvent;

        /// <summary>
        /// Cache used by OutputFolder and GetMTSClient, and cleared by RefreshSettings.
        /// </summary>
        private static AppSettings currentSettings;
        public static List<string> CurrentLog { get; } = new List<string>();
        /// <summary>
        /// Lock object guarding CurrentLog and the daily log file writes.
        /// </summary>
        public static string LockString = "lock";



        /// <summary>
        /// Writes a desktop shortcut through the WSH COM shell, with the first command line
        /// argument, the running program's path, as its target. Errors are not caught here.
        /// </summary>
        public static void CreateShortcut()
        {
            object shDesktop = "Desktop";
            IWshRuntimeLibrary.WshShell shell = new IWshRuntimeLibrary.WshShell();
            string shortcutAddress = (string)shell.SpecialFolders.Item(ref shDesktop) + @"\LorriLix.lnk";
            IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutAddress);
            shortcut.Description = "LorriLix";
            shortcut.TargetPath = Environment.GetCommandLineArgs()[0];
            shortcut.Save();
        }

        /// <summary>
        /// Deletes the shortcut of the same name from the desktop. File.Delete does nothing when
        /// the file is absent, and any other error is ignored.
        /// </summary>
        public static void RemoveShortcut()
        {
            try
            {
                System.IO.File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.Desktop) +
                                      @"\LorriLix.lnk");
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Builds AppSettings on first access. If construction throws, the cache stays null and
        /// null is returned, so the next access tries again.
        /// </summary>
        private static string OutputFolder
        {
            get
            {
                if (currentSettings != null)
                {
                    return currentSettings.OutputPath;
                }

                try
                {
                    currentSettings = new AppSettings();
                }
                catch
                {
                    // ignored
                }

                return currentSettings?.OutputPath;
            }
        }

        /// <summary>
        /// Refresh settings from repository
        /// </summary>
        public static void RefreshSettings()
        {
            currentSettings = null;
        }

        /// <summary>
        /// Shows the error message.
        /// </summary>
        /// <param name="owner">The owner.</param>
        /// <param name="e">The application exception.</param>
        /// <param name="additionInfo">Additional information.</param>
        /// <param name="caption">The message's title</param>
        public static void ShowErrorMessage(Form owner, Exception e, string additionInfo = null, string caption = "Oops..")
        {
            // The string overload shows and logs the friendly text, and then the full exception,
            // with its stack trace, is logged as a second entry.
            ShowErrorMessage(owner, e.Message, additionInfo, caption);
            WriteToLog(e.ToString());
        }
        /// <summary>
        /// Shows the error message.
        /// </summary>
        /// <param name="owner">The owner.</param>
        /// <param name="error">The error message to show</param>
        /// <param name="additionInfo">Additional information.</param>
        /// <param name="caption">The message's title</param>
        public static void ShowErrorMessage(Form owner, string error, string additionInfo, string caption = "Oops..")
        {
            var builder = new System.Text.StringBuilder();

            builder.Append("Sorry, an error has occurred in the application.\nPlease try this action again and if the problem persists please contact Telrefen support.");

            if (!string.IsNullOrEmpty(additionInfo))
            {
                builder.Append("\n\nAddition Info: " + additionInfo);
            }

            if (!string.IsNullOrEmpty(error))
            {
                builder.Append("\n\nError Details: \n" + error);
            }

            MessageBox.Show(owner, builder.ToString(), caption, MessageBoxButtons.OK, MessageBoxIcon.Error);

            // The log gets the same text as the dialog, but only after the user closes it, because
            // MessageBox.Show blocks.
            WriteToLog(builder.ToString());
        }

        /// <summary>
        /// Shows the critical message
        /// </summary>
        /// <param name="owner">The owner.</param>
        /// <param name="message">The message.</param>
        /// <param name="caption">The message's title</param>
        public static void ShowCritical(Form owner, string message, string caption = "Oops..")
        {
            MessageBox.Show(owner, message, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            WriteToLog(message);
        }

        /// <summary>
        /// Shows the information message.
        /// </summary>
        /// <param name="owner">The owner.</param>
        /// <param name="message">The message.</param>
        /// <param name="caption">The message's title</param>
        public static void ShowInfoMessage(Form owner, string message, string caption = "")
        {
            MessageBox.Show(owner, message, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
            WriteToLog(message);
        }

        /// <summary>
        /// Gets the server's time.
        /// </summary>
        /// <returns></returns>
        public static DateTime GetServerTime()
        {
            // Reads the HTTP Date header of a web response, which uses this fixed GMT format, and
            // AssumeUniversal makes ParseExact return that time converted to local time. On any
            // failure the error goes straight to CurrentLog and the PC clock is returned.
            try
            {
                DateTime dt;
                using (WebResponse response = WebRequest.Create("http://www.google.com").GetResponse())
                {

                    dt = DateTime.ParseExact(response.Headers["date"],
                                    "ddd, dd MMM yyyy HH:mm:ss 'GMT'",
                                    CultureInfo.InvariantCulture.DateTimeFormat,
                                    DateTimeStyles.AssumeUniversal);

                }

                WriteToLog("Current date: " + dt.ToString());

                return dt;
            }
            catch (Exception e)
            {
                // This entry is added directly rather than through WriteToLog, so it raises no
                // event and is not written to a file.
                lock (LockString)
                {
                    CurrentLog.Add("Server access. Error " + e.Message);
                }
            }

            WriteToLog("Server date not available. reverting to PC's date");

            return DateTime.Now;
        }


        /// <summary>
        /// Logs a message to a file and fires the a message event.
        /// </summary>
        /// <param name="message">The message.</param>
        public static void WriteToLog(string message)
        {
            try
            {
                lock (LockString)
                {
                    // A new AppSettings on every call rereads the registry, so a changed SaveToLog
                    // or OutputPath applies from the next line on.
                    var settings = new AppSettings();
                    // Each line has the form "dd/MM/yyyy HH:mm:ss - message" using local time.
                    var data = $"{DateTime.Now:dd/MM/yyyy HH:mm:ss} - {message}";

                    LogChangeEvent?.Invoke(null, data);

                    CurrentLog.Add(data);

                    // The file is skipped only when logging is off and an output path exists. With
                    // no output path, the line is written to the program folder even when
                    // SaveToLog is false.
                    if (!settings.SaveToLog && !string.IsNullOrEmpty(settings.OutputPath))
                    {
                        return;
                    }

                    var outputFolder = string.IsNullOrEmpty(settings.OutputPath) ? Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) : settings.OutputPath;

                    if (!Directory.Exists(outputFolder))
                    {
                        Directory.CreateDirectory(outputFolder);
                    }

                    // Each day gets its own file, named Daily_ followed by yyMMdd and .log, which
                    // is opened in append mode and created if absent.
                    using (var fs = System.IO.File.Open(outputFolder + $"\\Daily_{DateTime.Now:yyMMdd}.log", FileMode.Append))
                    using (var outfile = new StreamWriter(fs) {AutoFlush = true})
                    {
                        outfile.WriteLine(data);
                    }
                }
            }
            catch (Exception e)
            {
                // AppSettings is built first, so a failed settings load also drops the message
                // itself: no event and no CurrentLog entry, only this error text.
                lock (LockString)
                {
                    CurrentLog.Add("Could not log to file. Error " + e.Message);
                }
            }

            // This runs after every log call, outside the lock.
            AutoCleanFiles();
        }

        /// <summary>
        /// Cleans log files older than 6 months
        /// </summary>
        private static void AutoCleanFiles()
        {
            // Looks only in the program's own folder, not in OutputPath, and deletes *.log files
            // whose creation time is more than 180 days ago. Any error stops the sweep silently.
            try
            {
                var folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                if (folder == null)
                {
                    return;
                }

                var files = Directory.GetFiles(folder, "*.log");
                foreach (var file in files)
                {
                    var fi = new FileInfo(file);

                    if (DateTime.UtcNow.Subtract(fi.CreationTimeUtc).TotalDays > 180)
                    {
                        System.IO.File.Delete(file);
                    }
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Notifies a Windows "balloon" style message.
        /// </summary>
        /// <param name="settings">The settings.</param>
        /// <param name="mainIcon">The main icon.</param>
        /// <param name="message">The message.</param>
        /// <param name="icon"></param>
        /// <param name="title">The title.</param>
        public static void NotifyMessage(AppSettings settings, NotifyIcon mainIcon, ToolTipIcon icon, string message, string title = null)
        {
            try
            {
                // Nothing is shown when notifications are turned off, and any exception, including
                // one from a null settings or icon, is swallowed.
                if (!settings.ShowNotification)
                {
                    return;
                }

                mainIcon.BalloonTipIcon = icon;
                // The tray icon is reset to the stock application icon before each balloon.
                mainIcon.Icon = SystemIcons.Application;

                mainIcon.BalloonTipTitle = title;
                mainIcon.BalloonTipText = message;
                // The argument is the display time in milliseconds, here 15 seconds.
                mainIcon.ShowBalloonTip(15000);
            }
            catch (Exception)
            {
                //ignored
            }
        }

        /// <summary>
        /// Builds the settings on first use through OutputFolder, which fills currentSettings.
        /// </summary>
        public MqttClient GetMTSClient()
        {
            _ = OutputFolder;
            // This throws a NullReferenceException when the settings could not be loaded, because
            // currentSettings then stays null.
            var rootCertificate = X509Certificate.CreateFromCertFile(currentSettings.RootCertificatePath);
            var clientCertificate = new X509Certificate2(currentSettings.ClientCertificatePath, currentSettings.PrivateKeyPath);

            // The client uses TLS 1.2, checking the server against the root certificate and
            // presenting the client certificate, and it is returned without being connected.
            return new MqttClient(currentSettings.IotUrl, currentSettings.IotPort,
                true, rootCertificate, clientCertificate, MqttSslProtocols.TLSv1_2);
        }
    }
}
