/*
 * Sets up one credits row. A non-empty name shows only the name label; otherwise a non-empty desc
 * shows the description, left blank for "space" or localized by desc and descID. The order field
 * drives sorting.
 */
using UnityEngine;

public class CreditsSlotController : MonoBehaviour
{
	public UILabel nameLabel;
	public UILabel descLabel;
	public int order;
	
	// Use this for initialization
	public void Init(string name, string desc, int descID, int order)
	{
		this.order = order;
		
		nameLabel.gameObject.SetActive(false);
		descLabel.gameObject.SetActive(false);

		if (!string.IsNullOrEmpty(name))
		{
			nameLabel.text = name;
			nameLabel.gameObject.SetActive(true);
		}
		else if (!string.IsNullOrEmpty(desc))
		{
			if (desc == "space")
			{
				descLabel.text = string.Empty;
			}
			else
			{
				descLabel.text = LocMgr.instance.Get(desc, descID);
			}
			descLabel.gameObject.SetActive(true);
		}
	}

}
