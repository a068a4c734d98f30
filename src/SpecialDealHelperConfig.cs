/*
 * Reads a deal definition from XML. Each resource, troops, spell, stat and entity child becomes a
 * tag-amount pair in its own list, and tech children add key strings. Optional ftue and store
 * children supply an FTUE id and the two store product IDs. GetStoreId then registers those
 * product IDs with the purchase manager to obtain a store ID. All lists are created before any
 * parsing, so they exist and are empty when no matching children occur.
 */
using System.Collections.Generic;
using System.Xml;

public class SpecialDealHelperConfig
{
    /// <summary>
    /// Each list keeps its elements in XML order, and repeated keys stay as separate pairs rather
    /// than being merged.
    /// </summary>
    public List<KeyValuePair<TagEnum, int>> resources;
    public List<KeyValuePair<TagEnum, int>> troops;
    public List<KeyValuePair<TagEnum, int>> spells;
    public List<KeyValuePair<TagEnum, int>> stats;
    public List<KeyValuePair<TagEnum, int>> entities;
    public List<string> techs;
    public string ftue;
    public string iTunes;
    public string google;

    public SpecialDealHelperConfig(XmlNode config)
    {
        resources = new List<KeyValuePair<TagEnum, int>>();
        troops = new List<KeyValuePair<TagEnum, int>>();
        spells = new List<KeyValuePair<TagEnum, int>>();
        stats = new List<KeyValuePair<TagEnum, int>>();
        entities = new List<KeyValuePair<TagEnum, int>>();
        techs = new List<string>();

        XmlNodeList nodeResources = config.SelectNodes("resource");

        if (nodeResources != null)
        {
            foreach (XmlNode node in nodeResources)
            {
                TagEnum resKey = Util.XmlTagEnum(node, "resourceKey");
                int amount = Util.XmlInt(node, "resourceAmount");
                KeyValuePair<TagEnum, int> pair = new KeyValuePair<TagEnum, int>(resKey, amount);
                resources.Add(pair);
            }
        }

        // Troop entries are read from elements named troops, in the plural, unlike the other
        // kinds.
        XmlNodeList nodeTroops = config.SelectNodes("troops");

        if (nodeTroops != null)
        {
            foreach (XmlNode node in nodeTroops)
            {
                TagEnum resKey = Util.XmlTagEnum(node, "troopKey");
                int amount = Util.XmlInt(node, "troopAmount");
                KeyValuePair<TagEnum, int> pair = new KeyValuePair<TagEnum, int>(resKey, amount);
                troops.Add(pair);
            }
        }

        XmlNodeList nodeSpells = config.SelectNodes("spell");

        if (nodeSpells != null)
        {
            foreach (XmlNode node in nodeSpells)
            {
                TagEnum resKey = Util.XmlTagEnum(node, "spellKey");
                int amount = Util.XmlInt(node, "spellAmount");
                KeyValuePair<TagEnum, int> pair = new KeyValuePair<TagEnum, int>(resKey, amount);
                spells.Add(pair);
            }
        }

        XmlNodeList nodeStats = config.SelectNodes("stat");

        if (nodeStats != null)
        {
            foreach (XmlNode node in nodeStats)
            {
                TagEnum resKey = Util.XmlTagEnum(node, "statKey");
                int amount = Util.XmlInt(node, "statAmount");
                KeyValuePair<TagEnum, int> pair = new KeyValuePair<TagEnum, int>(resKey, amount);
                stats.Add(pair);
            }
        }

        XmlNodeList nodeEntities = config.SelectNodes("entity");

        if (nodeEntities != null)
        {
            foreach (XmlNode node in nodeEntities)
            {
                TagEnum tag = Util.XmlTagEnum(node, "entityKey");
                int amount = Util.XmlInt(node, "entityAmount");
                KeyValuePair<TagEnum, int> pair = new KeyValuePair<TagEnum, int>(tag, amount);
                entities.Add(pair);
            }
        }

        XmlNodeList nodeTechs = config.SelectNodes("tech");

        if (nodeTechs != null)
        {
            foreach (XmlNode node in nodeTechs)
            {
                string techKey = Util.XmlString(node, "techKey");
                techs.Add(techKey);
            }
        }

        XmlNode nodeFTUE = config.SelectSingleNode("ftue");

        // When there is no ftue child, ftue becomes the empty string rather than null, so callers
        // can test it with a plain emptiness check.
        if (nodeFTUE != null)
        {
            ftue = Util.XmlString(config.SelectSingleNode("ftue"), "id");
        }
        else
        {
            ftue = string.Empty;
        }

        XmlNode store = config.SelectSingleNode("store");

        // Without a store child, iTunes and google stay null, which makes GetStoreId return -1.
        if (store != null)
        {
            iTunes = Util.XmlString(store, "iTunes");
            google = Util.XmlString(store, "google");
        }
    }

    public int GetStoreId()
    {
        // Both IDs must be non-empty; with only one platform's ID set, no item is registered and
        // -1 is returned.
        if (!string.IsNullOrEmpty(iTunes) && !string.IsNullOrEmpty(google))
        {
            PurchaseItemInit pItem = new PurchaseItemInit();
            pItem.googleProductId = google;
            pItem.iTunesProductId = iTunes;
            // Each call builds and registers a new item, and the returned ID comes from
            // AddPurchasableItem.
            return Main.GetInstance().m_purchaseMgr.AddPurchasableItem(pItem);
        }

        return -1;
    }
}
