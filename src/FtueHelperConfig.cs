/// <summary>
/// Stores the FTUE string read from the config node.
/// </summary>
public class FtueHelperConfig {
    public string FTUE;

    public FtueHelperConfig(System.Xml.XmlNode config) {
        FTUE = Util.XmlString(config, "FTUE");
    }
}
