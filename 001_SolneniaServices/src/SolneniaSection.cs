using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;


namespace Solnenia.Services {
    /// <summary>
    /// Root type that XmlSerializer reads from and writes to the solnenia element. The getter below
    /// never returns null, so a missing configurationInfo element still yields an empty
    /// configuration.
    /// </summary>
    [XmlRoot("solnenia", Namespace = "", IsNullable = false)]
    public class SolneniaSection {

            private SolneniaConfiguration _configurationInfo;

            [XmlElement("configurationInfo")]
            public SolneniaConfiguration ConfigurationInfo {
                get {
                    if (_configurationInfo == null) {
                        _configurationInfo = new SolneniaConfiguration();
                    }
                    return _configurationInfo;
                }
                set {
                    _configurationInfo = value;
                }
            }

    }
}
