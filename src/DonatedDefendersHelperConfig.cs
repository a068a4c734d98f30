/// <summary>
/// Reads the initial delay and aggro range for donated defenders from the given XML node.
/// </summary>
public class DonatedDefendersHelperConfig {
    public int aggroRange;
    public double initialDelay;

    public DonatedDefendersHelperConfig(System.Xml.XmlNode config) {
        initialDelay = Util.XmlDouble(config, "initialDelay");
        aggroRange = Util.XmlInt(config, "aggroRange");
    }
}
