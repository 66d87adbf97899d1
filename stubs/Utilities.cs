// Stand-in for Opmind.Utilities: the settings file, the program-wide registry and mono's paths
using System.Collections;
using System.Xml;

namespace Opmind.Utilities
{
	public class Config
	{
		public static readonly Config File = new Config();
		public XmlDocument Document = new XmlDocument();

		public void Load (string path) {
			Document.Load(path);
		}

		/// <summary>
		/// The text of section/key under the root, else the default
		/// </summary>
		public string GetOrDefault (string section, string key, string defaultValue) {
			XmlNode node = Document.DocumentElement == null ? null : Document.DocumentElement.SelectSingleNode(section + "/" + key);
			return node == null ? defaultValue : node.InnerText;
		}
	}

	public class ObjectManager
	{
		// Program-wide registry, keyed by name or by type; null for a key never set
		public static readonly Hashtable Global = Hashtable.Synchronized(new Hashtable());
	}
}

namespace Opmind.Utilities.MonoPlatform
{
	public class MonoExecutables
	{
		public const string MonoInstallLocation = "/usr/bin/";
		public const string KickStartMonoExecutable = "mono";
	}
}
