/// <summary>
/// Reads the initial delay and aggro range from the config node at construction.
/// </summary>
public class GeneralHelperConfig {
    public double initialDelay;
    public int aggroRange;

    public GeneralHelperConfig(System.Xml.XmlNode config) {
        initialDelay = Util.XmlDouble(config, "initialDelay");
        aggroRange = Util.XmlInt(config, "aggroRange");
    }
}
