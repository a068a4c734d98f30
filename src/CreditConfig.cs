/*
 * Turns credit XML nodes into name and title entries, numbering each by its position in the node
 * list.
 */
using System.Collections.Generic;
using System.Xml;

public class CreditConfig
{
	public string name;
	public string title;
	public int titleID;
	public int order;

	public CreditConfig (string name, string title, int titleID, int order)
	{
		this.name = name;
		this.title = title;
		this.titleID = titleID;
		this.order = order;
	}

	public static List<CreditConfig> GetManyByXml (XmlNodeList nodes)
	{
		List<CreditConfig> list = new List<CreditConfig> ();
		// Order starts at 1 and rises by one per node, so the third node gets order 3 whatever its
		// content.
		int count = 1;
		foreach (XmlNode pair in nodes) {
			string name = Util.XmlString (pair, "name");
			string title = Util.XmlString (pair, "title");
			int titleID = Util.XmlInt (pair, "titleID");
			list.Add (new CreditConfig (name, title, titleID, count));
			++count;
		}
		return list;
	}
}
