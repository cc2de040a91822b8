/*
 * Runs a small control panel that either starts a local Android emulator or prepares a connection
 * to a physical device, and opens a web page in a selected browser. The constructor reads XML
 * settings into the opt_ fields and opens logging, Load picks a browser path from the registry,
 * and the start button prepares folders, the emulator data file and an SD-card image, restarts
 * aistarter and adb, launches the emulator and hides its window. When the emulator exits, or the
 * form closes, the helper processes are killed again. The process Exited callback may run off the
 * UI thread, so it reaches the button and form only through Invoke.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using XMLSettings;

namespace IXRIVEL.SPLASH.AppInventor.RunEmulator
{
	public partial class fmMain : Form
	{
		/// <summary>
		/// The class name argument is passed as IntPtr, so IntPtr.Zero matches a window of any
		/// class and the search goes by title alone.
		/// </summary>
		[DllImport("user32.dll", SetLastError = true)]
		private static extern IntPtr FindWindow(IntPtr ZeroOnly, string lpWindowName);
		
		[DllImport("user32.dll")]
		private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);
		
		/// <summary>
		/// Returns the length of the short path on success and 0 on failure; the string wrapper
		/// below turns 0 into an exception.
		/// </summary>
		[DllImport("kernel32.dll", CharSet=CharSet.Auto, SetLastError=true)] 
		public static extern int GetShortPathName( 
		[MarshalAs(UnmanagedType.LPTStr)] string longPath, 
		[MarshalAs(UnmanagedType.LPTStr)] StringBuilder ShortPath, 
		[MarshalAs(UnmanagedType.U4)] int bufferSize); 
		
		/// <summary>
		/// Passed to ShowWindowAsync to hide the emulator window.
		/// </summary>
		const int SW_HIDE = 0;
		
		// LOGGING
		EventLog LogWriter_EventLog = new EventLog {
			Log="Application",
			Source= System.Reflection.Assembly.GetExecutingAssembly().GetName().Name
		};
		
		/// <summary>
		/// Read from settings in the constructor; nothing is written unless it is above 1, and
		/// entries are filtered against it in WriteLogEntry.
		/// </summary>
		int opt_LoggingLevel = 0;
		bool isDebugging = false;
		bool isLogging = false;
		/// <summary>
		/// Stays null if logging is off or the file cannot be created; writes to it are then
		/// swallowed in WriteLogEntry.
		/// </summary>
		StreamWriter LogWriter_LogFile;
		
		// DECLARE STRINGS
		string BrowserPath_UsersDefault = null;
		string BrowserPath_Chrome = null;
		string BrowserPath_FireFox = null;
		/// <summary>
		/// Stays null unless CheckForValidBrowsers finds a non-blank command for the chosen
		/// browser.
		/// </summary>
		string BrowserPath = null;
		bool HasValidBrowser = false;
		
		/// <summary>
		/// Used both as the default template file name and as the name of the working copy placed
		/// in the working folder.
		/// </summary>
		const string AppInventorEmulatorDataFile_FileName = "Appinventor-emulator-data";
		
		/// <summary>
		/// Ends with a backslash, so the later plain concatenations such as AppInventorPath +
		/// "aistarter.exe" form valid paths.
		/// </summary>
		string AppInventorPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86), "AppInventor\\");
		/// <summary>
		/// The fields below are filled in by btnStartEmu_Click; until the button has been clicked
		/// they are null.
		/// </summary>
		string AppInventorEmulatorPath;
		string AppInventorUserDataPath;
		string AppInventorWorkingDir;
		string AppInventorEmulatorDataFile_Template;
		string AppInventorEmulatorDataFile_Working;
		string AppInventorUserSDCardFile;

		// Options with defaults
		string opt_httpproxy = "none";
		bool opt_usehttpproxy = false;
		bool opt_ignorebrowservalidation = false;
		string opt_websiteURL = "http://appinventor.mit.edu/explore/";
		Connect_Mode opt_connectmode = Connect_Mode.Emulator;
		Preferred_Browser opt_PreferredBrowser = Preferred_Browser.None;
		/// <summary>
		/// Default location of the emulator data template that is copied into the working folder on
		/// each start.
		/// </summary>
		string opt_emudatafilepath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86), "AppInventor\\commands-for-appinventor\\extras\\" + AppInventorEmulatorDataFile_FileName);
		string opt_workingdatapath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86), "AppInventor\\Working\\");
		/// <summary>
		/// Kept in unexpanded form; ParsePath expands the variables and any {working} token once
		/// settings are read.
		/// </summary>
		string opt_userdatapath = "%HOMEDRIVE%%HOMEPATH%\\AppInventor\\Data\\";
		bool opt_usetemplateforuserdata = false;
		string opt_userdatatemplatepath = "none";
		bool opt_resetuserdataonstart = false;
		string opt_timezone = "Europe/London";

		/// <summary>
		/// Holds the running emulator; its Exited event re-enables the start button and tears down
		/// the connection.
		/// </summary>
		Process _Emu = null;
		
		public fmMain()
		{
			// Runs first so the controls exist before Load and the settings-driven button text
			// change.
			InitializeComponent();
			
			// Settings is disposed at the end of the block, so every option must be read inside
			// it.
			using (Settings settings = new Settings())
			{
				// Get settings
				opt_LoggingLevel = settings.GetSetting("logging/loglevel", opt_LoggingLevel);
				// Logging starts only above level 1; at 0 or 1 the log file is not opened and
				// WriteLogEntry writes nothing.
				isLogging = opt_LoggingLevel > 1;
				if (isLogging)
				{
					// A failure here leaves LogWriter_LogFile null; the event log can still
					// receive entries since isLogging stays true.
					try
					{
						// Create logfile
						LogWriter_LogFile = File.CreateText(Path.Combine(System.IO.Path.GetTempPath(), System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + ".log"));
						// AutoFlush makes each entry reach the file at once, so the log is
						// complete even if the process is ended abruptly.
						LogWriter_LogFile.AutoFlush = true;
						WriteLogEntry(string.Format("Logging started: {0} {1}", DateTime.UtcNow.ToLongDateString(), DateTime.UtcNow.ToLongTimeString()), LogLevel.Always);
						WriteLogEntry("", LogLevel.Information);
					} catch {
						// Do not log
					}
				}
				
				// Runtime confirguration
				opt_connectmode = Enums.GetConnectMode(settings.GetSetting("connectmode", "emulator", true, true));
				opt_websiteURL = settings.GetSetting("weblink/websiteURL", opt_websiteURL, true, true);
				opt_PreferredBrowser = Enums.GetPreferredBrowser(settings.GetSetting("weblink/preferredbrowser", "none", true, true));
				opt_ignorebrowservalidation = settings.GetSetting("weblink/ignorebrowservalidation", opt_ignorebrowservalidation, true, true);
				
				// Path configuration
				opt_emudatafilepath = System.Environment.ExpandEnvironmentVariables(settings.GetSetting("emulator/emudatapath", opt_emudatafilepath));
				// Must be read before the user data path, because ParsePath substitutes the
				// working path for {working}.
				opt_workingdatapath = System.Environment.ExpandEnvironmentVariables(settings.GetSetting("emulator/workingdatapath", opt_workingdatapath));
				// Example: "{working}Data\\" becomes the working path followed by "data\\", since
				// ParsePath lowercases first.
				opt_userdatapath = ParsePath(settings.GetSetting("emulator/userdatapath", opt_userdatapath));
				
				// Emulator configuration
				opt_resetuserdataonstart = settings.GetSetting("emulator/alwaysresetuserdata", opt_resetuserdataonstart);
				opt_usetemplateforuserdata = settings.GetSetting("emulator/usetemplateforuserdata", opt_usetemplateforuserdata);
				opt_userdatatemplatepath = System.Environment.ExpandEnvironmentVariables(settings.GetSetting("emulator/userdatatemplatepath", opt_userdatatemplatepath));
				opt_usehttpproxy = settings.GetSetting("emulator/usehttpproxy", opt_usehttpproxy);
				opt_httpproxy = settings.GetSetting("emulator/httpproxy", opt_httpproxy);
				// A trimmed value of two characters or fewer, or "none" in any case, turns the
				// proxy off. Example: "  x " trims to "x", length 1, so the proxy is disabled and
				// cleared.
				if ((opt_httpproxy.Trim().Length <= 2) | (opt_httpproxy.Trim().ToLowerInvariant() == "none"))
				{
					opt_usehttpproxy = false;
					opt_httpproxy = string.Empty;
				}
				opt_timezone = settings.GetSetting("emulator/timezone", opt_timezone, true, true);
				
				
			}
			
			// Log settings
			WriteLogEntry("[Settings]", LogLevel.Information);
			WriteLogEntry("LoggingLevel = " + opt_LoggingLevel, LogLevel.Information);
			WriteLogEntry("WebsiteURL = " + opt_websiteURL, LogLevel.Information);
			WriteLogEntry("PreferredBrowser = " + opt_PreferredBrowser, LogLevel.Information);
			WriteLogEntry("BrowserPath = " + BrowserPath, LogLevel.Information);
			WriteLogEntry("IgnoreBrowserValidation = " + opt_ignorebrowservalidation, LogLevel.Information);
			WriteLogEntry("ConnectMode = " + opt_connectmode, LogLevel.Information);
			WriteLogEntry("UseHttpProxy = " + opt_usehttpproxy, LogLevel.Information);
			WriteLogEntry("HttpProxy = " + opt_httpproxy, LogLevel.Information);
			WriteLogEntry("UserDataPath = " + opt_userdatapath, LogLevel.Information);
			WriteLogEntry("WorkingDir = " + opt_workingdatapath, LogLevel.Information);
			WriteLogEntry("TimeZone = " + opt_timezone, LogLevel.Information);
			WriteLogEntry("", LogLevel.Information);
		}
		
		/// <summary>
		/// Lowercases the whole path before expanding, so "{WORKING}" and "{working}" both match;
		/// the expanded result stays in whatever case the environment variables hold.
		/// </summary>
		private string ParsePath(string path)
		{
			string _path = path.ToLowerInvariant();
			_path = System.Environment.ExpandEnvironmentVariables(_path);
			_path = _path.Replace("{working}", opt_workingdatapath);
			return _path;
		}
		
		/// <summary>
		/// Runs on the UI thread, and every helper process it waits on blocks the form until that
		/// process ends.
		/// </summary>
		void btnStartEmu_Click(object sender, EventArgs e)
		{
			// The button stays disabled until the emulator exits or fails to start. In Device mode
			// it is re-enabled as soon as the connection restarts.
			btnStartEmu.Enabled = false;
			// Any mode other than Device takes the emulator path.
			if (opt_connectmode != Connect_Mode.Device)
			{
				WriteLogEntry("[Start Emulator]", LogLevel.Verbose);
				try
				{
					WriteLogEntry("  Parameters", LogLevel.Verbose);
					// Relative paths in the emulator arguments are resolved against this folder,
					// which is set as the working directory below.
					AppInventorEmulatorPath = Path.Combine(AppInventorPath, "commands-for-Appinventor\\");
					AppInventorUserDataPath = opt_userdatapath;
					AppInventorWorkingDir = opt_workingdatapath;
					AppInventorEmulatorDataFile_Template = opt_emudatafilepath;
					// Plain concatenation, so the working path must end with a backslash; the
					// default does.
					AppInventorEmulatorDataFile_Working = AppInventorWorkingDir + AppInventorEmulatorDataFile_FileName;
					AppInventorUserSDCardFile = Path.Combine(AppInventorUserDataPath + "sdcard.img");
					WriteLogEntry("  Users SD-card data folder", LogLevel.Verbose);
					// Failures while preparing folders and files are logged and the launch still
					// goes ahead.
					try
					{
						if (!Directory.Exists(AppInventorUserDataPath))
						{
							try
							{
								Directory.CreateDirectory(AppInventorUserDataPath);
							}
							catch (Exception ex)
							{
								WriteLogEntry(string.Format("Error: {0} occurred when creating directory: {1}", ex.Message, AppInventorUserDataPath), LogLevel.Error);
							}
						}
					}
					catch (Exception ex)
					{
						WriteLogEntry(string.Format("Error: {0} occurred when checking directory: {1}", ex.Message, AppInventorUserDataPath), LogLevel.Error);
					}
					WriteLogEntry("  Emulator working folder", LogLevel.Verbose);
					try
					{
						if (!Directory.Exists(AppInventorWorkingDir))
						{
							try
							{
								Directory.CreateDirectory(AppInventorWorkingDir);
							}
							catch (Exception ex)
							{
								WriteLogEntry(string.Format("Error: {0} occurred when creating directory: {1}", ex.Message, AppInventorWorkingDir), LogLevel.Error);
							}
						}
					}
					catch (Exception ex)
					{
						WriteLogEntry(string.Format("Error: {0} occurred when checking directory: {1}", ex.Message, AppInventorWorkingDir), LogLevel.Error);
					}
					WriteLogEntry("  Reset emulator data", LogLevel.Verbose);
					try
					{
						// The working copy overwrites any earlier one, so each start begins from
						// the template; without a template the old copy is kept.
						if (File.Exists(AppInventorEmulatorDataFile_Template))
						{
							try
							{
								File.Copy(AppInventorEmulatorDataFile_Template, AppInventorEmulatorDataFile_Working, true);
							}
							catch (Exception ex)
							{
								WriteLogEntry(string.Format("Error: {0} occurred when copying file: {1} to {2}", ex.Message, AppInventorEmulatorDataFile_Template, AppInventorEmulatorDataFile_Working), LogLevel.Error);
							}
						}
					}
					catch (Exception ex)
					{
						WriteLogEntry(string.Format("Error: {0} occurred when checking file: {1}", ex.Message, AppInventorEmulatorDataFile_Template), LogLevel.Error);
					}
					WriteLogEntry("  Users SD-card data file", LogLevel.Verbose);
					// With either option set, the existing image is deleted first. The template is
					// then copied in, or a fresh image made; if the template file is absent, no
					// image is left in place.
					if (opt_resetuserdataonstart | opt_usetemplateforuserdata)
					{
						// Check if SD-Card image exists
						try
						{
							if (File.Exists(AppInventorUserSDCardFile))
							{
								// Delete if yes
								try
								{
									File.Delete(AppInventorUserSDCardFile);
								}
								catch (Exception ex)
								{
									WriteLogEntry(string.Format("Error: {0} occurred when deleting SD card file: {1}", ex.Message, AppInventorUserSDCardFile), LogLevel.Error);
								}
							}
							
							if (opt_usetemplateforuserdata)
							{
								// Check if template file exists
								try
								{
									if (File.Exists(opt_userdatatemplatepath))
									{
										// Copy over SD-Card file
										try
										{
											File.Copy(opt_userdatatemplatepath, AppInventorUserSDCardFile, true);
										}
										catch (Exception ex)
										{
											WriteLogEntry(string.Format("Error: {0} occurred when copying file: {1} to {2}", ex.Message, opt_userdatatemplatepath, AppInventorUserSDCardFile), LogLevel.Error);
										}
									}
								}
								catch (Exception ex)
								{
									WriteLogEntry(string.Format("Error: {0} occurred when checking file: {1}", ex.Message, opt_userdatatemplatepath), LogLevel.Error);
								}

							}
							else
							{
								// Create a new SD-Card
								try
								{
									MakeSDCard(AppInventorUserSDCardFile);
								}
								catch (Exception ex)
								{
									WriteLogEntry(string.Format("Error: {0} occurred when creating SD card file: {1}", ex.Message, AppInventorUserSDCardFile), LogLevel.Error);
								}
							}
						}
						catch (Exception ex)
						{
							WriteLogEntry(string.Format("Error: {0} occurred when checking file: {1}", ex.Message, AppInventorUserSDCardFile), LogLevel.Error);
						}
					}
					else
					{
						// Without reset or template, an existing image is kept and one is made
						// only when missing.
						try
						{
							if (!File.Exists(AppInventorUserSDCardFile))
							{
								try
								{
									MakeSDCard(AppInventorUserSDCardFile);
								}
								catch (Exception ex)
								{
									WriteLogEntry(string.Format("Error: {0} occurred when creating SD card file: {1}", ex.Message, AppInventorUserSDCardFile), LogLevel.Error);
								}
							}
						}
						catch (Exception ex)
						{
							WriteLogEntry(string.Format("Error: {0} occurred when checking file: {1}", ex.Message, AppInventorUserSDCardFile), LogLevel.Error);
						}
					}
					
					WriteLogEntry("[Emulator Pre-launch]", LogLevel.Verbose);
					try
					{
						// Kill app inventor connection
						do_ResetAndConnect();
						// Launch emulator
						WriteLogEntry("  Launch emulator", LogLevel.Verbose);
						_Emu = new Process();
						// Exited is raised only when EnableRaisingEvents is true.
						_Emu.EnableRaisingEvents = true;
						_Emu.Exited += new EventHandler(_Emu_Exited);
						
						_Emu.StartInfo.FileName = AppInventorEmulatorPath + "emulator.exe";
						_Emu.StartInfo.Arguments = "-kernel from-Android-SDK\\platforms\\android-8\\images\\kernel-qemu";
						_Emu.StartInfo.Arguments += " -ramdisk from-Android-SDK\\platforms\\android-8\\images\\ramdisk.img";
						_Emu.StartInfo.Arguments += " -system from-Android-SDK\\platforms\\android-8\\images\\system.img";
						// The SD-card and data paths are quoted because user paths can contain
						// spaces.
						_Emu.StartInfo.Arguments += " -sdcard \"" + AppInventorUserSDCardFile + '"';
						_Emu.StartInfo.Arguments += " -skindir from-Android-SDK\\platforms\\android-8\\skins";
						_Emu.StartInfo.Arguments += " -skin HVGA-AppInventor";
						_Emu.StartInfo.Arguments += " -sysdir " + System.Environment.ExpandEnvironmentVariables("%TEMP%");
						_Emu.StartInfo.Arguments += " -data \"" + AppInventorEmulatorDataFile_Working + '"';
						_Emu.StartInfo.Arguments += " -scale 0.7";
						_Emu.StartInfo.Arguments += " -no-boot-anim";
						if (opt_usehttpproxy)
							_Emu.StartInfo.Arguments += " -http-proxy " + opt_httpproxy;
						_Emu.StartInfo.Arguments += " -timezone " + opt_timezone;
						
						_Emu.StartInfo.WorkingDirectory = AppInventorEmulatorPath;
						_Emu.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
						// Minimized first so the window can be hidden once found.
						_Emu.Start();
						// Wait some time to ensure the window handle is ready
						_Emu.WaitForExit(3000);
						// Hide emulator window
						try
						{
							// The emulator window is looked up by a title equal to its full
							// executable path; if none is found, the returned handle is zero and
							// the hide call has no effect.
							IntPtr hWnd = FindWindow(IntPtr.Zero, AppInventorEmulatorPath + "emulator.exe");
							ShowWindowAsync(hWnd, SW_HIDE);
						}
						catch
						{
							// Do not log. Just ignore
						}
					}
					catch (Exception ex)
					{
						// The start button comes back here, since no Exited event will re-enable
						// it when the launch fails.
						UpdatebtnStartEmu(true);
						WriteLogEntry(string.Format("Error: {0} occurred when launching emulator: {1} {2}", ex.Message, _Emu.StartInfo.FileName, _Emu.StartInfo.Arguments), LogLevel.Error);
					}
				}
				catch (Exception ex)
				{
					WriteLogEntry(string.Format("Error: {0} occurred while parsing directories.", ex.Message), LogLevel.Error);
				}
			}
			else
			{
				WriteLogEntry("  Parameters", LogLevel.Verbose);
				// Device mode still needs this folder, because do_ResetAndConnect runs adb.exe
				// from it.
				AppInventorEmulatorPath = Path.Combine(AppInventorPath, "commands-for-Appinventor\\");
				do_ResetAndConnect();
				UpdatebtnStartEmu(true);
			}
		}
		
		/// <summary>
		/// Blocks until each TASKKILL and adb command ends, but not for aistarter, which keeps
		/// running.
		/// </summary>
		void do_ResetAndConnect()
		{
			// Kill app inventor connection
			WriteLogEntry("  Terminate aistarter", LogLevel.Verbose);
			// /F forces, /T includes child processes and /IM matches by image name; the same
			// Process object is started again below with its arguments changed.
			Process TASKKILL = new Process();
			TASKKILL.StartInfo.FileName = "TASKKILL";
			TASKKILL.StartInfo.Arguments = "/F /T /IM aistarter.exe";
			TASKKILL.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
			TASKKILL.Start();
			TASKKILL.WaitForExit();
			WriteLogEntry("  Terminate adb", LogLevel.Verbose);
			TASKKILL.StartInfo.FileName = "TASKKILL";
			TASKKILL.StartInfo.Arguments = "/F /T /IM adb.exe";
			TASKKILL.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
			TASKKILL.Start();
			TASKKILL.WaitForExit();
			
			// Launch app inventor connection
			WriteLogEntry("  Launch aistarter", LogLevel.Verbose);
			Process AISTARTER = new Process();
			AISTARTER.StartInfo.FileName = AppInventorPath + "aistarter.exe";
			// UseShellExecute must be false for the EnvironmentVariables change below to reach the
			// child process.
			AISTARTER.StartInfo.UseShellExecute = false;
			// Only the environment of the started aistarter is changed; this process keeps its own
			// comspec.
			AISTARTER.StartInfo.EnvironmentVariables["comspec"] = AppInventorPath + "Ears.exe";
			AISTARTER.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
			AISTARTER.StartInfo.CreateNoWindow = true;
			AISTARTER.Start();
			
			// Kill and restart emulator connection
			WriteLogEntry("  Adb reset", LogLevel.Verbose);
			Process ADB = new Process();
			// Restarting the adb server after the kills above gives aistarter a fresh adb.
			ADB.StartInfo.FileName = AppInventorEmulatorPath + "adb.exe";
			ADB.StartInfo.Arguments = "kill-server";
			ADB.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
			ADB.Start();
			ADB.WaitForExit();
			WriteLogEntry("  Adb start server", LogLevel.Verbose);
			ADB.StartInfo.Arguments = "start-server";
			ADB.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
			ADB.Start();
			ADB.WaitForExit();
		}
		
		delegate void UpdatebtnStartEmuCallback(bool Enabled);
		/// <summary>
		/// Marshals the change onto the UI thread with a synchronous Invoke when called from
		/// another thread, such as the Exited callback.
		/// </summary>
		void UpdatebtnStartEmu(bool Enabled)
		{
			if (btnStartEmu.InvokeRequired)
			{
				UpdatebtnStartEmuCallback d = new UpdatebtnStartEmuCallback(UpdatebtnStartEmu);
				this.Invoke(d, new object[] {Enabled});
			}
			else
			{
				if (btnStartEmu.Enabled != Enabled)
					btnStartEmu.Enabled = Enabled;
			}
		}
		
		delegate void EmuExitCallback();
		/// <summary>
		/// Brings the form back to the front and focuses the start button after the emulator
		/// closes, using Invoke off the UI thread.
		/// </summary>
		void EmuExit()
		{
			if (btnStartEmu.InvokeRequired)
			{
				EmuExitCallback d = new EmuExitCallback(EmuExit);
				this.Invoke(d);
			}
			else
			{
				this.SetTopLevel(true);
				this.Activate();
				btnStartEmu.Focus();
			}
		}
		
		/// <summary>
		/// Order: re-enable the button, kill the helpers, then return focus to the form.
		/// </summary>
		void _Emu_Exited(object sender, EventArgs e)
		{
			UpdatebtnStartEmu(true);
			KillConnection();
			EmuExit();
		}
		
		/// <summary>
		/// Starts the three commands without waiting on them, except the final adb kill, which is
		/// waited on for up to three seconds. Any failure is swallowed.
		/// </summary>
		void KillConnection()
		{
			try
			{
				Process TASKKILL = new Process();
				TASKKILL.StartInfo.FileName = "TASKKILL";
				TASKKILL.StartInfo.Arguments = "/F /T /IM aistarter.exe";
				TASKKILL.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				TASKKILL.Start();
				Process ADB = new Process();
				// Before the start button is ever clicked, AppInventorEmulatorPath is null and
				// this concatenation yields a bare "adb.exe".
				ADB.StartInfo.FileName = AppInventorEmulatorPath + "adb.exe";
				ADB.StartInfo.Arguments = "kill-server";
				ADB.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				ADB.Start();
				TASKKILL.StartInfo.FileName = "TASKKILL";
				TASKKILL.StartInfo.Arguments = "/F /T /IM adb.exe";
				TASKKILL.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				TASKKILL.Start();
				TASKKILL.WaitForExit(3000);
			}
			catch
			{
				// Do not log. Just ignore
			}
		}
		
		/// <summary>
		/// Makes a 64 MB image by running mksdcard.exe; every failure is logged and swallowed, so
		/// callers see no exception.
		/// </summary>
		void MakeSDCard(string SDCARDFILE)
		{
			try
			{
				// GetShortPathName needs an existing file, so an empty one is created first and
				// deleted before mksdcard runs.
				File.CreateText(SDCARDFILE).Close();
				try
				{
					Process MAKESDCARD = new Process();
					MAKESDCARD.StartInfo.FileName = AppInventorEmulatorPath + "mksdcard.exe";
					// The short path carries no spaces, so it can go unquoted in the argument
					// list; if it cannot be resolved, the FileNotFoundException lands in the outer
					// catch.
					MAKESDCARD.StartInfo.Arguments = "64M " + GetShortPathName(SDCARDFILE);
					MAKESDCARD.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
					try
					{
						File.Delete(SDCARDFILE);
						try
						{
							MAKESDCARD.Start();
							MAKESDCARD.WaitForExit();
						}
						catch (Exception ex)
						{
							WriteLogEntry(string.Format("Error: {0} occurred while launching mksdcard.exe: {1} {2}", ex.Message, MAKESDCARD.StartInfo.FileName, MAKESDCARD.StartInfo.Arguments), LogLevel.Error);
						}
					}
					catch (Exception ex)
					{
						WriteLogEntry(string.Format("Error: {0} occurred while deleting SD card file: {1}", ex.Message, SDCARDFILE), LogLevel.Error);
					}
				}
				catch (Exception ex)
				{
					WriteLogEntry(string.Format("Error: {0} occurred while checking SD card file: {1}", ex.Message, SDCARDFILE), LogLevel.Error);
				}
			}
			catch (Exception ex)
			{
				WriteLogEntry(string.Format("Error: {0} occurred while creating SD card file: {1}", ex.Message, SDCARDFILE), LogLevel.Error);
			}
		}
		
		/// <summary>
		/// Any non-zero return from the API counts as success.
		/// </summary>
		string GetShortPathName(string LongPathName)
		{
			StringBuilder shortNameBuffer = new StringBuilder(255); 
			if (0 != GetShortPathName(LongPathName, shortNameBuffer, shortNameBuffer.Capacity))
				return shortNameBuffer.ToString();
			throw new FileNotFoundException();
		}
		
		/// <summary>
		/// Starts BrowserPath with the website URL as its argument; failures, including a null
		/// BrowserPath when no browser was resolved, are ignored.
		/// </summary>
		void btnOpenWebsite_Click(object sender, EventArgs e)
		{
			try
			{
				Process BROWSER = new Process();
				BROWSER.StartInfo.FileName = BrowserPath;
				BROWSER.StartInfo.Arguments = opt_websiteURL;
				BROWSER.StartInfo.UseShellExecute = true;
				BROWSER.Start();
			}
			catch
			{
				// Do not log. Just ignore
			}
		}
		
		/// <summary>
		/// An entry is written only when logging is on and the level's underlying value, cast to
		/// byte, is at or below opt_LoggingLevel. Each output, console, event log and file, is
		/// tried separately so that one failing does not stop the others.
		/// </summary>
		void WriteLogEntry(string LogEntry, LogLevel EntryLogLevel)
		{
			if (isLogging)
			{
				if ((byte)EntryLogLevel <= opt_LoggingLevel)
				{
					try
					{
						// Output to console for debugging purposes (ignore exception if application does not have a console)
						if (isDebugging)
							Console.WriteLine(LogEntry);
					}
					catch
					{
						// Do not log. Just ignore
					}
					try
					{
						// Write to eventlog
						LogWriter_EventLog.WriteEntry(LogEntry);
					}
					catch
					{
						// Do not log. Just ignore
					}
					try
					{
						// Write to logfile
						LogWriter_LogFile.WriteLine(LogEntry);
					}
					catch
					{
						// Do not log. Just ignore
					}
				}
			}
		}
		
		/// <summary>
		/// Marks readiness at the Always level, which still needs logging above level 1 to be
		/// written.
		/// </summary>
		void fmMain_Shown(object sender, EventArgs e)
		{
			WriteLogEntry("", LogLevel.Always);
			WriteLogEntry("[Ready]", LogLevel.Always);
			btnOpenWebsite.Focus();
		}
		
		/// <summary>
		/// Reads the 32-bit registry view under HKLM for Chrome, Firefox and the default browser,
		/// then picks BrowserPath from the preferred browser.
		/// </summary>
		void CheckForValidBrowsers()
		{
			WriteLogEntry("Browser check started...", LogLevel.Information);
			bool HasChrome = false;
			bool HasFirefox = false;
			
			// Chrome registry path
			try
			{
				// If the key is missing, OpenSubKey returns null, the dereference on the next line
				// throws, and the catch leaves HasChrome false.
				RegistryKey chromeBaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Clients\StartMenuInternet\Google Chrome"); 
				BrowserPath_Chrome = (string)(chromeBaseKey.OpenSubKey(@"shell\open\command").GetValue(null));
				HasChrome = chromeBaseKey != null;
			}
			catch
			{
				HasChrome = false;
			}
			// Firefox registry path
			try
			{
				RegistryKey firefoxBaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Clients\StartMenuInternet\FIREFOX.EXE"); 
				BrowserPath_FireFox = (string)(firefoxBaseKey.OpenSubKey(@"shell\open\command").GetValue(null));
				HasFirefox = firefoxBaseKey != null;
			}
			catch
			{
				HasFirefox = false;
			}

			// Get default browser
			try
			{
				// The default value of StartInfoInternet names the subkey of the default browser,
				// whose open command is read.
				RegistryKey defaultBaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Clients\StartMenuInternet");
				string defaultBrowserName = (string)(defaultBaseKey.GetValue(null));
				BrowserPath_UsersDefault = (string)(defaultBaseKey.OpenSubKey(defaultBrowserName).OpenSubKey(@"shell\open\command").GetValue(null));
			}
			catch
			{
				// When the default browser cannot be read, the preference is reset, which then
				// falls back to Chrome below, or to Firefox where Chrome is absent.
				opt_PreferredBrowser = Preferred_Browser.None;
			}

			// Select default or preferred browser
			if (opt_PreferredBrowser == Preferred_Browser.None)
				opt_PreferredBrowser = (HasChrome | !HasFirefox) ? Preferred_Browser.Chrome : Preferred_Browser.Firefox;
			if (opt_PreferredBrowser == Preferred_Browser.Chrome)
			{
				if (HasChrome)
				{
					if (!string.IsNullOrWhiteSpace(BrowserPath_Chrome))
						BrowserPath = BrowserPath_Chrome;
				}
				else
				{
					WriteLogEntry("Google Chrome is not installed.", LogLevel.Warning);
				}
			}
			if (opt_PreferredBrowser == Preferred_Browser.Firefox)
			{
				if (HasFirefox)
				{
					if (!string.IsNullOrWhiteSpace(BrowserPath_FireFox))
						BrowserPath = BrowserPath_FireFox;
				}
				else
				{
					WriteLogEntry("Firefox is not installed.", LogLevel.Warning);
				}
			}
			if(opt_PreferredBrowser == Preferred_Browser.UsersDefaultBrowser)
			{
				if (!string.IsNullOrWhiteSpace(BrowserPath_UsersDefault))
					BrowserPath = BrowserPath_UsersDefault;
			}

			// Validity depends only on Chrome or Firefox being found, not on the default browser.
			HasValidBrowser = HasChrome | HasFirefox;
			
			// Closing here also runs fmMain_FormClosing, which kills the helper processes.
			if (HasValidBrowser == false && opt_ignorebrowservalidation == false)
			{
				this.Hide();
				MessageBox.Show("App Inventor requires a supported browser (Google Chrome or Firefox). But none appear to be installed.", "No supported browser is installed", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				WriteLogEntry("No supported browser is installed", LogLevel.Error);
				this.Close();
			}
			WriteLogEntry("PreferredBrowser = " + opt_PreferredBrowser, LogLevel.Information);
			WriteLogEntry("BrowserPath = " + BrowserPath, LogLevel.Information);
		}
		
		/// <summary>
		/// The button text is set before the browser check, which may close the form.
		/// </summary>
		void fmMain_Load(object sender, EventArgs e)
		{
			if (opt_connectmode == Connect_Mode.Device)
			{
				btnStartEmu.Text = "Connect to Android Device";
			}
			CheckForValidBrowsers();
		}
		
		/// <summary>
		/// Hides the form first, since KillConnection can wait up to three seconds before the close
		/// completes.
		/// </summary>
		void fmMain_FormClosing(object sender, FormClosingEventArgs e)
		{
			this.Hide();
			KillConnection();
		}
	}
}
