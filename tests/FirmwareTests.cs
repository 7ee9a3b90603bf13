/*
 * Drives the firmware update dialog end to end against a device process reached through a
 * pseudo-terminal, and checks the CLF loader and the XTEA decryption on their own. Run builds a
 * FirmwareUpdateForm, gives it a target and the blocks read by Load, presses Start Update and
 * pumps messages until Exit is enabled again. The update tests then read the form's log or
 * progress label and compare the device's flash dump with the expected blocks through
 * AssertFlashed. Every CLF used here comes from Clf.Make output, and a repair file lies beside the
 * program only for the length of one Run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BrakeCheckConnected;
using BrakeCheckConnected.EvsarenCommon;
using Xunit;

namespace LorriLix.Tests
{
    public class FirmwareTests
    {
        /// <summary>
        /// The second block starts at 0xFFE0 and is 32 bytes long, so it ends at 0x10000 and fills
        /// the top of the 16-bit address space; AssertFlashed therefore needs a dump of at least
        /// 0x10000 bytes.
        /// </summary>
        private static readonly CodeSpaceBlock[] Blocks = { Clf.Block(0xF000, 300, 1), Clf.Block(0xFFE0, 32, 9) };

        [Fact]
        public void UpdateFlashesEveryBlockIntoTheDevice()
        {
            // This test takes the PacketDevice overload of SetTarget, while the other update tests
            // pass a TlpDevice.
            using (var device = new StandIn())
            using (var form = Run(new PacketDevice(), device.Port))
            {
                Assert.Equal("100%", form.Controls["lblProgress"].Text);
                AssertFlashed(device.Dump);
            }
        }

        [Fact]
        public void UpdateRecoversADeviceThatStartsInItsBootloader()
        {
            // The far end is started with --bootloader, and the test expects the form to report
            // that and still flash both blocks.
            using (var device = new StandIn("--bootloader"))
            using (var form = Run(new TlpDevice(), device.Port))
            {
                Assert.Contains("Target is already in bootloader mode", form.Controls["txtProgress"].Text);
                AssertFlashed(device.Dump);
            }
        }

        [Fact]
        public void UpdateEndsWhenThePortWontOpenAgain()
        {
            using (var device = new StandIn("--bootloader"))
            {
                // The cable is pulled once the port is open, while the form waits for detection,
                // and put back after the form has tried to open the port again at 38400.
                var tlpDevice = new TlpDevice();
                var unplug = new Thread(() =>
                {
                    // pump is false because this worker thread owns no windows; the form's
                    // messages are handled by the test thread inside Run.
                    Ui.WaitFor(() => tlpDevice.Online, pump: false);
                    // Renaming the link makes the port path vanish, so any attempt to open it
                    // during the three seconds fails.
                    File.Move(device.Port, device.Port + ".away");
                    Thread.Sleep(3000);
                    File.Move(device.Port + ".away", device.Port);
                });
                unplug.Start();
                using (var form = Run(tlpDevice, device.Port))
                {
                    // Joining first lets the link come back before device is disposed and its
                    // folder deleted, so the worker's second move cannot race that deletion.
                    unplug.Join();
                    Assert.Contains("  Can't open port", form.Controls["txtProgress"].Text);
                    // No flash dump was written once the port was lost.
                    Assert.False(File.Exists(device.Dump));
                }
            }
        }

        [Fact]
        public void RepairImageIsFlashedBeforeTheUpdateOfA1023Device()
        {
            // A third block at 0x1000, clear of both update blocks, so the dump can hold the
            // repair image and the update side by side.
            var repair = Clf.Block(0x1000, 64, 3);
            using (var device = new StandIn("--version 1.0.23"))
            using (var form = RunWithRepairFile(device, Clf.Make("TLL1", Program.FirmwareTeaKey, repair)))
            {
                Assert.Equal("100%", form.Controls["lblProgress"].Text);
                // Only that all three blocks are in the dump is checked, not the order in which
                // they were written.
                AssertFlashed(device.Dump, repair);
            }
        }

        [Fact]
        public void DamagedRepairFileStopsTheUpdateBeforeAnyFlashing()
        {
            var captions = new List<string>();
            using (var device = new StandIn("--version 1.0.23"))
            {
                using (Ui.CloseDialogs(captions))
                using (RunWithRepairFile(device, Clf.Make("TLL1", Program.FirmwareTeaKey, Blocks).Concat(new byte[1]).ToArray()))
                    Assert.False(File.Exists(device.Dump));
            }
            // Checked after the timer is disposed, so no later tick can add a caption; exactly one
            // error dialog is expected.
            Assert.Equal(new[] { "Error while loading CLF file" }, captions);
        }

        [Fact]
        public void StartWithoutFirmwareSaysSo()
        {
            // With no firmware loaded the log must hold nothing but this line, so the form stops
            // before reporting any work with the port.
            using (var form = Run(new TlpDevice(), "COM99", false))
                Assert.Equal("No firmware has been loaded...\r\n", form.Controls["txtProgress"].Text);
        }

        [Fact]
        public void DecryptArrayXteaMatchesTheReferenceVector()
        {
            var values = new uint[] { 0x497DF3D0, 0x72612CB5 };
            // The call decrypts in place: the same array is then compared with the expected pair.
            new TinyEncryptionAlgorithm().DecryptArrayXTEA(values, new uint[] { 0x00010203, 0x04050607, 0x08090A0B, 0x0C0D0E0F });
            Assert.Equal(new uint[] { 0x41424344, 0x45464748 }, values);
        }

        [Fact]
        public void LoadMspTxtReadsBlocksVersionAndDate()
        {
            var collection = Load(Clf.Make("TLL1", Program.FirmwareTeaKey, Blocks));
            Assert.Equal(2, collection.Count);
            for (int i = 0; i < Blocks.Length; i++)
            {
                Assert.Equal(Blocks[i].Addr, collection[i].Addr);
                Assert.Equal(Blocks[i].Code, collection[i].Code);
            }
            // The casts make every element a boxed int, since these object arrays are compared
            // element by element with Equals and a boxed value of another numeric type never
            // equals a boxed int.
            Assert.Equal(new object[] { "TLL1", 1, 0, 25, 14, 12, 2026 }, new object[] { collection.ProductName, (int)collection.SwMajor,
                (int)collection.SwMinor, (int)collection.SwBuild, (int)collection.CreationDay, (int)collection.CreationMonth, (int)collection.CreationYear });
        }

        [Fact]
        public void LoadMspTxtRefusesDamagedAndForeignFiles()
        {
            var good = Clf.Make("TLL1", Program.FirmwareTeaKey, Blocks);
            // One trailing zero byte beyond a valid file is enough for a refusal.
            var damaged = new byte[good.Length + 1];
            good.CopyTo(damaged, 0);
            var captions = new List<string>();
            using (Ui.CloseDialogs(captions))
            {
                Assert.Empty(Load(damaged, false));
                // Same key and layout, but the header names TLL2 while Load asks for TLL1.
                Assert.Empty(Load(Clf.Make("TLL2", Program.FirmwareTeaKey, Blocks), false));
                // Cut short by one XTEA block, the last record runs past the end.
                Assert.Empty(Load(good.Take(good.Length - 8).ToArray(), false));
            }
            // Each refused load shows exactly one error dialog, three in all.
            Assert.Equal(Enumerable.Repeat("Error while loading CLF file", 3), captions);
        }

        private static CodeSpaceBlockCollection Load(byte[] file, bool expected = true)
        {
            // A load, refused or not, drops the blocks of an earlier load.
            var collection = new CodeSpaceBlockCollection();
            // This placeholder is why a good load of Blocks yields Count 2 rather than 3, and why
            // Assert.Empty passes after a refusal.
            collection.Add(new CodeSpaceBlock { Code = new byte[0] });
            using (var reader = new BinaryReader(new MemoryStream(file)))
                Assert.Equal(expected, collection.LoadMspTxt(reader, "TLL1", Program.FirmwareTeaKey));
            return collection;
        }

        /// <summary>
        /// Opens the dialog as the program does, loads the firmware (written beside the tests as
        /// TLL1-try.clf, a file to try the program with) and presses Start Update.
        /// </summary>
        private static Form Run(PacketDevice device, string port, bool loadFirmware = true)
        {
            var form = new FirmwareUpdateForm();
            // Overload resolution happens at compile time, so the pattern match is what lets a
            // TlpDevice reach the SetTarget overload that takes one; any other device goes to the
            // PacketDevice overload.
            if (device is TlpDevice tlpDevice)
                form.SetTarget(tlpDevice, port, "TLL1", "Evsaren", Program.FirmwareTeaKey);
            else
                form.SetTarget(device, port, "TLL1", "Evsaren", Program.FirmwareTeaKey);
            if (loadFirmware)
            {
                var file = Path.Combine(StandIn.BinFolder, "TLL1-try.clf");
                File.WriteAllBytes(file, Clf.Make("TLL1", Program.FirmwareTeaKey, Blocks));
                // The blocks read back from the file just written go straight into the form's
                // non-public codeSpaceFromFile field, so that field must keep this name.
                typeof(FirmwareUpdateForm).GetField("codeSpaceFromFile", BindingFlags.NonPublic | BindingFlags.Instance)
                    .SetValue(form, Load(File.ReadAllBytes(file)));
            }
            // The form must be shown first, because PerformClick does nothing on a button that
            // cannot be selected.
            form.Show();
            var start = (Button)form.Controls["btnStartUpdate"];
            start.PerformClick();
            // A second press while the update runs is ignored.
            if (!form.Controls["btnExit"].Enabled)
                start.PerformClick();
            // Exit enabled again marks the end of the update; WaitFor pumps this thread's messages
            // meanwhile so the form's work proceeds, and fails after 60 seconds.
            Ui.WaitFor(() => form.Controls["btnExit"].Enabled);
            return form;
        }

        /// <summary>
        /// Run, with the file that the dialog flashes first into a 1.0.23 device beside the
        /// program.
        /// </summary>
        private static Form RunWithRepairFile(StandIn device, byte[] repairFile)
        {
            var file = Path.Combine(Application.StartupPath, "TLL1F0F23.CLF");
            File.WriteAllBytes(file, repairFile);
            try
            {
                return Run(new TlpDevice(), device.Port);
            }
            finally
            {
                // Deleted even when Run fails, so no later test finds a repair file beside the
                // program.
                File.Delete(file);
            }
        }

        private static void AssertFlashed(string dump, params CodeSpaceBlock[] more)
        {
            var flash = File.ReadAllBytes(dump);
            foreach (var block in Blocks.Concat(more))
            {
                var written = new byte[block.Code.Length];
                // Array.Copy throws if the dump ends before Addr plus the block length, which
                // fails the test as well.
                Array.Copy(flash, block.Addr, written, 0, written.Length);
                Assert.Equal(block.Code, written);
            }
        }
    }
}
