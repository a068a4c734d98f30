/*
 * Parses reward ranges from XML. Each node gives a resource key plus min and max values. These
 * values are held only in FuzzedInt fields and are exposed through properties that read and write
 * them with static coefficient sets. GetManyByXml maps each node of a list to one config, in
 * order.
 */
using System.Collections.Generic;
using System.Xml;

public class LeagueRewardConfig {
    private const int FAKE_RANDOM = 123456789;
    private const uint DELTA_XOR1 = 2732966820u;
    private const uint DELTA_XOR2 = 3786007764u;

    public TagEnum rewardKey;
    private FuzzedInt fuzzedMin;
    private FuzzedInt fuzzedMax;

    /// <summary>
    /// Static and shared by every instance; min and max each go through their own field here.
    /// </summary>
    public static FuzzingCoefficients minCoefficients = new FuzzingCoefficients() {
        random = FAKE_RANDOM,
        xor1 = DELTA_XOR1,
        xor2 = DELTA_XOR2,
    };

    public static FuzzingCoefficients maxCoefficients = new FuzzingCoefficients() {
        random = FAKE_RANDOM,
        xor1 = DELTA_XOR1,
        xor2 = DELTA_XOR2,
    };

    public int min {
        get {
            return fuzzedMin.Get(ref minCoefficients);
        }
        set {
            fuzzedMin.Set(ref minCoefficients, value);
        }
    }
    public int max {
        get {
            return fuzzedMax.Get(ref maxCoefficients);
        }
        set {
            fuzzedMax.Set(ref maxCoefficients, value);
        }
    }

    /// <summary>
    /// Both FuzzedInt fields are created before any property setter runs, which the object
    /// initializer in GetByXml depends on.
    /// </summary>
    public LeagueRewardConfig() {
        this.fuzzedMin = FuzzedInt.Create(ref minCoefficients, 0);
        this.fuzzedMax = FuzzedInt.Create(ref maxCoefficients, 0);
    }

    public static LeagueRewardConfig GetByXml(XmlNode node) {
        return new LeagueRewardConfig() {
            rewardKey = Util.XmlTagEnumNoEdit(node, "resourceKey"),
            min = Util.XmlInt(node, "min"),
            max = Util.XmlInt(node, "max"),
        };
    }

    public static List<LeagueRewardConfig> GetManyByXml(XmlNodeList nodes) {
        List<LeagueRewardConfig> result = new List<LeagueRewardConfig>();
        foreach (XmlNode node in nodes) {
            result.Add(GetByXml(node));
        }
        return result;
    }
}
