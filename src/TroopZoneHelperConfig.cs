/// <summary>
/// Reads troop zone settings from the config node: size and weight as integers, plus flags for
/// adding a no-troop zone and for being a visible object.
/// </summary>
public class TroopZoneHelperConfig {
    public int size;
    public bool isAddingNoTroopZone;
    public bool isVisibleObject;
    public int weight;

    public TroopZoneHelperConfig(System.Xml.XmlNode config) {
        size = Util.XmlInt(config, "size");
        isAddingNoTroopZone = Util.XmlBool(config, "isAddingNoTroopZone");
        isVisibleObject = Util.XmlBool(config, "isVisibleObject");
        weight = Util.XmlInt(config, "weight");
    }
}
