using System.Xml.Serialization;

namespace Solnenia.Update
{
	/// <summary>
	/// A file of a package, named relative to the update location.
	/// </summary>
	public class FileConfig
	{
		private string _name;

		/// <summary>
		/// The file's name.
		/// </summary>
		[XmlAttribute("name")]
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}
	}
}
