using System.Xml;
using Opmind.Utilities;

namespace AldaFen.Utilities
{
	/// <summary>
	/// The older name of the settings loaded by Config.File, read by absolute path
	/// </summary>
	public class Configuration
	{
		public static readonly Configuration Instance = new Configuration();

		public string this[string path] {
			get {
				// The path is XPath over the whole document; a missing node gives null, not a
				// default.
				XmlNode node = Config.File.Document.SelectSingleNode(path);
				return node == null ? null : node.InnerText;
			}
		}
	}
}
