/*
 * Builds league division configs from XML. Each node gives an id, a display name with its ID,
 * rewards parsed by LeagueRewardConfig, and a list of battle rewards. Battle reward amounts are
 * stored as FuzzedInt values made with the shared static rewardCoefficients, so reading them back
 * needs those same coefficients.
 */
using System.Collections.Generic;
using System.Xml;

public class LeagueDivisionConfig {
    private const int FAKE_RANDOM = 123456789;
    private const uint XOR1 = 2998523585u;
    private const uint XOR2 = 2762449649u;

    public int id;
    private string displayName;
    private int displayNameID;
    public List<LeagueRewardConfig> rewards;
    public int minRating;
    public int maxRating;
    public List<KeyValuePair<TagEnum, FuzzedInt>> battleRewards;

    public static FuzzingCoefficients rewardCoefficients = new FuzzingCoefficients() {
        random = FAKE_RANDOM,
        xor1 = XOR1,
        xor2 = XOR2,
    };

    /// <summary>
    /// Both the stored name and its ID are handed to LocMgr.instance, which must already exist when
    /// this is called.
    /// </summary>
    public string GetDisplayName() {
        return LocMgr.instance.Get(displayName, displayNameID);
    }

    public static LeagueDivisionConfig GetByXml(XmlNode node) {
        LeagueDivisionConfig config = new LeagueDivisionConfig();
        config.id = Util.XmlInt(node, "id");
        config.displayName = Util.XmlString(node, "displayName");
        config.displayNameID = Util.XmlInt(node, "displayNameID");

        config.rewards = LeagueRewardConfig.GetManyByXml(node.SelectNodes("reward"));
        // Pairs keep document order, and a repeated resourceKey adds a second entry rather than
        // replacing the first.
        config.battleRewards = new List<KeyValuePair<TagEnum, FuzzedInt>>();

        foreach (XmlNode subnode in node.SelectNodes("battleReward")) {
            TagEnum battleReward = Util.XmlTagEnum(subnode, "resourceKey");
            int battleRamount = Util.XmlInt(subnode, "amount");
            
            config.battleRewards.Add(new KeyValuePair<TagEnum, FuzzedInt>(battleReward, FuzzedInt.Create(ref rewardCoefficients, battleRamount)));
        }

        return config;
    }

    public static List<LeagueDivisionConfig> GetManyByXml(XmlNodeList nodes) {
        List<LeagueDivisionConfig> result = new List<LeagueDivisionConfig>();
        foreach (XmlNode node in nodes) {
            result.Add(GetByXml(node));
        }
        return result;
    }
}
