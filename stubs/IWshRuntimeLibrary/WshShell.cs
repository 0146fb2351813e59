/*
 * Stand-in for the Windows Script Host shell library (IWshRuntimeLibrary). Save writes the
 * shortcut's fields as NAME=VALUE lines to the shortcut file.
 */
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string Arguments { get; set; }

        string Description { get; set; }

        string IconLocation { get; set; }

        string TargetPath { get; set; }

        string WorkingDirectory { get; set; }

        void Save();
    }

    public class WshShell
    {
        public object CreateShortcut(string pathLink)
        {
            return new Shortcut(pathLink);
        }

        private sealed class Shortcut : IWshShortcut
        {
            private readonly string fullName;

            public Shortcut(string fullName)
            {
                this.fullName = fullName;
            }

            public string Arguments { get; set; }

            public string Description { get; set; }

            public string IconLocation { get; set; }

            public string TargetPath { get; set; }

            public string WorkingDirectory { get; set; }

            /// <summary>
            /// Unlike the real library, whose Save writes a binary shell link, this one writes a
            /// text file that Windows cannot open as a shortcut.
            /// </summary>
            public void Save()
            {
                File.WriteAllLines(fullName, new[]
                {
                    "TargetPath=" + TargetPath, "Arguments=" + Arguments, "WorkingDirectory=" + WorkingDirectory,
                    "Description=" + Description, "IconLocation=" + IconLocation
                });
            }
        }
    }
}
