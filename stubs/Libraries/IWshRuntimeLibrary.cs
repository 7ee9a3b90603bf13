// Stand-in for the Windows Script Host (IWshRuntimeLibrary), a host that is not here: only the
// members that LorriLix calls. A shortcut is saved as a plain file that holds its target path.
using System;
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string Description { get; set; }
        string TargetPath { get; set; }
        void Save();
    }

    public class WshShell
    {
        public WshSpecialFolders SpecialFolders { get; } = new WshSpecialFolders();

        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }
    }

    public class WshSpecialFolders
    {
        /// <summary>
        /// The path of a special folder named as Environment.SpecialFolder names it, such as
        /// "Desktop".
        /// </summary>
        public object Item(ref object index)
        {
            var folder = (Environment.SpecialFolder)Enum.Parse(typeof(Environment.SpecialFolder), (string)index, true);
            return Environment.GetFolderPath(folder);
        }
    }

    public class WshShortcut : IWshShortcut
    {
        private readonly string pathLink;

        public WshShortcut(string pathLink)
        {
            this.pathLink = pathLink;
        }

        public string Description { get; set; }
        public string TargetPath { get; set; }

        public void Save()
        {
            File.WriteAllText(pathLink, TargetPath);
        }
    }
}
