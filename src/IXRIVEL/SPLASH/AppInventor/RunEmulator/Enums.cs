/*
 * Defines the log levels, connection modes and browser choices, and turns setting text into a
 * connection mode or a browser choice. Both parsers compare text without regard to case and fall
 * back to a default when the text is not recognized.
 */
using System;

namespace IXRIVEL.SPLASH.AppInventor.RunEmulator
{
    public enum LogLevel : byte
    {
        Always = 1,
        Error = 5,
        Warning = 10,
        Information = 20,
        MajorEvents = 50,
        MinorEvents = 100,
        Verbose = 200
    }

#region Connection-Related

    enum Connect_Mode
    {
        Emulator,
        Device
    }
#endregion
#region Application and Appearance-Related

    enum Preferred_Browser
    {
        None,
        UsersDefaultBrowser,
        Chrome,
        Firefox
    }

    static class Enums
    {
        #region Conversions
        #region Connection-Related

        /// <summary>
        /// Unknown text, such as "edge", returns None, the same as "none". A null argument throws,
        /// because Equals is called on it.
        /// </summary>
        internal static Preferred_Browser GetPreferredBrowser(string preferredbrowser)
        {
            if (preferredbrowser.Equals("none", StringComparison.InvariantCultureIgnoreCase)) return Preferred_Browser.None;
            if (preferredbrowser.Equals("default", StringComparison.InvariantCultureIgnoreCase)) return Preferred_Browser.UsersDefaultBrowser;
            if (preferredbrowser.Equals("chrome", StringComparison.InvariantCultureIgnoreCase)) return Preferred_Browser.Chrome;
            if (preferredbrowser.Equals("firefox", StringComparison.InvariantCultureIgnoreCase)) return Preferred_Browser.Firefox;
            return Preferred_Browser.None;
        }

        /// <summary>
        /// Any text other than "device", ignoring case, gives Emulator, so both "Device" and
        /// "DEVICE" select Device.
        /// </summary>
        internal static Connect_Mode GetConnectMode(string connectmode)
        {
            if (connectmode.Equals("emulator", StringComparison.InvariantCultureIgnoreCase)) return Connect_Mode.Emulator;
            if (connectmode.Equals("device", StringComparison.InvariantCultureIgnoreCase)) return Connect_Mode.Device;
            return Connect_Mode.Emulator;
        }

#endregion
        #endregion
    }
    #endregion
}
