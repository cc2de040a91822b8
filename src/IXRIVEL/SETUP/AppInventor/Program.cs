/*
 * Installs or removes a set of App Inventor tool files on Windows. The action comes from a
 * -install, -uninstall or -reinstall argument, or failing that from this executable's own file
 * name. Main runs uninstall before install, so -reinstall first clears the target folder and
 * registry keys and then rebuilds them. Install rewrites a 32-bit registry key holding the target
 * path, runs the bundled setup executable silently, copies the Launcher and Data folders beside
 * this executable into the Program Files (x86) target, and deletes a fixed list of files. Each
 * step logs through LogThis and swallows its own failures, and Main ends by requesting exit code
 * 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace IXRIVEL.SETUP.AppInventor
{
    /// <summary>
    /// No fields are shared between the methods, so each action recomputes its package and target
    /// paths from scratch.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            // Initialize command line action flags
            bool isValidCommandLineArgument = false;
            bool doInstallFlag = false;
            bool doUninstallFlag = false;

            // Identify valid arguments passed on the command line
            try
            {
                LogThis("Checking command line arguments");
                foreach (string argument in args)
                {
                    string thisArg = argument.Trim();

                    LogThis("Found: " + thisArg);
                    // Both flags are reassigned for every argument, so an unrecognised argument
                    // resets them to false; only the argument that triggers the break decides the
                    // action.
                    doInstallFlag = thisArg.Equals("-install", StringComparison.InvariantCultureIgnoreCase);
                    doUninstallFlag = thisArg.Equals("-uninstall", StringComparison.InvariantCultureIgnoreCase);
                    if (thisArg.Equals("-reinstall", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // -reinstall sets both flags, which the action block below runs as
                        // uninstall followed by install.
                        doInstallFlag = doUninstallFlag=true;
                    }

                    // The loop stops at the first recognised argument, e.g. with "-install
                    // -uninstall" only install runs; with no arguments at all the loop body never
                    // executes and the file-name fallback decides.
                    isValidCommandLineArgument = doInstallFlag | doUninstallFlag;
                    if (isValidCommandLineArgument)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                LogThis("ERROR: " + ex.Message);
            }

            // Identify action if no valid command line arguments
            if (!isValidCommandLineArgument)
            {
                LogThis("No valid command line arguments");
                // Lowercasing makes "Install.EXE" match "install.exe", but only these exact names
                // count, so "myinstall.exe" triggers neither action and the program just exits.
                string thisFilename = Path.GetFileName(Assembly.GetExecutingAssembly().Location).ToLowerInvariant();
                if ((thisFilename == "install.exe") | (thisFilename == "installer.exe"))
                {
                    LogThis("I have install in my filename");
                    isValidCommandLineArgument= doInstallFlag = true;
                }
                if ((thisFilename == "uninstall.exe") | (thisFilename == "uninstaller.exe"))
                {
                    LogThis("I have uninstall in my filename");
                    isValidCommandLineArgument = doUninstallFlag = true;
                }
            }

            // Action
            if (isValidCommandLineArgument)
            {
                LogThis("I have a valid action to perform");
                // Is uninstall
                if (doUninstallFlag)
                {
                    // Do uninstall
                    try
                    {
                        // Uninstall runs first so that, when both flags are set, install starts
                        // from an emptied target folder and cleared registry keys.
                        doUninstall();
                    }
                    catch
                    {
                    }
                }

                // Is install
                if (doInstallFlag)
                {
                    // Do install
                    try
                    {
                        // Any exception escaping install is swallowed here, so the exit code does
                        // not reflect failure.
                        doInstall();
                    }
                    catch
                    {
                    }
                }


            }

            // Close
            LogThis("Exiting");
            try
            {
                Environment.ExitCode = 0;
            }
            catch
            {
            }


            try
            {
                // Application.Exit only affects Windows Forms message loops; Environment.Exit
                // below is what ends the process with code 0.
                Application.Exit();
            }
            catch
            {
            }
            try
            {
                Environment.Exit(0);
            }
            catch
            {
            }
            return;
        }

        static void LogThis(string LogEntry)
        {
            try
            {
                // The log is named after the assembly, e.g. an assembly named Setup appends to
                // Setup.log in the temp folder; entries accumulate across runs, and a write
                // failure is ignored so logging cannot stop an action.
                File.AppendAllText(Path.Combine(Path.GetTempPath(), Assembly.GetExecutingAssembly().GetName().Name + ".log"), LogEntry + Environment.NewLine);
            }
            catch
            {
            }
        }

        static void doInstall()
        {
            try
            {
                LogThis("Begin Action: Install");

                //
                // Initialize variables
                //
                string fullPackagePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                LogThis("PKG_PATH: " + fullPackagePath);

                // The target ends in a backslash, as do the Launcher and Data source paths, so
                // doFileCopy's prefix replacement keeps a consistent separator between folder and
                // file names.
                string fullAppInventorPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"AppInventor\");
                LogThis("AI_PATH: " + fullAppInventorPath);

                //
                // Cleanup old registry item(s)
                //

                LogThis("Installing: MIT AI Tools Setup registry keys");
                LogThis("Installing:  - HKLM");
                // With the Registry32 view on 64-bit Windows, HKLM\SOFTWARE resolves to the
                // redirected 32-bit hive. If write access is denied, OpenSubKey throws outside the
                // inner try, and doInstall's outer catch logs it and skips every remaining install
                // step.
                using (RegistryKey softwareKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey("SOFTWARE", true))
                {
                    try
                    {
                        softwareKey.DeleteSubKey("AppInventor Setup", false);
                        // Both deletes share one try, so if the first throws, the Wow6432Node path
                        // is not attempted; passing false means a missing key is not an error.
                        softwareKey.DeleteSubKey(@"Wow6432Node\AppInventor Setup", false);
                    }
                    catch
                    {
                    }
                }

                LogThis("Installing:  - HKCU");
                // The current user's keys are only removed here and are not recreated below; only
                // HKLM receives the new key.
                using (RegistryKey softwareKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32).OpenSubKey("SOFTWARE", true))
                {
                    try
                    {
                        softwareKey.DeleteSubKey("AppInventor Setup", false);
                        softwareKey.DeleteSubKey(@"Wow6432Node\AppInventor Setup", false);
                    }
                    catch
                    {
                    }
                }

                //
                // Create registry item(s)
                //

                // Add registry entries
                LogThis("Installing:  + HKLM");
                using (RegistryKey softwareKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey("SOFTWARE", true))
                {
                    // CreateSubKey opens the key if it exists or creates it. The stored Path value
                    // keeps the trailing backslash, e.g. "...\Program Files (x86)\AppInventor\".
                    using (RegistryKey setupKey = softwareKey.CreateSubKey("AppInventor Setup"))
                    {
                        try
                        {
                            setupKey.SetValue("Path", fullAppInventorPath, RegistryValueKind.String);
                        }
                        catch
                        {
                        }
                    }
                }


                LogThis("Installing: MIT AI Tools EXE");
                try
                {
                    // Launch process and wait for it to complete
                    using (Process proc = new Process())
                    {
                        // The setup executable must sit beside this program; if it is missing,
                        // Start throws, the catch swallows it, and the folder and copy steps still
                        // run.
                        proc.StartInfo.FileName = Path.Combine(fullPackagePath, "MIT_App_Inventor_Tools_2.3.0_win_setup.exe");
                        proc.StartInfo.WorkingDirectory = fullPackagePath;
                        proc.StartInfo.Arguments = "/S";
                        proc.Start();
                        // The wait is 10 * 60 * 1000 = 600000 ms, i.e. ten minutes. If setup is
                        // still running then, installation continues, and disposing the Process
                        // object does not stop the child.
                        proc.WaitForExit(10 * 60 * 1000);
                    }
                }
                catch
                {
                }


                LogThis("Installing: Creating working folder");
                try
                {
                    // CreateDirectory also builds any missing parents, so this works even when the
                    // setup executable did not create the target folder.
                    Directory.CreateDirectory(Path.Combine(fullAppInventorPath, @"Working\"));
                }
                catch
                {
                }

                LogThis("Installing: Copying Launcher files");
                try
                {
                    // Launcher contents land directly in the target root, overwriting same-named
                    // files.
                    doFileCopy(Path.Combine(fullPackagePath, @"Launcher\"), fullAppInventorPath);
                }
                catch
                {
                }

                LogThis("Installing: Copying Data files");
                try
                {
                    // doFileCopy does not create this destination folder itself, so the top-level
                    // Data files copy only if the extras folder already exists (for example, one
                    // created by setup); each failed copy is swallowed per file.
                    doFileCopy(Path.Combine(fullPackagePath, @"Data\"), Path.Combine(fullAppInventorPath, @"commands-for-Appinventor\extras\"));
                }
                catch
                {
                }

                LogThis("Installing: Deleting AI website task .bats");
                {
                    // The list is built inside a try so a path error leaves a partial list;
                    // deletion still proceeds for whatever entries were added.
                    List<string> cleanupFiles = new List<string>();
                    try
                    {
                        cleanupFiles.Add(Path.Combine(fullAppInventorPath, @"commands-for-Appinventor\adbdevices.bat"));
                        cleanupFiles.Add(Path.Combine(fullAppInventorPath, @"commands-for-Appinventor\adbrestart.bat"));
                        cleanupFiles.Add(Path.Combine(fullAppInventorPath, @"commands-for-Appinventor\aiStarter.bat"));
                        cleanupFiles.Add(Path.Combine(fullAppInventorPath, @"commands-for-Appinventor\aiStarter.lnk"));
                        cleanupFiles.Add(Path.Combine(fullAppInventorPath, @"commands-for-Appinventor\getversion.bat"));
                        cleanupFiles.Add(Path.Combine(fullAppInventorPath, @"commands-for-Appinventor\kill-emulator.bat"));
                        cleanupFiles.Add(Path.Combine(fullAppInventorPath, @"commands-for-Appinventor\reset-emulator.bat"));
                        cleanupFiles.Add(Path.Combine(fullAppInventorPath, @"commands-for-Appinventor\run-emulator.bat"));
                        cleanupFiles.Add(Path.Combine(fullAppInventorPath, @"commands-for-Appinventor\unlock-emulator-keyboard.bat"));
                    }
                    catch
                    {
                    }

                    try
                    {
                        // CommonStartup is the all-users Startup folder, so this removes the
                        // shortcut for every user rather than only the current one.
                        cleanupFiles.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), @"aiStarter.lnk"));
                    }
                    catch
                    {
                    }

                    foreach (string thisCleanup in cleanupFiles)
                    {
                        LogThis("Installing:  - Deleting: " + thisCleanup);
                        try
                        {
                            // File.Delete does not throw when the file is absent, so rerunning
                            // install is harmless; locked or protected files throw and are
                            // skipped.
                            File.Delete(thisCleanup);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogThis("ERROR: " + ex.Message);
            }
        }

        /// <summary>
        /// Mirrors sourcedirectory into destinationdirectory by rewriting each path's source
        /// prefix. Top-level files are copied first; then every subdirectory at any depth is
        /// created and its direct files copied, so each file is handled once. Example: with source
        /// C:\pkg\Launcher\ and destination D:\AI\, C:\pkg\Launcher\bin\a.dll goes to
        /// D:\AI\bin\a.dll. A missing source folder makes GetFiles throw to the caller.
        /// </summary>
        static void doFileCopy(string sourcedirectory, string destinationdirectory)
        {
            //
            // Copy all files in source to destination
            //

            // Copy files
            foreach (string file in Directory.GetFiles(sourcedirectory, "*"))
            {
                // Replace is an ordinal, case-sensitive text substitution, so sourcedirectory must
                // appear in each enumerated path exactly as it was passed in.
                var destination = file.Replace(sourcedirectory, destinationdirectory);
                LogThis("Copying File: [" + file + "] to [" + destination + "]");
                try
                {
                    // The overwrite flag replaces existing files; a locked or read-only target
                    // only skips that one file.
                    File.Copy(file, destination, true);
                }
                catch
                {
                }
            }

            // Copy Folders
            foreach (string dir in Directory.EnumerateDirectories(sourcedirectory, "*", SearchOption.AllDirectories))
            {
                // The enumeration order of nested folders does not matter, because CreateDirectory
                // builds any missing parent folders.
                var destination = dir.Replace(sourcedirectory, destinationdirectory);
                LogThis("Creating Folder: [" + destination + "]");
                try
                {
                    Directory.CreateDirectory(destination);
                }
                catch
                {
                }

                // To allow for recursive copy of sub-directories
                foreach (string file in Directory.GetFiles(dir, "*"))
                {
                    var fileDestination = file.Replace(sourcedirectory, destinationdirectory);
                    LogThis("Copying File: [" + file + "] to [" + fileDestination + "]");
                    try
                    {
                        File.Copy(file, fileDestination, true);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Removes the target folder tree and this program's registry keys, with each removal
        /// guarded on its own so a failure in one does not block the next.
        /// </summary>
        static void doUninstall()
        {
            try
            {
                LogThis("Begin Action: Uninstall");

                //
                // Initialize variables
                //
                string fullPackagePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                LogThis("PKG_PATH: " + fullPackagePath);

                string fullAppInventorPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"AppInventor\");
                LogThis("AI_PATH: " + fullAppInventorPath);

                //
                // Cleanup working folder file(s)
                //

                LogThis("Uninstalling: Removing Files and Folders");

                try
                {
                    // Recursive delete of the whole target tree; if a file is locked, Delete
                    // throws partway and leaves whatever remains, and the error is swallowed.
                    Directory.Delete(fullAppInventorPath, true);
                }
                catch { }

                //
                // Cleanup registry item(s)
                //

                // Remove ARP registry entries (to hide program in Programs and Features)
                LogThis("Uninstalling: Removing ARP registry entry");
                // The Uninstall key is opened through the 32-bit view, so on 64-bit Windows this
                // reaches the redirected 32-bit Programs and Features entries.
                using (RegistryKey uninstallKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", true))
                {
                    try
                    {
                        uninstallKey.DeleteSubKey("AppInventor Setup", false);
                    }
                    catch
                    {
                    }
                }

                // Remove registry entries
                LogThis("Uninstalling: Removing MIT AI Tools Setup registry keys");
                LogThis("Uninstalling:  - HKLM");
                // These deletes repeat install's cleanup phase, so during -reinstall install's own
                // deletes find nothing and pass silently.
                using (RegistryKey softwareKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey("SOFTWARE", true))
                {
                    try
                    {
                        softwareKey.DeleteSubKey("AppInventor Setup", false);
                        softwareKey.DeleteSubKey(@"Wow6432Node\AppInventor Setup", false);
                    }
                    catch
                    {
                    }
                }

                LogThis("Uninstalling:  - HKCU");
                using (RegistryKey softwareKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32).OpenSubKey("SOFTWARE", true))
                {
                    try
                    {
                        softwareKey.DeleteSubKey("AppInventor Setup", false);
                        softwareKey.DeleteSubKey(@"Wow6432Node\AppInventor Setup", false);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // Only exceptions from unguarded calls such as the registry opens reach here, and
                // they end the uninstall without running later steps.
                LogThis("ERROR: " + ex.Message);
            }
        }
    }
}
