/*
 * Checks the XMLSettings store: typed values saved under slash-separated paths are written to the
 * file and read back, and a default is returned for absent or placeholder values. Each test gets
 * its own Tool.settings.xml in a new scratch folder. Each Settings is opened in a using block, so
 * its changes are on disk before the next Settings reads them. The lock test also covers the
 * parameterless constructor, which opens the file beside the running assembly.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;
using XMLSettings;

namespace AppInventor.Tests
{
    public class SettingsTests
    {
        readonly string file = Path.Combine(Scratch.Folder(), "Tool.settings.xml");

        [Fact]
        public void EachTypeIsReadBackAsSaved()
        {
            using (Settings settings = new Settings(file))
            {
                settings.SaveSetting("logging/loglevel", 200);
                settings.SaveSetting("emulator/alwaysresetuserdata", true);
                settings.SaveSetting("weblink/websiteURL", "http://localhost/ai");
            }
            using (Settings settings = new Settings(file))
            {
                Assert.Equal(200, settings.GetSetting("logging/loglevel", 0));
                Assert.True(settings.GetSetting("emulator/alwaysresetuserdata", false));
                Assert.Equal("http://localhost/ai", settings.GetSetting("weblink/websiteURL", "none"));
            }
        }

        [Fact]
        public void AbsentBlankNoneAndDefaultGiveTheDefault()
        {
            // <a> holds one space, <b> holds NONE and <c> holds Default. All three count as unset,
            // so each read returns the default passed in, whatever its type.
            File.WriteAllText(file, "<settings><a> </a><b>NONE</b><c>Default</c></settings>");
            using (Settings settings = new Settings(file))
            {
                Assert.Equal(7, settings.GetSetting("a", 7));
                Assert.True(settings.GetSetting("b", true));
                Assert.Equal("x", settings.GetSetting("c", "x"));
                Assert.Equal("x", settings.GetSetting("missing", "x"));
                // With both flags false, the raw text NONE comes back instead of the default.
                Assert.Equal("NONE", settings.GetSetting("b", "x", false, false));
            }
        }

        [Fact]
        public void CreateIfMissingWritesTheDefault()
        {
            // Passing true for both flags writes the default into the file when the path is
            // missing, and the second Settings reads it back.
            using (Settings settings = new Settings(file))
                Assert.Equal("emulator", settings.GetSetting("connectmode", "emulator", true, true));
            using (Settings settings = new Settings(file))
                Assert.Equal("emulator", settings.GetSetting("connectmode", "none", false, false));
        }

        [Fact]
        public void SavingADeepMissingPathBuildsItsParents()
        {
            // Only settings/emulator exists here, so proxy is missing between emulator and
            // httpproxy.
            File.WriteAllText(file, "<settings><emulator><timezone>UTC</timezone></emulator></settings>");
            using (Settings settings = new Settings(file))
                settings.SaveSetting("emulator/proxy/httpproxy", "localhost:3128");
            XmlDocument saved = new XmlDocument();
            saved.Load(file);
            // The sibling timezone survives, so missing parents are added without replacing
            // existing ones.
            Assert.Equal("UTC", saved.SelectSingleNode("settings/emulator/timezone").InnerText);
            Assert.Equal("localhost:3128", saved.SelectSingleNode("settings/emulator/proxy/httpproxy").InnerText);
        }

        [Fact]
        public void AFileThatIsThereButLockedThrowsInsteadOfReadingAsEmpty()
        {
            // The parameterless Settings opens the file named after the running assembly with
            // settings.xml in place of its extension. The test puts a copy there and deletes it
            // afterwards.
            string beside = Path.ChangeExtension(typeof(SettingsTests).Assembly.Location, "settings.xml");
            File.WriteAllText(file, "<settings><connectmode>device</connectmode></settings>");
            File.Copy(file, beside, true);
            try
            {
                // FileShare.None holds the file exclusively, so Settings has to fail with
                // IOException instead of treating the file as empty.
                using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    Assert.Throws<IOException>(() => new Settings(file));
                using (new FileStream(beside, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    Assert.Throws<IOException>(() => new Settings());
            }
            finally
            {
                File.Delete(beside);
            }
        }

        [Fact]
        public void AValueThatIsNotABoolOrIntThrows()
        {
            // The value yes is neither a bool nor an int, so each typed read throws
            // FormatException instead of returning the default.
            File.WriteAllText(file, "<settings><a>yes</a></settings>");
            using (Settings settings = new Settings(file))
            {
                Assert.Throws<FormatException>(() => settings.GetSetting("a", false));
                Assert.Throws<FormatException>(() => settings.GetSetting("a", 0));
            }
        }
    }
}
