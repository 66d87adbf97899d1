using System;
using System.IO;
using System.Reflection;

namespace AldaFen.Plugins
{
	public class Initializer
	{
		/// <summary>
		/// Calls Initialize() of each class named Initializer in the assemblies of plugins/
		/// </summary>
		public static void Initialize () {
			// With no plugins folder, nothing is loaded.
			if (!Directory.Exists("plugins")) {
				return;
			}
			foreach (string file in Directory.GetFiles("plugins", "*.dll")) {
				foreach (Type type in Assembly.LoadFrom(file).GetTypes()) {
					// Only a public static parameterless Initialize on a type named exactly
					// Initializer counts, whatever its namespace.
					MethodInfo initialize = type.Name == "Initializer" ? type.GetMethod("Initialize", Type.EmptyTypes) : null;
					if (initialize != null && initialize.IsStatic) {
						initialize.Invoke(null, null);
					}
				}
			}
		}
	}
}
