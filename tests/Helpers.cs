/*
 * Helpers for the tests: Clf encrypts block lists into CLF files, TempFolder and StandIn give a
 * test its own folder with a device process behind a socat pseudo-terminal in it, Ui waits while
 * pumping messages and closes modal dialogs, and RegistrySandbox snapshots and restores two
 * registry keys around a test. StandIn's Port and Dump are plain paths in its folder, removed with
 * it on Dispose after socat is killed. The assembly attribute runs tests one after another, so no
 * two touch the registry keys or the file beside the program at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BrakeCheckConnected;
using BrakeCheckConnected.EvsarenCommon;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorriLix.Tests
{
    /// <summary>
    /// Writes firmware files (CLF) in the layout that CodeSpaceBlockCollection.LoadMspTxt reads.
    /// </summary>
    public static class Clf
    {
        /// <summary>
        /// Each record is a big-endian 16-bit address, a big-endian 16-bit length and the code
        /// bytes, so lengths above 65535 keep only their low 16 bits; four zero bytes end the list.
        /// </summary>
        public static byte[] Make(string product, uint[] key, params CodeSpaceBlock[] blocks)
        {
            var records = new List<byte>();
            foreach (var block in blocks)
            {
                records.AddRange(new[] { (byte)(block.Addr >> 8), (byte)block.Addr, (byte)(block.Code.Length >> 8), (byte)block.Code.Length });
                records.AddRange(block.Code);
            }
            records.AddRange(new byte[4]);
            // XTEA works on 8-byte blocks; for Blocks the records take 304 + 36 + 4 = 344 bytes,
            // already a multiple of 8, so nothing is added.
            while (records.Count % 8 != 0)
                records.Add(0);

            var words = new uint[records.Count / 4];
            for (int i = 0; i < words.Length; i++)
                words[i] = (uint)(records[i * 4] << 24 | records[i * 4 + 1] << 16 | records[i * 4 + 2] << 8 | records[i * 4 + 3]);
            EncryptXtea(words, key);

            var file = new MemoryStream();
            var writer = new BinaryWriter(file);
            // BinaryWriter puts a length prefix before each string and writes the year
            // little-endian, while the encrypted words below are written big-endian by hand.
            writer.Write("CLF");
            writer.Write((byte)1);
            writer.Write(product);
            // These two bytes, the year and the three version bytes are what the loader test reads
            // back as creation day, month and year and as major, minor and build.
            writer.Write(new byte[] { 14, 12 });
            writer.Write((ushort)2026);
            writer.Write(new byte[] { 1, 0, 25 });
            foreach (var word in words)
                writer.Write(new[] { (byte)(word >> 24), (byte)(word >> 16), (byte)(word >> 8), (byte)word });
            return file.ToArray();
        }

        /// <summary>
        /// A block of code bytes made from the seed.
        /// </summary>
        public static CodeSpaceBlock Block(ushort addr, int length, int seed)
        {
            // Byte k is (seed + k) * 7 cut to 8 bits: seed 1 gives 7, 14, 21, and at k = 36 gives
            // 259, kept as 3.
            return new CodeSpaceBlock { Addr = addr, Code = Enumerable.Range(seed, length).Select(i => (byte)(i * 7)).ToArray() };
        }

        /// <summary>
        /// Encrypts in place, one pair of words per 64-bit block over 32 cycles, taking the key
        /// word from the low two bits of sum and then from bits 11 and 12; values needs an even
        /// length, which Make's padding ensures.
        /// </summary>
        public static void EncryptXtea(uint[] values, uint[] key)
        {
            const uint delta = 0x9E3779B9;
            for (int i = 0; i < values.Length; i += 2)
            {
                uint v0 = values[i], v1 = values[i + 1], sum = 0;
                for (int cycle = 0; cycle < 32; cycle++)
                {
                    v0 += (((v1 << 4) ^ (v1 >> 5)) + v1) ^ (sum + key[sum & 3]);
                    sum += delta;
                    v1 += (((v0 << 4) ^ (v0 >> 5)) + v0) ^ (sum + key[(sum >> 11) & 3]);
                }
                values[i] = v0;
                values[i + 1] = v1;
            }
        }
    }

    /// <summary>
    /// A folder of its own under the temporary folder, deleted with what it holds.
    /// </summary>
    public class TempFolder : IDisposable
    {
        /// <summary>
        /// The GUID in N form keeps the folders of different tests and runs apart.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "lorrilix-" + Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(Folder);
        }

        /// <summary>
        /// Without text only the path is returned and nothing is written, which is how a test gets
        /// a path that does not exist.
        /// </summary>
        public string File(string name, string text = null)
        {
            var path = Path.Combine(Folder, name);
            if (text != null)
                System.IO.File.WriteAllText(path, text);
            return path;
        }

        public virtual void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// The device stand-in at the far end of a socat pseudo-terminal; Port is the link to open.
    /// </summary>
    public sealed class StandIn : TempFolder
    {
        /// <summary>
        /// The build folder, where the tests, the program and the stand-in lie.
        /// </summary>
        public static readonly string BinFolder = Path.GetDirectoryName(typeof(StandIn).Assembly.Location);

        /// <summary>
        /// Killed on Dispose; this process holds the pseudo-terminal whose link is Port.
        /// </summary>
        private readonly Process socat;

        public StandIn(string options = "")
        {
            var exe = Path.Combine(BinFolder, "EvsarenStandIn.exe");
            // socat makes a raw pseudo-terminal without echo, links it at Port and runs the device
            // program under mono on the other end with the dump path and the options.
            socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,raw,echo=0,link={Port} \"EXEC:mono {exe} --dump {Dump} {options}\"") { UseShellExecute = false });
            // socat creates the link only once it runs, so the constructor waits for it, for at
            // most 60 seconds.
            Ui.WaitFor(() => System.IO.File.Exists(Port));
        }

        /// <summary>
        /// Both are computed paths; reading them writes nothing.
        /// </summary>
        public string Port => File("COM2");
        public string Dump => File("flash.bin");

        public override void Dispose()
        {
            // The process is stopped and awaited first, so socat no longer holds the link when the
            // folder is deleted.
            socat.Kill();
            socat.WaitForExit();
            base.Dispose();
        }
    }

    public static class Ui
    {
        /// <summary>
        /// Handles this thread's window messages, unless told not to, until the condition holds.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 60, bool pump = true)
        {
            // Checks the condition every 10 ms and fails the test with Timed out once the deadline
            // passes.
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "Timed out");
                // DoEvents runs the calling thread's pending messages, which is how the form, its
                // timers and its events progress during a wait on the test thread.
                if (pump)
                    Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// While the timer runs, every modal window that this thread shows is closed and its
        /// caption kept.
        /// </summary>
        public static System.Windows.Forms.Timer CloseDialogs(List<string> captions)
        {
            // A Windows Forms timer ticks through the message loop of its thread, so it also ticks
            // while a modal window runs its own loop; disposing it stops it.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // ToList copies the matching forms first, since closing one changes
                // Application.OpenForms; forms owned by other threads are skipped.
                foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && !f.InvokeRequired).ToList())
                {
                    captions.Add(form.Text);
                    form.Close();
                }
            };
            timer.Start();
            return timer;
        }
    }

    /// <summary>
    /// Keeps the registry keys that AppSettings uses, empties them for a test and puts them back
    /// as they were.
    /// </summary>
    public sealed class RegistrySandbox : IDisposable
    {
        private static readonly string[] Keys = { @"Software\Telrefen", @"Software\LorriLix" };
        private readonly List<SavedKey> saved = new List<SavedKey>();

        /// <summary>
        /// A key absent at the start is saved as null and stays absent after Dispose;
        /// DeleteSubKeyTree with false does nothing for a missing key.
        /// </summary>
        public RegistrySandbox()
        {
            foreach (var name in Keys)
            {
                using (var key = Registry.CurrentUser.OpenSubKey(name))
                    saved.Add(key == null ? null : new SavedKey(key, name));
                Registry.CurrentUser.DeleteSubKeyTree(name, false);
            }
        }

        /// <summary>
        /// Settings as a new AppSettings reads them, changed and saved.
        /// </summary>
        public static AppSettings Save(Action<AppSettings> change)
        {
            // A fresh AppSettings reads the registry as it is now, so the result reflects earlier
            // saves in the same test.
            var settings = new AppSettings();
            change(settings);
            settings.SaveSettings();
            return settings;
        }

        public void Dispose()
        {
            // Keys are deleted before the snapshot is written back, so nothing the test added
            // survives.
            foreach (var name in Keys)
                Registry.CurrentUser.DeleteSubKeyTree(name, false);
            foreach (var key in saved.Where(k => k != null))
                key.Restore(Registry.CurrentUser);
        }

        private class SavedKey
        {
            private readonly string name;
            private readonly List<Tuple<string, object, RegistryValueKind>> values;
            private readonly List<SavedKey> subKeys;

            public SavedKey(RegistryKey key, string name)
            {
                this.name = name;
                // Each value keeps its kind so Restore writes it back as the same registry type.
                values = key.GetValueNames().Select(v => Tuple.Create(v, key.GetValue(v), key.GetValueKind(v))).ToList();
                // Subkeys are captured recursively under their own names, relative to this key.
                subKeys = key.GetSubKeyNames().Select(n =>
                {
                    using (var sub = key.OpenSubKey(n))
                        return new SavedKey(sub, n);
                }).ToList();
            }

            public void Restore(RegistryKey parent)
            {
                // CreateSubKey opens the key or makes it; values and then subkeys are written back
                // depth first.
                using (var key = parent.CreateSubKey(name))
                {
                    foreach (var value in values)
                        key.SetValue(value.Item1, value.Item2, value.Item3);
                    foreach (var sub in subKeys)
                        sub.Restore(key);
                }
            }
        }
    }
}
