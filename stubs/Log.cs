// Stand-in for the Opmind and Marconi log libraries: one log, to the console and a file
using System;
using System.IO;

namespace Opmind.Utilities
{
	public enum ELogLevel { None, Info, Debug, Verbose, VeryVerbose }
	public enum ESqlLogLevel { None, All, Important }

	public class Log
	{
		public static ELogLevel Level = ELogLevel.Info;
		public static ESqlLogLevel SqlLevel = ESqlLogLevel.None;
		public static Marconi.Utilities.LogConsoleLevel ConsoleLogLevel = Marconi.Utilities.LogConsoleLevel.None;
		public static string Filename = "None";
		static readonly object Block = new object();

		public static void Error (string format, params object[] args) { Write(ELogLevel.Info, "ERROR", format, args); }
		public static void Warning (string format, params object[] args) { Write(ELogLevel.Info, "WARNING", format, args); }
		public static void Info (string format, params object[] args) { Write(ELogLevel.Info, "INFO", format, args); }
		public static void Debug (string format, params object[] args) { Write(ELogLevel.Debug, "DEBUG", format, args); }
		public static void Verbose (string format, params object[] args) { Write(ELogLevel.Verbose, "VERBOSE", format, args); }

		/// <summary>
		/// Logs a statement as SqlLevel says: All, every one; Important, those that change data
		/// </summary>
		internal static void Sql (string statement) {
			if (SqlLevel == ESqlLogLevel.All || (SqlLevel == ESqlLogLevel.Important &&
			    !statement.TrimStart().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))) {
				Write(ELogLevel.None, "SQL", statement);
			}
		}

		static void Write (ELogLevel level, string tag, string format, params object[] args) {
			if (level > Level) {
				return;
			}
			string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + tag + "] " +
				(args.Length == 0 ? format : string.Format(format, args));
			lock (Block) {
				if (ConsoleLogLevel == Marconi.Utilities.LogConsoleLevel.System) {
					Console.WriteLine(line);
				}
				if (Filename != null && Filename.ToUpper() != "NONE") {
					File.AppendAllText(Filename, line + Environment.NewLine);
				}
			}
		}
	}
}

namespace Marconi.Utilities
{
	public enum LogConsoleLevel { None, System }

	// The older name of the same log
	public class Log : Opmind.Utilities.Log
	{
	}
}
