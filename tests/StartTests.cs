/*
 * Integration tests that run MainClass.Main end to end against a local MySQL database, then check
 * its log file, the ObjectManager.Global registry and database rows. The constructor sets the
 * default connection and clears the SFVersion rows. Dispose deletes the test rows, resets
 * DBVersion to 565 and removes the updates and plugins folders. Run writes settings.xml, clears
 * the registered UI manager and starts a watcher thread that ends Main through ExitError once a
 * new manager appears. Compile builds helper assemblies, an updater or a plugin, from source
 * beside the tested assembly.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Gtk;
using Microsoft.CSharp;
using Opmind.Databases.MySql;
using Opmind.Utilities;
using AldaFen.GtkUI;
using AldaFen.UI;
using Xunit;

namespace AldaFen.Tests
{
	/// <summary>
	/// Runs the terminal's start, a job a test, against the database of schema.sql
	/// </summary>
	public class StartTests : IDisposable
	{
		static readonly string Folder = Path.GetDirectoryName(typeof(MainClass).Assembly.Location);

		public StartTests () {
			MySql.AddDefaultConnectionString(new MySqlConnectionString { Server = "127.0.0.1", Database = "Terminal_FMCG",
				Username = "AldaFen", Password = "<db-password>" }, "AldaFen-FMCG.Tests");
			// Startup must write these rows afresh; RefusesAnOldDatabase expects none after a
			// refused start.
			MySql.ExecuteNonQuery("DELETE FROM UpdateAvail WHERE UpdateComponent LIKE 'SFVersion%'");
		}

		// Puts back what the tests changed
		public void Dispose () {
			// One command carries several statements separated by semicolons; 565 restores the
			// DBVersion that RefusesAnOldDatabase overwrites.
			MySql.ExecuteNonQuery("DELETE FROM Formulas WHERE BarFormula LIKE 'TEST%'; DELETE FROM WaiterOMRConfig WHERE ConfigOption = 'Serial'; " +
				"UPDATE UpdateAvail SET LastUpdatedID = 565 WHERE UpdateComponent = 'DBVersion'");
			foreach (string folder in new[] { "updates", "plugins" }) {
				if (Directory.Exists(Path.Combine(Folder, folder))) {
					Directory.Delete(Path.Combine(Folder, folder), true);
				}
			}
		}

		// Runs Main with these settings, ends it through ExitError once a new UI manager is registered, and gives the log
		static string Run (string settings, params string[] args) {
			string log = Path.Combine(Folder, "test.log");
			// Deleting first stops a run that writes no log from returning an earlier run's text;
			// File.Delete does not throw when the file is absent.
			File.Delete(log);
			// Log/File sends the program's log to test.log, and each test's own settings follow it
			// inside the Settings root.
			File.WriteAllText(Path.Combine(Folder, "settings.xml"), "<Settings><Log><File>test.log</File></Log>" + settings + "</Settings>");
			// Cleared so the watcher waits for the manager this run registers, not one left by an
			// earlier test.
			ObjectManager.Global[typeof(IUIManager)] = null;
			bool ended = false;
			// Polls every 50 ms; Application.Invoke runs ExitError on the Gtk thread. If Main
			// returns first, for example after refusing the database, ended stops the loop without
			// calling ExitError.
			new Thread(delegate () {
				while (!ended && ObjectManager.Global[typeof(IUIManager)] == null) {
					Thread.Sleep(50);
				}
				if (!ended) {
					Application.Invoke(delegate { MainClass.ExitError("Test run ended"); });
				}
			}).Start();
			try {
				MainClass.Main(args);
			} finally {
				// Set in finally so the watcher also stops when Main throws.
				ended = true;
			}
			return File.Exists(log) ? File.ReadAllText(log) : "";
		}

		static void Compile (string output, string source) {
			Directory.CreateDirectory(Path.Combine(Folder, Path.GetDirectoryName(output)));
			// Any compiler error fails the test; an output ending in .exe becomes an executable,
			// anything else a library.
			Assert.Empty(new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters {
				OutputAssembly = Path.Combine(Folder, output), GenerateExecutable = output.EndsWith(".exe") }, source).Errors);
		}

		[Fact]
		public void StartsTheTerminal () {
			MySql.ExecuteNonQuery("INSERT INTO Formulas VALUES ('TEST1'), ('TEST2'); INSERT INTO WaiterOMRConfig VALUES ('Serial', 'TEST-SERIAL')");
			string log = Run("<Log><Sql>All</Sql></Log><Connections><DB1><Description>Office</Description></DB1></Connections>" +
				"<LoyaltyCards><NumberLength>13</NumberLength><Prefix>29</Prefix></LoyaltyCards>");

			// Start has replaced the loading label with the background image as the window's
			// child.
			Assert.IsType<Image>(((GtkUIManager)ObjectManager.Global[typeof(IUIManager)]).Window.Child);
			FileVersionInfo version = FileVersionInfo.GetVersionInfo(typeof(MainClass).Assembly.Location);
			Assert.Equal(new[] { version.FileMajorPart, version.FileMinorPart, version.FilePrivatePart }, new[] { "Major", "Minor", "Private" }.Select(part =>
				Convert.ToInt32(MySql.ExecuteScalar("SELECT LastUpdatedID FROM UpdateAvail WHERE UpdateComponent = 'SFVersion_" + part + "'"))));
			Assert.Subset(new HashSet<object> { "TEST1", "TEST2" }, new HashSet<object>(((ArrayList)ObjectManager.Global["Formula"]).Cast<object>()));
			Assert.Equal("TEST-SERIAL", ObjectManager.Global["Serial"]);
			Assert.Equal(13, ObjectManager.Global["LoyaltyCardsLength"]);
			Assert.Equal("29", ObjectManager.Global["LoyaltyCardsPrefix"]);
			Assert.EndsWith("-BD5C", (string)ObjectManager.Global["HDSerial"]);
			// The DB1 entry described as Office is expected in the log as office; Sql set to All
			// puts the Formulas SELECT in the log.
			foreach (string line in new[] { "AldaFen FMCG - Startup", "Default Data Server : internal_def / 127.0.0.1 / Terminal_FMCG",
			                                "Data Server : office / 127.0.0.1 / Terminal_FMCG", "select BarFormula from Formulas", "Test run ended" }) {
				Assert.Contains(line, log);
			}
		}

		[Fact]
		public void LogsOnlyStatementsThatChangeDataWhenSqlIsImportant () {
			// Important drops statements that begin with SELECT, so the UPDATE shows and the
			// Formulas query does not.
			string log = Run("<Log><Sql>Important</Sql></Log>");
			Assert.Contains("UPDATE UpdateAvail SET LastUpdatedID", log);
			Assert.DoesNotContain("select BarFormula", log);
		}

		[Fact]
		public void LoyaltyCardLengthThatIsNoNumberGivesNoLengthNorPrefix () {
			Run("<LoyaltyCards><NumberLength>thirteen</NumberLength></LoyaltyCards>");
			// A NumberLength that does not parse gives length 0 and an empty prefix.
			Assert.Equal(0, ObjectManager.Global["LoyaltyCardsLength"]);
			Assert.Equal("", ObjectManager.Global["LoyaltyCardsPrefix"]);
		}

		// Decorated stays set once -window was given, as in the program's one start a process
		[Fact]
		public void WindowHasDecorationsOnlyWithWindowArgument () {
			Run("");
			Assert.False(((GtkUIManager)ObjectManager.Global[typeof(IUIManager)]).Window.Decorated);
			Run("", "-window");
			Assert.True(((GtkUIManager)ObjectManager.Global[typeof(IUIManager)]).Window.Decorated);
		}

		[Theory]
		[InlineData("564", "Current version is 564.")]
		[InlineData("NULL", "Current database is unversioned.")]
		public void RefusesAnOldDatabase (string dbVersion, string message) {
			// Inserted unquoted, so NULL becomes SQL NULL rather than text.
			MySql.ExecuteNonQuery("UPDATE UpdateAvail SET LastUpdatedID = " + dbVersion + " WHERE UpdateComponent = 'DBVersion'");
			Assert.Contains(message, Run(""));
			// COUNT(*) comes back as a long, hence 0L.
			Assert.Equal(0L, MySql.ExecuteScalar("SELECT COUNT(*) FROM UpdateAvail WHERE UpdateComponent LIKE 'SFVersion%'"));
		}

		[Fact]
		public void HandsADownloadedUpdateToTheUpdater () {
			string started = Path.Combine(Folder, "updates/started");
			// The compiled updater only records the arguments it was started with in
			// updates/started.
			Compile("updates/KickStart.exe", "class KickStart { static void Main (string[] args) { " +
				"System.IO.File.WriteAllText(\"updates/started\", string.Join(\" \", args)); } }");
			File.WriteAllText(Path.Combine(Folder, "updates/.downloaded"), "");
			Run("");
			// The updater runs as its own process, so the test waits up to 200 × 50 ms = 10 s for
			// it to write.
			for (int i = 0; i < 200 && !(File.Exists(started) && File.ReadAllText(started) != ""); i++) {
				Thread.Sleep(50);
			}
			Assert.Equal("-ET=AldaFen-FMCG.exe -EC=AldaFen-FMCG.exe -EN=AldaFen-FMCG", File.ReadAllText(started));
			// Startup handed off to the updater without registering a UI manager.
			Assert.Null(ObjectManager.Global[typeof(IUIManager)]);
		}

		[Fact]
		public void CleansOutAnInstalledUpdate () {
			Directory.CreateDirectory(Path.Combine(Folder, "updates"));
			// With the .installed marker, startup must delete the whole updates folder and still
			// go on to the UI.
			File.WriteAllText(Path.Combine(Folder, "updates/.installed"), "");
			Run("");
			Assert.False(Directory.Exists(Path.Combine(Folder, "updates")));
			Assert.NotNull(ObjectManager.Global[typeof(IUIManager)]);
		}

		[Fact]
		public void GoesOnWithAPoleDisplayThatCannotBeOpened () {
			// An unopenable serial port is logged, and startup still registers the UI manager.
			Assert.Contains("Could not open pole display", Run("<PoleDisplay><ComPort>/dev/ttyNONE</ComPort></PoleDisplay>"));
			Assert.NotNull(ObjectManager.Global[typeof(IUIManager)]);
		}

		[Fact]
		public void InitializesThePlugins () {
			// The plugin's Initializer sets AppDomain data, which the test reads back after Run.
			Compile("plugins/Plugin.dll", "public class Initializer { public static void Initialize () { " +
				"System.AppDomain.CurrentDomain.SetData(\"PluginInitialized\", true); } }");
			Run("");
			Assert.Equal(true, AppDomain.CurrentDomain.GetData("PluginInitialized"));
		}
	}
}
