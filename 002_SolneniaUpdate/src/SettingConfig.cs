using System.Xml.Serialization;

namespace Solnenia.Update
{
	/// <summary>
	/// A setting that a service reads, with its default value.
	/// </summary>
	public class SettingConfig
	{
		private string _name;
		private string _defaultValue;

		/// <summary>
		/// The setting's name.
		/// </summary>
		[XmlAttribute("name")]
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		/// <summary>
		/// The value used until one is set.
		/// </summary>
		[XmlAttribute("defaultValue")]
		public string DefaultValue
		{
			get { return _defaultValue; }
			set { _defaultValue = value; }
		}
	}
}
