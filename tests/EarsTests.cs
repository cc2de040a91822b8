using System.IO;
using Xunit;

namespace AppInventor.Tests
{
    /// <summary>Ears run as the starter runs its comspec: Ears.exe /c command.</summary>
    public class EarsTests
    {
        readonly string folder = Scratch.Folder();

        string Ears(string command)
        {
            // File.Copy does not overwrite here, so a second call in the same test would throw.
            // That is why each test calls Ears once.
            foreach (string tools in new[] { "commands-for-Appinventor", "other" })
            {
                Directory.CreateDirectory(Path.Combine(folder, tools));
                File.Copy(Path.Combine(Scratch.Stubs, "adb.exe"), Path.Combine(folder, tools, "adb.exe"));
            }
            return Scratch.Run(Path.Combine(Scratch.Output, "Ears.exe"), "/c " + command, folder);
        }

        [Fact]
        public void StartsTheProgramItIsHandedWithItsArguments()
        {
            // The backslash before adb.exe is the separator Ears expects after the folder. Without
            // it, the command is an error, as the last test shows.
            Ears("\"" + folder + "/commands-for-Appinventor\\adb.exe\" devices -l");
            Assert.Equal("adb.exe devices -l\n", Scratch.StandIns(folder, "adb.exe"));
        }

        [Fact]
        public void AnArgumentWithSpacesStaysOneArgument()
        {
            // The stand-in joins its arguments with one space, so an argument split at its spaces
            // would lose one of the two.
            Ears("\"" + folder + "/commands-for-Appinventor\\adb.exe\" install \"" + folder + "/My  Apps/app.apk\"");
            Assert.Equal("adb.exe install " + folder + "/My  Apps/app.apk\n", Scratch.StandIns(folder, "adb.exe"));
        }

        [Fact]
        public void StartsNothingOutsideTheCommandsFolder()
        {
            // The same stub in a folder other than commands-for-Appinventor is not run, so no log
            // appears.
            Ears("\"" + folder + "/other\\adb.exe\" devices");
            Assert.False(File.Exists(Path.Combine(folder, "stand-ins.log")));
        }

        [Fact]
        public void ACommandWithNoBackslashAfterTheFolderIsAnError()
        {
            string errors = Ears(folder + "/commands-for-Appinventor/adb.exe devices");
            Assert.Contains("EARS: --> ERROR: ", errors);
            Assert.False(File.Exists(Path.Combine(folder, "stand-ins.log")));
        }
    }
}
