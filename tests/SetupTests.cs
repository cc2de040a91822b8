using System.IO;
using Xunit;

namespace AppInventor.Tests
{
    /// <summary>
    /// Setup.exe run from a scratch package folder beside the vendor stand-in, with Mono's registry,
    /// the temp folder and the working folder in scratch folders.
    /// </summary>
    public class SetupTests
    {
        const string Vendor = "MIT_App_Inventor_Tools_2.3.0_win_setup.exe";
        readonly string root = Scratch.Folder();
        string Package => Path.Combine(root, "package");
        string Key => Path.Combine(root, "hklm", "LocalMachine", "software", "appinventor setup");
        string Arp => Path.Combine(root, "hklm", "LocalMachine", "software", "microsoft", "windows", "currentversion", "uninstall", "appinventor setup");
        string UserKey => Path.Combine(root, "home", ".mono", "registry", "CurrentUser", "software", "appinventor setup");
        string Log => File.ReadAllText(Path.Combine(root, "tmp", "Setup.log"));
        /// <summary>
        /// When the vendor stub never ran this is empty, so an equality check against "" shows that
        /// no call was made.
        /// </summary>
        string StandIns => File.Exists(Path.Combine(Package, "stand-ins.log")) ? File.ReadAllText(Path.Combine(Package, "stand-ins.log")) : "";

        public SetupTests()
        {
            foreach (string dir in new[] { "package", "tmp", "home", "work" })
                Directory.CreateDirectory(Path.Combine(root, dir));
            File.Copy(Path.Combine(Scratch.Output, "Setup.exe"), Path.Combine(Package, "Setup.exe"));
            File.Copy(Path.Combine(Scratch.Stubs, Vendor), Path.Combine(Package, Vendor));
        }

        void Setup(string exe, string arguments)
        {
            Scratch.Run(Path.Combine(Package, exe), arguments, Path.Combine(root, "work"),
                "MONO_REGISTRY_PATH", Path.Combine(root, "hklm"), "HOME", Path.Combine(root, "home"), "TMPDIR", Path.Combine(root, "tmp"));
        }

        [Fact]
        public void InstallWritesThePathKeyAndRunsTheVendorSetup()
        {
            Setup("Setup.exe", "-install");
            // The Path value must end in AppInventor followed by a backslash. The pattern allows
            // any prefix and any whitespace between the attributes.
            Assert.Matches(@"<value name=""Path""\s+type=""string"">.*AppInventor\\</value>", File.ReadAllText(Path.Combine(Key, "values.xml")));
            // The vendor installer runs once, with /S and nothing else.
            Assert.Equal(Vendor + " /S\n", StandIns);
            Assert.Contains("Begin Action: Install\n", Log);
            Assert.Contains("Installing: MIT AI Tools EXE\n", Log);
        }

        [Fact]
        public void UninstallRemovesTheKeysAndTheProgramsAndFeaturesEntry()
        {
            Setup("Setup.exe", "-install");
            // These keys are not written by install, so they are made by hand to show that
            // uninstall removes them too.
            Directory.CreateDirectory(Arp);
            Directory.CreateDirectory(UserKey);
            Setup("Setup.exe", "-uninstall");
            Assert.False(Directory.Exists(Key));
            Assert.False(Directory.Exists(Arp));
            Assert.False(Directory.Exists(UserKey));
            Assert.Contains("Begin Action: Uninstall\n", Log);
        }

        [Fact]
        public void ReinstallUninstallsThenInstalls()
        {
            Setup("Setup.exe", "-reinstall");
            // Uninstall has to be logged before Install, and the key still existing afterwards
            // shows the install ran last.
            Assert.True(Log.IndexOf("Begin Action: Uninstall") < Log.IndexOf("Begin Action: Install"));
            Assert.True(File.Exists(Path.Combine(Key, "values.xml")));
        }

        [Fact]
        public void WithNoArgumentTheFileNameChooses()
        {
            // Run as install.exe with no argument, the file name picks the action, here an
            // install.
            File.Copy(Path.Combine(Package, "Setup.exe"), Path.Combine(Package, "install.exe"));
            Setup("install.exe", "");
            Assert.True(File.Exists(Path.Combine(Key, "values.xml")));
            Assert.Equal(Vendor + " /S\n", StandIns);
        }

        [Fact]
        public void AnUnknownArgumentOrNoneUnderSetupChangesNothing()
        {
            // -repair is not a known switch, and an empty argument under the name Setup.exe picks
            // nothing. Neither run may create a software key, call the vendor installer or log an
            // action.
            Setup("Setup.exe", "-repair");
            Setup("Setup.exe", "");
            Assert.False(Directory.Exists(Path.Combine(root, "hklm", "LocalMachine", "software")));
            Assert.Equal("", StandIns);
            Assert.DoesNotContain("Begin Action", Log);
        }
    }
}
