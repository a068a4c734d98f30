/*
 * Applies a signed list of XML edits from a variant document to a source document. Apply first has
 * IsValid recompute an MD5 signature over every Change element and compare it with the Variant's
 * signature attribute. Only when they match does it walk the Change elements in document order.
 * For each one it sets an attribute value, appends an imported child, or removes a node in the
 * source, addressed by its xpath. Edits change the source in place, so each later xpath is
 * evaluated against the result of the earlier ones.
 */
using System.Xml;
using System.Text;
using System.Security.Cryptography;

public static class ABPatcher
{
	/// <summary>
	/// One hasher, shared by every signature check.
	/// </summary>
	private static readonly MD5 MD5 = MD5.Create ();

	public static void Apply(XmlDocument xml, XmlDocument source)
	{
		if (IsValid(xml))
		{
			XmlNodeList changes = xml.SelectNodes("/Variant/Change");
			DBG.Assert(changes!=null, string.Empty);
			foreach(XmlNode change in changes)
			{
				DBG.Assert(change.Attributes!=null, string.Empty);
				DBG.Assert(change.Attributes["xpath"]!=null, string.Empty);
				DBG.Assert(change.Attributes["action"]!=null, string.Empty);
				string xpath = change.Attributes["xpath"].Value;
				string action = change.Attributes["action"].Value;
				// An action value other than modify, add or remove matches no branch, and that
				// change is skipped without a log.
				if (action == "modify")
				{
					// The xpath must select an attribute, such as one ending in "/@cost". An
					// element selection fails the cast, gives null and logs a warning instead.
					XmlAttribute n = source.SelectSingleNode(xpath) as XmlAttribute;
					string value = change.Attributes["value"].Value;
					if (n != null && value != null)
					{
						n.Value = value;
					}
					else 
					{
						DBG.Log(string.Format("{0} is not an attribute.", xpath), DBG.LogSeverity.WARN);
					}
				}
				else if (action == "add")
				{
					XmlNode n = source.SelectSingleNode(xpath);
					// Only the first child of the Change element is appended; any further children
					// are not used.
					XmlNode toAppend = change.FirstChild;
					if (n != null && toAppend != null)
					{
						// Import the node from the original variant.
						XmlNode imported = n.OwnerDocument.ImportNode(toAppend, true);
						n.AppendChild(imported);
					}
					else 
					{
						DBG.Log(string.Format("{0} is not a node.", xpath), DBG.LogSeverity.WARN);
					}
				}
				else if (action == "remove")
				{
					XmlNode n = source.SelectSingleNode(xpath);
					if (n != null)
					{
						n.ParentNode.RemoveChild(n);
					}
					else 
					{
						DBG.Log(string.Format("{0} is not a node.", xpath), DBG.LogSeverity.WARN);
					}
				}
			}
		}
	}

	private static bool IsValid(XmlDocument xml)
	{
		XmlNode variant = xml.SelectSingleNode("/Variant");
		XmlNodeList changes = xml.SelectNodes("/Variant/Change");
		XmlAttribute signatureAttr = null;
		// The checks short-circuit, so signatureAttr is assigned only once the Variant element and
		// its attribute collection exist.
		if (variant == null || changes == null || variant.Attributes == null || (signatureAttr = variant.Attributes["signature"]) == null)
		{
			DBG.Log(string.Format("{0} is improperly formatted", xml.OuterXml));
			return false;
		}
		string expectedSignature = signatureAttr.Value;
		StringBuilder sb = new StringBuilder();
		foreach (XmlNode change in changes)
		{
			XmlAttribute xpathAttr, actionAttr, valueAttr;
			// Every Change must carry xpath, action and value, even for add and remove, whose
			// value Apply never reads. One missing attribute rejects the whole document.
			if (change.Attributes == null || (xpathAttr = change.Attributes["xpath"]) == null || (actionAttr = change.Attributes["action"]) == null || (valueAttr = change.Attributes["value"]) == null)
			{
				DBG.Log(string.Format("A node in {0} is missing an xpath, action or value attribute.", xml.OuterXml));
				return false;
			}
			string action = actionAttr.Value;
			string xpath = xpathAttr.Value;
			string value = valueAttr.Value;
			string toAdd = change.InnerXml;
			// Each change adds its action, xpath, value and inner XML, separated by fixed
			// delimiter strings. The hash therefore depends on the order and content of every
			// change, and any whitespace difference inside a change alters it.
			sb.AppendFormat("CALLALIO{0}BHG{1}CALLALIO{2}BHG{3}CALLALIO", action, xpath, value, toAdd);
		}
		byte[] hash = MD5.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
		sb = new StringBuilder();
		foreach (byte b in hash)
		{
			// "x2" writes two lowercase hex digits per byte, so the 16-byte hash becomes 32
			// characters. The comparison below is case-sensitive, so the stored signature must be
			// lowercase too.
			sb.Append(b.ToString("x2"));
		}
		string hexSignature = sb.ToString();
		if (hexSignature != expectedSignature)
		{
			DBG.Log(string.Format("WARNING: DETECTED CLIENT-SIDE MODIFICATION OF EXPERIMENT."), DBG.LogSeverity.WARN);
		}
		return hexSignature == expectedSignature;
	}
}
