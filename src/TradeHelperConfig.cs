/*
 * Reads a building's trade recipes from XML into a dictionary keyed by recipe name. Each recipe
 * carries a level range, a delivery time, a prerequisite tag, per-level costs and lists of input
 * and output resources.
 */
using System.Collections.Generic;
using System.Xml;

public class RecipeLevelCostConfig
{
    public int id;
    public TagEnum resourceKey;
    public int amount;
    public double time;
}

public class RecipeConfig
{
    public string name;
    public string displayName;
    public string description;
    public int displayNameID;
    public int minLevel;
    public int maxLevel;
    public double deliveryTime;
    public TagEnum prereq;

    public List<RecipeLevelCostConfig> levelCosts;
    public List<DeltaConfig> inputs;
    public List<DeltaConfig> outputs;

    public static RecipeConfig GetByXml(XmlNode node)
    {
        RecipeConfig result = new RecipeConfig();
        result.name = Util.XmlString(node, "name");
        result.displayNameID = Util.XmlInt(node, "displayNameID");
        result.displayName = Util.XmlString(node, "displayName");
        result.minLevel = Util.XmlInt(node, "minLevel");
        result.maxLevel = Util.XmlInt(node, "maxLevel");
        result.deliveryTime = Util.XmlDouble(node, "deliveryTime");
        result.prereq = Util.XmlTagEnumNoEdit(node, "prereq");

        result.levelCosts = new List<RecipeLevelCostConfig>();
        // Each levelCosts/level child becomes one RecipeLevelCostConfig in document order. The
        // list is empty, not null, when there are none.
        foreach(XmlNode n in node.SelectNodes("levelCosts/level"))
        {
            RecipeLevelCostConfig r = new RecipeLevelCostConfig();
            r.id = Util.XmlInt(n, "id");
            r.resourceKey = Util.XmlTagEnumNoEdit(n, "resourceKey");
            r.amount= Util.XmlInt(n, "amount");
            r.time= Util.XmlDouble(n, "time");
            result.levelCosts.Add(r);
        }

        // Inputs and outputs are parsed by DeltaConfig.GetManyByXml from inputs/input and
        // outputs/output.
        result.inputs = DeltaConfig.GetManyByXml(node.SelectNodes("inputs/input"));
        result.outputs = DeltaConfig.GetManyByXml(node.SelectNodes("outputs/output"));

        return result;
    }

    /// <summary>
    /// Recipes are stored with the indexer rather than Add, so a repeated name quietly keeps only
    /// the later recipe instead of throwing.
    /// </summary>
    public static Dictionary<string,RecipeConfig> GetManyByXml(XmlNodeList nodes)
    {
        Dictionary<string,RecipeConfig> recipeList = new Dictionary<string,RecipeConfig>();

        foreach(XmlNode n in nodes)
        {
            RecipeConfig recipe = RecipeConfig.GetByXml(n);
            recipeList[recipe.name] = recipe;
        }

        return recipeList;
    }
}



public class TradeHelperConfig
{
    public Dictionary<string,RecipeConfig> recipes;


    public TradeHelperConfig(XmlNode config)
    {
        // Only direct recipe children of the helper node are read.
        recipes = RecipeConfig.GetManyByXml(config.SelectNodes("recipe"));
    }
}
