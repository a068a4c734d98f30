/*
 * Reads boost helper settings from XML. BoostHelperConfig reads the duration and use limits from
 * its config node, builds one BoostEffectConfig per effect child and collects the tag values under
 * boostTags/tag. GetEffect then looks effects up by tag. Each effect's amount is held only in a
 * FuzzedInt, read and written through coefficients shared by all effects.
 */
using System.Collections.Generic;
using System.Xml;

public class BoostEffectConfig {
    private const int FAKE_RANDOM = 123456789;
    private const uint DELTA_XOR1 = 4104569764u;
    private const uint DELTA_XOR2 = 3250899111u;

    public TagEnum type;
    public bool isPercent;
    private FuzzedInt fuzzedAmount;

    /// <summary>
    /// Static and shared by every BoostEffectConfig; it is passed by ref to each FuzzedInt call.
    /// </summary>
    public static FuzzingCoefficients boostCoefficients = new FuzzingCoefficients() {
        random = FAKE_RANDOM,
        xor1 = DELTA_XOR1,
        xor2 = DELTA_XOR2,
    };

    public int amount {
        get {
            return fuzzedAmount.Get(ref boostCoefficients);
        }
        set {
            fuzzedAmount.Set(ref boostCoefficients, value);
        }
    }

    /// <summary>
    /// Creating the FuzzedInt here lets the object initializer in GetByXml set amount afterward.
    /// </summary>
    public BoostEffectConfig() {
        this.fuzzedAmount = FuzzedInt.Create(ref boostCoefficients, 0);
    }

    public static BoostEffectConfig GetByXml(XmlNode node) {
        return new BoostEffectConfig() {
            type = Util.XmlTagEnumNoEdit(node, "type"),
            amount = Util.XmlInt(node, "amount"),
            isPercent = Util.XmlBool(node, "isPercent", true)
        };
    }

    public static List<BoostEffectConfig> GetManyByXml(XmlNodeList nodes) {
        List<BoostEffectConfig> result = new List<BoostEffectConfig>();
        foreach (XmlNode node in nodes) {
            result.Add(GetByXml(node));
        }
        return result;
    }
}

public class BoostHelperConfig {
    public float range;
    public double duration;
    public int maxDefenseUses;
    public int maxAttackUses;

    public List<BoostEffectConfig> effects;
    public List<TagEnum> boostTags;

    public BoostHelperConfig(System.Xml.XmlNode config) {
        range = 99f;
        duration = Util.XmlFloat(config, "duration");
        maxDefenseUses = Util.XmlInt(config, "maxDefenseUses");
        maxAttackUses = Util.XmlInt(config, "maxAttackUses");

        // Effects keep document order, so when types repeat GetEffect returns the first one.
        effects = BoostEffectConfig.GetManyByXml(config.SelectNodes("effect"));

        boostTags = new List<TagEnum>();
        foreach (System.Xml.XmlNode boostTagNode in config.SelectNodes("boostTags/tag")) {
            var tag = Util.XmlTagEnumNoEdit(boostTagNode, "value");
            boostTags.Add(tag);
        }
    }

    /// <summary>
    /// Returns the first effect whose type equals tag, or null if none matches or the list is
    /// empty.
    /// </summary>
    public BoostEffectConfig GetEffect(TagEnum tag) {
        foreach (var effect in effects) {
            if (effect.type == tag) {
                return effect;
            }
        }
        return null;
    }
}
