using System;
using System.Xml;
using System.Reflection;

namespace XMLSettings
{
    /// <summary>
    /// Represents an XML settings document
    /// </summary>
    /// <remarks>
    /// By default settings are loaded from/saved to an XML document in the same location as the calling assembly
    /// with the same filename as the assembly but a .settings.xml extension. For application (i.e. EXE files) this will 
    /// be in the same directory as the applicaiton and will be called AppName.settings.xml
    /// </remarks>
    public class Settings : IDisposable
    {
        private XmlDocument xmlDocument = new XmlDocument();
        /// <summary>
        /// Resolved from the assembly that called into this class, so the default file sits beside
        /// that assembly with a .settings.xml extension, for example Tool.exe gives
        /// Tool.settings.xml.
        /// </summary>
        private string documentPath = System.IO.Path.ChangeExtension(Assembly.GetCallingAssembly().Location, "settings.xml");

        /// <summary>
        /// Loads the default settings file for the current assembly
        /// </summary>
        /// <remarks>
        /// By default settings are loaded from/saved to an XML document in the same location as the calling assembly
        /// with the same filename as the assembly but a .settings.xml extension. For application (i.e. EXE files) this will 
        /// be in the same directory as the applicaiton and will be called AppName.settings.xml
        /// </remarks>
        public Settings()
        {
            // A missing or malformed file is not an error: it leaves an empty settings root, and
            // the next save overwrites the file. A file that exists but can't be read, such as
            // one locked by another program, throws, so its settings aren't overwritten.
            try
            {
                xmlDocument.Load(documentPath);
            }
            catch (Exception ex) when (ex is XmlException || !System.IO.File.Exists(documentPath))
            {
                xmlDocument.LoadXml("<settings></settings>");
            }
        }

        /// <summary>
        /// Loads the specified settings file
        /// </summary>
        /// <param name="settingsFile">Full path to an XML document to save/load settings to/from</param>
        public Settings(String settingsFile)
        {
            documentPath = settingsFile;

            try
            {
                xmlDocument.Load(documentPath);
            }
            catch (Exception ex) when (ex is XmlException || !System.IO.File.Exists(documentPath))
            {
                xmlDocument.LoadXml("<settings></settings>");
            }

        }

        /// <summary>
        /// Retrieves a boolean setting value from the settings file.
        /// </summary>
        /// <param name="xPath">The xml path to the setting to retrieve.</param>
        /// <param name="DefaultValue">The value to return if the setting could not be retrieved.</param>
        /// <param name="TreatBlanksAsDefault">
        /// Indicates whether blank or absent setting values should be treated as absent and 
        /// returned as DefaultValue.
        /// </param>
        /// <param name="CreateIfMissing">
        /// Indicates whether a settings not found should be created in the settings file with the DefaultValue.
        /// </param>
        public bool GetSetting(string xPath, bool DefaultValue, bool TreatBlanksAsDefault, bool CreateIfMissing)
        {
            // The path is always taken relative to the settings root, so callers pass
            // "smtpServer/username", not "settings/smtpServer/username".
            XmlNode SelectedSetting = xmlDocument.SelectSingleNode("settings/" + xPath);
            if (SelectedSetting != null)
            {
                // Non-short-circuit & means isBlankSetting runs even when blanks are not treated
                // as default.
                if (isBlankSetting(SelectedSetting.InnerText) & TreatBlanksAsDefault)
                {
                    return DefaultValue;
                }
                else
                {
                    // Stored text other than a boolean such as "True" or "false" throws a
                    // FormatException; with blanks not treated as default, "none" throws too.
                    return Convert.ToBoolean(SelectedSetting.InnerText);
                }
            }
            else
            {
                // Creating the missing setting writes the whole document to disk immediately.
                if (CreateIfMissing) { SaveSetting(xPath, DefaultValue); }
                return DefaultValue;
            }
        }

        /// <summary>
        /// Retrieves a boolean setting value from the settings file with that default value.
        /// </summary>
        /// <param name="xPath">The xml path to the setting to retrieve.</param>
        /// <param name="defaultValue">The value to return if the setting could not be retrieved.</param>
        public bool GetSetting(string xPath, bool defaultValue)
        {
            return GetSetting(xPath, defaultValue, true, false);
        }

        /// <summary>
        /// Saves a boolean setting value to the XML settings file
        /// </summary>
        /// <param name="xPath">The xml path to the setting to retrieve.</param>
        /// <param name="value">The value of the setting to save.</param>
        /// <remarks>
        /// This method will create any missing nodes in the xml document to create the save path.
        /// </remarks>
        public void SaveSetting(string xPath, bool value) { SaveSetting(xPath, Convert.ToString(value)); }

        /// <summary>
        /// Retrieves an integer setting value from the settings file.
        /// </summary>
        /// <param name="xPath">The xml path to the setting to retrieve.</param>
        /// <param name="DefaultValue">The value to return if the setting could not be retrieved.</param>
        /// <param name="TreatBlanksAsDefault">
        /// Indicates whether blank or absent setting values should be treated as absent and 
        /// returned as DefaultValue.
        /// </param>
        /// <param name="CreateIfMissing">
        /// Indicates whether a settings not found should be created in the settings file with the DefaultValue.
        /// </param>
        public int GetSetting(string xPath, int DefaultValue, bool TreatBlanksAsDefault, bool CreateIfMissing)
        {
            XmlNode SelectedSetting = xmlDocument.SelectSingleNode("settings/" + xPath);
            if (SelectedSetting != null)
            {
                if (isBlankSetting(SelectedSetting.InnerText) & TreatBlanksAsDefault)
                {
                    return DefaultValue;
                }
                else
                {
                    // Non-numeric text throws a FormatException, and a value outside the Int32
                    // range throws an OverflowException.
                    return Convert.ToInt32(SelectedSetting.InnerText);
                }
            }
            else
            {
                if (CreateIfMissing) { SaveSetting(xPath, DefaultValue); }
                return DefaultValue;
            }
        }

        /// <summary>
        /// Retrieves an integer setting value from the settings file.
        /// </summary>
        /// <param name="xPath">The xml path to the setting to retrieve.</param>
        /// <param name="defaultValue">The value to return if the setting could not be retrieved.</param>
        public int GetSetting(string xPath, int defaultValue)
        {
            return GetSetting(xPath, defaultValue, true, false);
        }

        /// <summary>
        /// Saves an integer setting value to the settings file
        /// </summary>
        /// <param name="xPath">The xml path to the setting to save.</param>
        /// <param name="value">The value of the setting to save.</param>
        /// <remarks>
        /// This method will create any missing nodes in the xml document to create the save path.
        /// </remarks>
        public void SaveSetting(string xPath, int value) { SaveSetting(xPath, Convert.ToString(value)); }

        /// <summary>
        /// Retrieves a string setting value from the settings file.
        /// </summary>
        /// <param name="xPath">The xml path to the setting to retrieve.</param>
        /// <param name="DefaultValue">The value to return if the setting could not be retrieved.</param>
        /// <param name="TreatBlanksAsDefault">
        /// Indicates whether blank or absent setting values should be treated as absent and 
        /// returned as DefaultValue.
        /// </param>
        /// <param name="CreateIfMissing">
        /// Indicates whether a settings not found should be created in the settings file with the DefaultValue.
        /// </param>
        public string GetSetting(string xPath, string DefaultValue, bool TreatBlanksAsDefault, bool CreateIfMissing)
        {
            XmlNode SelectedSetting = xmlDocument.SelectSingleNode("settings/" + xPath);
            if (SelectedSetting != null)
            {
                if (isBlankSetting(SelectedSetting.InnerText) & TreatBlanksAsDefault)
                {
                    return DefaultValue;
                }
                else
                {
                    // With blanks not treated as default, whitespace, "none" or "default" come
                    // back exactly as stored.
                    return SelectedSetting.InnerText;
                }
            }
            else
            {
                if (CreateIfMissing) { SaveSetting(xPath, DefaultValue); }
                return DefaultValue;
            }
        }

        /// <summary>
        /// Retrieves a string setting value from the settings file with that Default value.
        /// </summary>
        /// <param name="xPath">The xml path to the setting to retrieve.</param>
        /// <param name="defaultValue">The value to return if the setting could not be retrieved.</param>
        public string GetSetting(string xPath, string defaultValue)
        {
            return GetSetting(xPath, defaultValue, true, false);
        }

        /// <summary>
        /// Saves an string setting value to the settings file
        /// </summary>
        /// <param name="xPath">The xml path to the setting to save.</param>
        /// <param name="value">The value of the setting to save.</param>
        /// <remarks>
        /// This method will create any missing nodes in the xml document to create the save path.
        /// </remarks>
        public void SaveSetting(string xPath, string value)
        {
            XmlNode SelectedSetting = xmlDocument.SelectSingleNode("settings/" + xPath);
            if (SelectedSetting == null)
            {
                SelectedSetting = createMissingNode("settings/" + xPath);
            }
            // Clearing the inner XML first drops any child elements, so the node ends up holding
            // only the new text.
            SelectedSetting.InnerXml = "";
            SelectedSetting.InnerText = value;
            // Every save rewrites the whole file; a failure to write propagates to the caller
            // after the in-memory document has already changed.
            xmlDocument.Save(documentPath);
        }

        /// <summary>
        /// Creates a set of nodes forming a full xPath which is missing
        /// </summary>
        /// <param name="xPath">An xPath containing one or more nodes</param>
        /// <returns>The node defined by the full xPath</returns>
        /// <example>
        /// Using the xPath:
        ///     settings/smtpServer/username
        /// 
        /// If the smtpServer and username nodes are not present, they will be created to make the path valid, and then the username node will be returned.
        /// If username is present but smtpServer is missing, the smtpServer node will be restored and username created under it.
        /// </example>
        private XmlNode createMissingNode(string xPath)
        {
            // The path passed in starts with "settings", so the first part matches the existing
            // root and is never appended.
            string[] xPathParts = xPath.Split('/');
            string partialPath = "";
            XmlNode SelectedNode = null;
            XmlNode nodeToAppendTo = xmlDocument.SelectSingleNode("settings");
            foreach (string xPathPart in xPathParts)
            {
                partialPath += xPathPart;
                SelectedNode = xmlDocument.SelectSingleNode(partialPath);
                if (SelectedNode == null)
                {
                    // Appending through InnerXml reparses the parent's content, so a part that is
                    // not a valid element name throws. Node references held from before may no
                    // longer belong to the document after this.
                    nodeToAppendTo.InnerXml += "<" + xPathPart + "></" + xPathPart + ">";
                }
                // Reselects the node by path instead of keeping a reference, because the InnerXml
                // rewrite may have replaced the parent's children. If a part was appended to the
                // wrong parent, this returns null.
                nodeToAppendTo = xmlDocument.SelectSingleNode(partialPath);
                // Builds the prefix step by step, for example settings, then settings/smtpServer,
                // then settings/smtpServer/username.
                partialPath += "/";
            }
            return nodeToAppendTo;
        }

        /// <summary>
        /// Indicates if a stored setting value is blank or indicates default
        /// </summary>
        private bool isBlankSetting(string value)
        {
            // Whitespace-only text, "none" and "default", in any case, all count as blank. A null
            // value short-circuits nothing here, so ToLowerInvariant would throw on null.
            return (string.IsNullOrWhiteSpace(value) | value.ToLowerInvariant() == "none" | value.ToLowerInvariant() == "default");
        }

        public void Dispose()
        {
            // Only drops the in-memory document; no file handle is held between calls, and unsaved
            // changes do not exist because every save writes at once.
            xmlDocument = null;
        }
    }
}
