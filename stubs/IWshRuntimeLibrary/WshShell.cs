// Stand-in for the Windows Script Host object model (the IWshRuntimeLibrary COM library), which
// does not exist off Windows. It holds only what the installer calls: a shell that makes
// shortcuts, and a shortcut that saves itself as a plain text file with its target and description.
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
        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }
    }

    class WshShortcut : IWshShortcut
    {
        readonly string _fullName;

        public WshShortcut(string fullName)
        {
            _fullName = fullName;
        }

        public string Description { get; set; }
        public string TargetPath { get; set; }

        public void Save()
        {
            File.WriteAllText(_fullName, TargetPath + "\n" + Description + "\n");
        }
    }
}
