/*
 * Loads the saved settings and opens the firmware update window. The window is aimed at a
 * binary-framed device on port COM plus the stored number, with the key that decrypts firmware
 * files.
 */
using System;
using System.Windows.Forms;
using BrakeCheckConnected.EvsarenCommon;

namespace BrakeCheckConnected
{
    public static class Program
    {
        /// <summary>
        /// The key that the firmware files (CLF) are encrypted with.
        /// </summary>
        public static readonly uint[] FirmwareTeaKey = { 0x1B873593, 0xCC9E2D51, 0x85EBCA6B, 0xC2B2AE35 };

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            var settings = new AppSettings();
            var form = new FirmwareUpdateForm();
            form.SetTarget(new TlpDevice(), "COM" + settings.ComPort, "TLL1", "Evsaren", FirmwareTeaKey);
            Application.Run(form);
        }
    }
}
