using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using IXRIVEL.SPLASH.AppInventor.RunEmulator;
using XMLSettings;

namespace AppInventor.Tests
{
    /// <summary>
    /// The host laid out by stubs/lay-out-host in a scratch folder, which stands for Program Files
    /// (x86) and is the working folder, with Mono's registry in it and stubs/ on PATH.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// xUnit builds the fixture once for the test class and hands it to every test, so a test
        /// that changes this folder or its registry has to undo that change.
        /// </summary>
        public readonly string Folder = Scratch.Folder();

        public Host()
        {
            // This is set before the layout script runs and before any registry use, so
            // RegistryKey calls in this process open the registry laid out under Folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
            Scratch.Run("bash", Path.Combine(Scratch.Stubs, "lay-out-host") + " " + Folder, Folder);
            Environment.CurrentDirectory = Folder;
            // The stubs folder is put in front of PATH with ':' as the Unix separator, so commands
            // the form starts by name are found in stubs/ before any system program.
            Environment.SetEnvironmentVariable("PATH", Scratch.Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        }
    }

    /// <summary>The control panel's form, shown and clicked as a user would, over the settings file beside RunEmulator.exe.</summary>
    [Collection("control panel")]
    public class ControlPanelTests : IClassFixture<Host>, IDisposable
    {
        const string Url = "http://localhost/appinventor";
        /// <summary>
        /// Each path comes from the host folder: working is AppInventor/Working, card is the SD
        /// card image under its userdata, and standIns is the log that Open deletes.
        /// </summary>
        readonly string host, working, card, standIns;
        /// <summary>
        /// Open and Dispose each dispose the previous form, so at most one form is live at a time.
        /// </summary>
        fmMain form;

        public ControlPanelTests(Host laidOut)
        {
            host = laidOut.Folder;
            working = Path.Combine(host, "AppInventor", "Working");
            card = Path.Combine(working, "userdata", "sdcard.img");
            standIns = Path.Combine(host, "stand-ins.log");
        }

        public void Dispose()
        {
            form?.Dispose();
        }

        /// <summary>
        /// Arguments come in path/value pairs. Open("connectmode", "device") saves one setting, and
        /// an odd count fails at settings[i + 1]. The method returns the start button, found by
        /// name among the form's top-level controls.
        /// </summary>
        Button Open(params string[] settings)
        {
            form?.Dispose();
            // Deleting the log means each assertion sees only the calls made after this Open.
            File.Delete(standIns);
            // The extension of the form's assembly is swapped for settings.xml, so RunEmulator.exe
            // becomes RunEmulator.settings.xml.
            string file = Path.ChangeExtension(typeof(fmMain).Assembly.Location, "settings.xml");
            // Copying over the host's file each time throws away whatever an earlier test saved.
            File.Copy(Path.Combine(host, "AppInventor", "RunEmulator.settings.xml"), file, true);
            // The using block ends before fmMain is built, so the pairs are written before the
            // form reads the file.
            using (Settings saved = new Settings(file))
                for (int i = 0; i < settings.Length; i += 2)
                    saved.SaveSetting(settings[i], settings[i + 1]);
            form = new fmMain();
            // Show raises Load, so anything the form does on start has already happened when Open
            // returns.
            form.Show();
            return (Button)form.Controls["btnStartEmu"];
        }

        void OpenWebsite(params string[] settings)
        {
            Open(settings);
            ((Button)form.Controls["btnOpenWebsite"]).PerformClick();
        }

        [Fact]
        public void OpenWebsiteOpensTheURLInChrome()
        {
            OpenWebsite("weblink/websiteURL", Url);
            Assert.Equal("browser " + Url + "\n", Scratch.StandIns(host, Url));
        }

        [Fact]
        public void FirefoxIsUsedWhenPreferredWithADefaultBrowserOrWhenChromeIsAbsent()
        {
            // The browser stub is copied under the name firefox, so a launch through the
            // FIREFOX.EXE command is logged with that name.
            File.Copy(Path.Combine(Scratch.Stubs, "browser"), Path.Combine(host, "firefox"), true);
            RegistryKey clients = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Clients\StartMenuInternet", true);
            using (RegistryKey command = clients.CreateSubKey(@"FIREFOX.EXE\shell\open\command"))
                command.SetValue(null, Path.Combine(host, "firefox"));
            try
            {
                // A preference is honoured while StartMenuInternet has a default value, so the
                // FIREFOX.EXE command runs.
                OpenWebsite("weblink/websiteURL", Url, "weblink/preferredbrowser", "firefox");
                Assert.Equal("firefox " + Url + "\n", Scratch.StandIns(host, Url));

                // Once the default value is gone the preference is ignored, and the command under
                // the remaining default client, stubs/browser, is used.
                clients.DeleteValue("");
                OpenWebsite("weblink/websiteURL", Url, "weblink/preferredbrowser", "firefox");
                Assert.Equal("browser " + Url + "\n", Scratch.StandIns(host, Url));

                // After that client key is deleted as well and no preference is set, the only
                // client key left is FIREFOX.EXE.
                clients.DeleteSubKeyTree("Google Chrome");
                OpenWebsite("weblink/websiteURL", Url);
                Assert.Equal("firefox " + Url + "\n", Scratch.StandIns(host, Url));
            }
            finally
            {
                // Whether or not an assertion failed, this puts back the default value and the
                // command pointing at stubs/browser, and drops FIREFOX.EXE, so later tests in the
                // class see the registry they started with.
                clients.SetValue(null, "Google Chrome");
                clients.DeleteSubKeyTree("FIREFOX.EXE");
                using (RegistryKey command = clients.CreateSubKey(@"Google Chrome\shell\open\command"))
                    command.SetValue(null, Path.Combine(Scratch.Stubs, "browser"));
            }
        }

        [Fact]
        public void StartEmulatorPreparesTheDataAndResetsTheConnection()
        {
            // The start click is expected to copy this file into the working folder.
            File.WriteAllText(Path.Combine(host, @"AppInventor/commands-for-Appinventor/extras/Appinventor-emulator-data"), "template data");
            // With no card present, the start has to create one through mksdcard.exe.
            File.Delete(card);
            Button start = Open();
            start.PerformClick();
            // No starter is laid out here, so the launch fails and the button is offered again.
            Assert.True(start.Enabled);
            Assert.Equal("template data", File.ReadAllText(Path.Combine(working, "Appinventor-emulator-data")));
            string calls = Scratch.StandIns(host, "mksdcard.exe");
            Assert.Contains("mksdcard.exe 64M " + card + "\n", calls);
            // 64 << 20 is 67108864 bytes (64 MiB), the size passed to mksdcard as 64M.
            Assert.Equal(64 << 20, new FileInfo(card).Length);
            int aistarter = calls.IndexOf("TASKKILL /F /T /IM aistarter.exe\n");
            // The upper bound is the adb line's index minus one, so the starter has to be killed
            // before adb. If the adb line is missing, IndexOf gives -1, the range becomes 0..-2,
            // and the check fails.
            Assert.InRange(aistarter, 0, calls.IndexOf("TASKKILL /F /T /IM adb.exe\n") - 1);
        }

        [Fact]
        public void TheSDCardIsKeptResetOrCopiedFromTheTemplate()
        {
            // An existing card with user data is kept under the default settings.
            Directory.CreateDirectory(Path.GetDirectoryName(card));
            File.WriteAllText(card, "user data");
            Open().PerformClick();
            Assert.Equal("user data", File.ReadAllText(card));

            // With alwaysresetuserdata the existing card is replaced by a new 64 MiB one.
            Open("emulator/alwaysresetuserdata", "true").PerformClick();
            Scratch.StandIns(host, "mksdcard.exe");
            Assert.Equal(64 << 20, new FileInfo(card).Length);

            string template = Path.Combine(host, "template.img");
            File.WriteAllText(template, "template card");
            // With the template settings, the template's bytes replace the card.
            Open("emulator/usetemplateforuserdata", "true", "emulator/userdatatemplatepath", template).PerformClick();
            Assert.Equal("template card", File.ReadAllText(card));
        }

        [Fact]
        public void DeviceModeOffersToConnectADevice()
        {
            // The start button's text follows connectmode.
            Assert.Equal("Connect to Android Device", Open("connectmode", "device").Text);
        }

        [Fact]
        public void ClosingEndsTheStarterAndAdb()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(card));
            File.WriteAllText(card, "user data");
            Open().PerformClick();
            // The log is cleared after the start, so only the calls made by closing are left to
            // check.
            File.Delete(standIns);
            form.Close();
            string calls = Scratch.StandIns(host, "TASKKILL /F /T /IM aistarter.exe", "TASKKILL /F /T /IM adb.exe", "adb.exe kill-server");
            Assert.Contains("adb.exe kill-server", calls);
            Assert.Contains("TASKKILL /F /T /IM aistarter.exe", calls);
            Assert.Contains("TASKKILL /F /T /IM adb.exe", calls);
        }

        [Fact]
        public void LoggingAboveLevelOneWritesTheSettingsToTheLog()
        {
            // The log lives in the temp folder. Level 20 writes a [Settings] section there, and
            // level 1 creates no file.
            string log = Path.Combine(Path.GetTempPath(), "RunEmulator.log");
            Open("logging/loglevel", "20");
            Assert.Contains("[Settings]\n", File.ReadAllText(log));
            // Deleting the log between the two opens makes the second check see only what level 1
            // does.
            File.Delete(log);
            Open("logging/loglevel", "1");
            Assert.False(File.Exists(log));
        }
    }
}
