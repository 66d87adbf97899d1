/*
 * Starts the point-of-sale program: it hands off to a pending update when one is waiting, applies
 * logging settings from settings.xml, then starts GTK and runs all remaining setup on a background
 * loader thread while the GTK main loop runs. The loader sends UI work to the GTK thread through
 * Application.Invoke. It registers database connections, builds a machine identifier from a
 * network adapter's hardware address and checks the schema version. It publishes settings and
 * hardware objects in ObjectManager.Global for the rest of the program, then starts the UI manager
 * and plugins. When the main loop ends, the pole display is cleared.
 */
using Gtk;
using System;
using System.Collections;
using System.Reflection;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.IO.Ports;

using Opmind.Utilities;
using Opmind.Databases;
using Opmind.Databases.MySql;
using Opmind.Utilities.MonoPlatform;
using Opmind.Hardware;
using Opmind.Hardware.PoleDisplay;

using AldaFen.Utilities;
using AldaFen.UI;

namespace AldaFen
{
	public class MainClass
	{
		public static AldaFen.Utilities.Configuration ConfigOld;
		/// <summary>
		/// Runs MainLoadingThreadProc so that startup work does not block the GTK main loop started
		/// right after it.
		/// </summary>
		private static Thread LoadingThread;

		/// <summary>
		/// Set to true by the "-window" command-line switch and passed to the GTK initializer.
		/// </summary>
		static bool Decorated = false;
		static bool Restart = false;

		public static void Main (string[] args) {
			try {
				// Makes relative paths such as "logs", "updates" and "settings.xml" resolve
				// against the executable's folder rather than the launch folder. A failure here is
				// only logged, and startup continues.
				Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
				if (!Directory.Exists("logs")) {
					Directory.CreateDirectory("logs");
				}
			} catch (Exception e) {
				Log.Error(e.Message);
			}

			Marconi.Utilities.Log.ConsoleLogLevel = Marconi.Utilities.LogConsoleLevel.System;

			// When a downloaded update and its launcher are both present, the launcher is started
			// and Main returns before GTK is ever initialized.
			if (File.Exists("updates/.downloaded") && File.Exists("updates/KickStart.exe")) {
				Log.Info("Starting update process");
				Process.Start(MonoExecutables.MonoInstallLocation + MonoExecutables.KickStartMonoExecutable,
					"updates/KickStart.exe -ET=AldaFen-FMCG.exe -EC=AldaFen-FMCG.exe -EN=AldaFen-FMCG");
				return;
			}

			Log.Level = ELogLevel.VeryVerbose;
			// The ".installed" marker means an update has already been applied, so the whole
			// updates folder is removed recursively.
			if (File.Exists("updates/.installed")) {
				Log.Verbose("Cleaning out old updates");
				Directory.Delete("updates", true);
			}

			if (File.Exists("settings.xml")) {
				Config.File.Load("settings.xml");
			}

			// Matching ignores case. An unrecognised value matches no case, so the VeryVerbose
			// level set above stays in effect.
			switch (Config.File.GetOrDefault("Log", "Level", "Debug").ToUpper()) {
				case "NONE": Log.Level = ELogLevel.None; break;
				case "INFO": Log.Level = ELogLevel.Info; break;
				case "DEBUG": Log.Level = ELogLevel.Debug; break;
				case "VERBOSE": Log.Level = ELogLevel.Verbose; break;
				case "VERYVERBOSE": Log.Level = ELogLevel.VeryVerbose; break;
			}
			switch (Config.File.GetOrDefault("Log", "Sql", "None").ToUpper()) {
				case "NONE": Log.SqlLevel = ESqlLogLevel.None; break;
				case "ALL": Log.SqlLevel = ESqlLogLevel.All; break;
				case "IMPORTANT": Log.SqlLevel = ESqlLogLevel.Important; break;
			}
			Log.Filename = Config.File.GetOrDefault("Log", "File", "None");

			Log.Info("AldaFen FMCG - Startup");

			// Only "-window" is recognised, in any letter case. All other arguments are ignored.
			foreach (string arg in args) {
				if (arg.ToLower() == "-window") {
					Decorated = true;
				}
			}

			Log.Debug("DECORATED = " + Decorated);
			if (File.Exists("updates/.downloaded") && File.Exists("updates/KickStart.exe") && Restart) {
				Process.Start(MonoExecutables.MonoInstallLocation + MonoExecutables.KickStartMonoExecutable,
				              "updates/KickStart.exe -ET=AldaFen-FMCG.exe -EC=AldaFen-FMCG -EN=AldaFen-FMCG");
			}
			if (File.Exists("updates/.installed")) {
				Directory.Delete("updates", true);
			}

			// Init must come before the loader thread starts, because that thread queues work with
			// Application.Invoke.
			Application.Init();

			LoadingThread = new Thread(new ThreadStart(MainLoadingThreadProc));
			LoadingThread.Start();

			// Blocks until Application.Quit is called, for example by ExitError or by a failed
			// database version check.
			Application.Run();

			// Uninitialize pole display
			if (ObjectManager.Global["POLE_Display"] != null) {
				((PoleDisplay)ObjectManager.Global["POLE_Display"]).ClearDisplay();
			}

			if (File.Exists("updates/.downloaded") && File.Exists("updates/KickStart.exe") && Restart) {
				Process.Start(MonoExecutables.MonoInstallLocation + MonoExecutables.KickStartMonoExecutable,
				              "updates/KickStart.exe -ET=AldaFen-FMCG.exe -EC=AldaFen-FMCG -EN=AldaFen-FMCG");
			}
		}

		/// <summary>
		/// Main thread procedure
		/// </summary>
		public static void MainLoadingThreadProc () {
			// Shared with the delegates queued on the GTK thread and guarded by the block lock.
			// The loader thread polls it to learn when the UI initializer has finished.
			bool done = false;
			object block = new object();

			string SoftwareVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(
				Assembly.GetExecutingAssembly().Location).FileMajorPart.ToString() + "." + 
					System.Diagnostics.FileVersionInfo.GetVersionInfo(
						Assembly.GetExecutingAssembly().Location).FileMinorPart.ToString() + "." + 
							System.Diagnostics.FileVersionInfo.GetVersionInfo(
								Assembly.GetExecutingAssembly().Location).FilePrivatePart.ToString();

			Application.Invoke(delegate {
				AldaFen.GtkUI.Initializer.Initialize(Decorated, SoftwareVersion);

				lock (block) {
					done = true;
				}
			});

			// Checks every 50 ms until the queued GTK initialization has run, so no database or
			// hardware setup starts before the UI exists.
			while (true) {
				Thread.Sleep(50);
				lock (block) {
					if (done) {
						break;
					}
				}
			}

			// AldaFen Connection
			string defaultConnection = Config.File.GetOrDefault("Connections", "Default", "DB0");

			// Database Connection.
			for (int i = 0; i < 5000; i++) {
				// Every slot from DB0 to DB4999 is read from the configuration. Slots missing from
				// the file get the default values.
				string connectionName = "DB" + i.ToString();

				MySqlConnectionString connection = new MySqlConnectionString();
				string desc = Config.File.GetOrDefault("Connections/" + connectionName, "Description", "internal_def").ToLower();
				connection.Database = Config.File.GetOrDefault("Connections/" + connectionName, "Data", "Terminal_FMCG");
				connection.Username = Config.File.GetOrDefault("Connections/" + connectionName, "Username", "AldaFen");
				connection.Password = Config.File.GetOrDefault("Connections/" + connectionName, "Password", "<db-password>");
				connection.Server   = Config.File.GetOrDefault("Connections/" + connectionName, "Address", "127.0.0.1");

				// The slot named by Connections/Default becomes the default connection, whatever
				// its description. Any other slot is registered only when it has a description,
				// under that description in lower case. Slots with no description are skipped.
				if (connectionName == defaultConnection) {
					MySql.AddDefaultConnectionString(connection, "AldaFen-FMCG");
					Log.Debug("Default Data Server : " + desc + " / " + connection.Server + " / " + connection.Database);
				} else if (desc != "internal_def") {
					MySql.AddConnectionString(connection, desc);
					Log.Debug("Data Server : " + desc + " / " + connection.Server + " / " + connection.Database);
				}
			}

			done = false;

			//gets network mac address
			string BDS = "";

			NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();

			// Each adapter that passes the filters overwrites BDS, so the last qualifying adapter
			// in enumeration order is the one used.
			foreach (NetworkInterface network in interfaces) {
				if (network.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
				    network.NetworkInterfaceType == NetworkInterfaceType.Ethernet3Megabit ||
				    network.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx ||
				    network.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT ||
				    network.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet ||
				    network.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) {
					// Adapters whose description contains "virtual", "vbox" or "pan" in any case,
					// or is exactly "lo", are excluded.
					if (!network.Description.ToLower().Contains("virtual") && 
					    !network.Description.ToLower().Contains("vbox") && 
					    !network.Description.ToLower().Contains("pan") && 
					    network.Description.ToLower() != "lo") {
						BDS = network.GetPhysicalAddress().ToString();
						// PhysicalAddress.ToString gives 12 hex digits for a 6-byte address. These
						// are reordered into three dash-separated groups of four, and the code
						// needs at least 12 characters.
						BDS = BDS[7].ToString() +
							BDS[10].ToString() +
							BDS[3].ToString() +
							BDS[1].ToString() +
							"-" +
							BDS[11].ToString() +
							BDS[9].ToString() +
							BDS[6].ToString() +
							BDS[0].ToString() +
							"-" +
							BDS[2].ToString() +
							BDS[5].ToString() +
							BDS[8].ToString() +
							BDS[4].ToString();
					}
				}
			}
			// If no adapter qualified, the identifier is just "-BD5C".
			BDS = BDS + "-BD5C";

			// Check Database version
			int MinRequiredDBVersion = 565;
			// IFNULL returns -1 when the row exists but has no value, and that -1 is reported as
			// unversioned.
			int DBVersion = Convert.ToInt32(MySql.ExecuteScalar("SELECT IFNULL(LastUpdatedID,-1) FROM UpdateAvail WHERE UpdateComponent = 'DBVersion'"));

			// Any version below 565 stops the program by quitting the GTK loop, and no further
			// setup runs.
			if (DBVersion < MinRequiredDBVersion) {
				if (DBVersion == -1) {
					Log.Error("FMCG Database version higher than {0} required to run this software. Current database is unversioned.", MinRequiredDBVersion);
				} else {
					Log.Error("FMCG Database version higher than {0} required to run this software. Current version is {1}.", MinRequiredDBVersion, DBVersion);
				}
				Application.Quit();
				return;
			}

			// Loyalty Cards
			ObjectManager.Global["LoyaltyCards"] = Config.File.GetOrDefault("LoyaltyCards", "Active", "Yes").ToUpper() == "YES";
			// If NumberLength is not an integer, both the length and the prefix fall back to 0 and
			// an empty string.
			try {
				ObjectManager.Global["LoyaltyCardsLength"] = Convert.ToInt32(Config.File.GetOrDefault("LoyaltyCards", "NumberLength", "0"));
				ObjectManager.Global["LoyaltyCardsPrefix"] = Config.File.GetOrDefault("LoyaltyCards", "Prefix", "30");
			} catch {
				ObjectManager.Global["LoyaltyCardsLength"] = 0;
				ObjectManager.Global["LoyaltyCardsPrefix"] = "";
			}

			Log.Debug("LoyaltyCards : {0}", ObjectManager.Global["LoyaltyCards"]);
			if ((bool)ObjectManager.Global["LoyaltyCards"]) {
				Log.Debug("LoyaltyCardsLength : {0}", ObjectManager.Global["LoyaltyCardsLength"]);
				Log.Debug("LoyaltyCardsPrefix : {0}", ObjectManager.Global["LoyaltyCardsPrefix"]);
			}

			ObjectManager.Global["HDSerial"] = BDS;
			ObjectManager.Global["MainThread"] = Thread.CurrentThread;

			// Pole Display
			Log.Info("POS Display  {0}", Configuration.Instance["/Settings/POS/Com"]);
			// The port is opened at 9600 baud, no parity, 8 data bits. If opening fails, a warning
			// is logged, but the object stays registered and ClearDisplay is still called.
			if (Config.File.GetOrDefault("PoleDisplay", "ComPort", "None").ToUpper() != "NONE") {
				ObjectManager.Global["POLE_Display"] = new PoleDisplay(
					Config.File.GetOrDefault("PoleDisplay", "ComPort", "None"), 9600, Parity.None, 8);
				if (!((PoleDisplay)ObjectManager.Global["POLE_Display"]).OpenDevice()) {
					Log.Warning("Could not open pole display");
				}
				((PoleDisplay)ObjectManager.Global["POLE_Display"]).ClearDisplay();
			} else {
				ObjectManager.Global["POLE_Display"] = null;
			}

			// Formula
			ArrayList formulas = new ArrayList();
			// Every BarFormula row is collected. A value that is not a string is stored as null
			// because of the "as" cast.
			using (MDataReader reader = MySql.ExecuteReader("select BarFormula from Formulas")) {
				while (reader.Read()) {
					formulas.Add(reader["BarFormula"] as string);
				}
			}
			ObjectManager.Global["Formula"] = formulas;

			// Serial
			ObjectManager.Global["Serial"] = "";
			// Stays empty when no row exists. If several rows match, the last one read wins.
			using (MDataReader reader = MySql.ExecuteReader("select Value from WaiterOMRConfig where " +
			                                                 "ConfigOption = 'Serial'")) {
				while (reader.Read()) {
					ObjectManager.Global["Serial"] = reader["Value"] as string;
				}
			}

			// Data access
			AldaFen.DataAccess.Initializer.Initialize();

			// MySQL Data access
			AldaFen.MySQLDataAccess.Initializer.Initialize();

			// Save app version in database
			if (Convert.ToInt32(MySql.ExecuteScalar("SELECT COUNT(LastUpdatedID) FROM UpdateAvail WHERE UpdateComponent = 'SFVersion_Major'")) == 0)
				MySql.ExecuteScalar("INSERT INTO UpdateAvail (UpdateComponent,LastUpdateRecived,LastUpdatedID) VALUES ('SFVersion_Major','1982-08-27 00:00:00',-1)");
			// Each version row is created with a placeholder value of -1 if it is missing, so the
			// UPDATE statements below always have a row to change.
			if (Convert.ToInt32(MySql.ExecuteScalar("SELECT COUNT(LastUpdatedID) FROM UpdateAvail WHERE UpdateComponent = 'SFVersion_Minor'")) == 0)
				MySql.ExecuteScalar("INSERT INTO UpdateAvail (UpdateComponent,LastUpdateRecived,LastUpdatedID) VALUES ('SFVersion_Minor','1982-08-27 00:00:00',-1)");
			if (Convert.ToInt32(MySql.ExecuteScalar("SELECT COUNT(LastUpdatedID) FROM UpdateAvail WHERE UpdateComponent = 'SFVersion_Private'")) == 0)
				MySql.ExecuteScalar("INSERT INTO UpdateAvail (UpdateComponent,LastUpdateRecived,LastUpdatedID) VALUES ('SFVersion_Private','1982-08-27 00:00:00',-1)");
			// Records the running executable's major, minor and private version parts, the same
			// parts used to build SoftwareVersion.
			MySql.ExecuteNonQuery("UPDATE UpdateAvail SET LastUpdatedID = " + System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileMajorPart + " WHERE UpdateComponent = 'SFVersion_Major';");
			MySql.ExecuteNonQuery("UPDATE UpdateAvail SET LastUpdatedID = " + System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileMinorPart + " WHERE UpdateComponent = 'SFVersion_Minor';");
			MySql.ExecuteNonQuery("UPDATE UpdateAvail SET LastUpdatedID = " + System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FilePrivatePart + " WHERE UpdateComponent = 'SFVersion_Private';");

			// Runs on the GTK thread. Plugins are initialized after the UI manager, and the
			// IUIManager is then read from ObjectManager.Global by its type. Nothing waits for
			// this done flag.
			Application.Invoke(delegate {
				AldaFen.GtkUI.Initializer.InitializeUIManager();
				AldaFen.Plugins.Initializer.Initialize();

				IUIManager uiManager = (IUIManager)ObjectManager.Global[typeof(IUIManager)];
				uiManager.Screen.ChangeBackground(1);
				uiManager.Start();

				lock (block) {
					done = true;
				}
			});
		}

		/// <summary>
		/// Logs the message and ends the GTK main loop, so Main continues past Application.Run and
		/// clears the pole display before exiting.
		/// </summary>
		public static void ExitError(string inErrMsg) {
			Log.Error(inErrMsg);
			Application.Quit();
		}
	}
}
