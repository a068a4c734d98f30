/// <summary>
/// Reads a single tagOverride tag from the given config node.
/// </summary>
public class NextHelperConfig {
    public TagEnum tagOverride;

    public NextHelperConfig(System.Xml.XmlNode config) {
        tagOverride = Util.XmlTagEnumNoEdit(config, "tagOverride");
    }
}
