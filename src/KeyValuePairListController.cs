/*
 * Renders a list of string pairs as title/value rows cloned from a hidden template. Init hides the
 * template once, and each SetData call replaces every row.
 */
using UnityEngine;
using System.Collections.Generic;

public class KeyValuePairListController : MonoBehaviour 
{
	public GameObject kvpGrid;
	public GameObject kvpSlot;
	
	private List<KeyValuePair<string, string>> m_kvpList;
	
	public void Init()
	{
		Util.Parent(kvpSlot.gameObject, gameObject);
		kvpSlot.gameObject.SetActive(false);
	}
	
	public void SetData(List<KeyValuePair<string, string>> kvpList)
	{
		m_kvpList = kvpList;
		
		//populate list

		Util.DestroyChildren(kvpGrid.gameObject, true);
		
		foreach(KeyValuePair<string,string> kvp in m_kvpList)
		{
			GameObject row = NGUITools.AddChild(kvpGrid,kvpSlot);
			// Each row must contain children named TitleLabel and ValueLabel that carry UILabel
			// components. Clones of the inactive template start out inactive, hence the SetActive
			// below.
			UILabel titlelabel = row.transform.FindChild("TitleLabel").GetComponent<UILabel>();
			UILabel valueLabel = row.transform.FindChild("ValueLabel").GetComponent<UILabel>();
			titlelabel.text = kvp.Key;
			valueLabel.text = kvp.Value;
			row.SetActive(true);
		}
		kvpGrid.GetComponent<UIGrid>().repositionNow = true;
	}
}
