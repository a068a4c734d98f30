/*
 * Turns expansion cost elements into plain objects holding an expansion number, a resource tag, an
 * amount and a time, in document order.
 */
using System.Collections.Generic;

using System.Xml;
using System.Xml.Schema;

using UnityEngine;

using Pathfinding.Serialization.JsonFx;

public class ExpansionCost
{
    public int number;
    public TagEnum resource;
    public int amount;
    public float time;

    public ExpansionCost() {}

    public static List<ExpansionCost> GetManyByXml(XmlNodeList xmlNodeList)
    {
        List<ExpansionCost> list = new List<ExpansionCost>();
        foreach (XmlNode node in xmlNodeList)
        {
            ExpansionCost cost = ExpansionCost.GetByXml(node);
            list.Add(cost);
        }
        return list;
    }

    static public ExpansionCost GetByXml(XmlNode node)
    {
        // resource is read from costType and amount from costAmount, while number and time use
        // attributes of the same name.
        return new ExpansionCost()
        {
            number = Util.XmlInt(node, "number"),
            resource = Util.XmlTagEnumNoEdit(node, "costType"),
            amount = Util.XmlInt(node, "costAmount"),
            time = Util.XmlFloat(node, "time")
        };
    }
}
