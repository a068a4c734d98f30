/*
 * Fills a details label according to a tag. XP shows level and experience progress, campaign tags
 * show flavor text, InfoWin shows the info window's more-info text, and BuildersWin lists busy
 * citizen jobs. SetLabelTag takes the tag directly, while SetLabel parses it from the container's
 * name. SetLabel sets shouldUpdate for BuildersWin only, and FixedUpdate then keeps rebuilding the
 * citizen list. Enabling the object clears the text, and disabling it resets isShown.
 */
using UnityEngine;

public class DetailsWinController : MonoBehaviour
{
	public UILabel detailsLabel;
	public UITweener detailsTween;
	
	public bool isShown = false;

	public void OnEnable()
	{
		detailsLabel.text = "";
	}
	
	public void OnDisable()
	{
		isShown = false;
	}
	
	public void SetLabelTag(TagEnum labelTag)
	{
		switch(labelTag)
		{
		case TagEnum.XP:
			SetNation();
			break;
		case TagEnum.ancient:
		case TagEnum.bronzeWEST:
		case TagEnum.iron:
		case TagEnum.classicalChina:
		case TagEnum.medieval:
		case TagEnum.mongol_invasion:
			SetCampaign(labelTag);
			break;
		case TagEnum.InfoWin:
			SetObject();
			break;
		case TagEnum.BuildersWin:
			SetCitizens();
			break;
		}
	}

	public void SetLabel()
	{
		// Without a container nothing changes, and shouldUpdate keeps its previous value.
		if(container == null)
			return;
		
		// Cleared first so that only BuildersWin keeps the periodic refresh.
		shouldUpdate = false;
			
		TagEnum label = Tag.GetTagFromString(container.name);
		
		switch(label)
		{
		case TagEnum.XP:
			SetNation();
			break;
		case TagEnum.ancient:
		case TagEnum.bronzeWEST:
		case TagEnum.iron:
		case TagEnum.classicalChina:
		case TagEnum.medieval:
			SetCampaign();
			break;
		case TagEnum.InfoWin:
			SetObject();
			break;
		case TagEnum.BuildersWin:
			shouldUpdate = true;
			SetCitizens();
			break;
		}
	}
	
	private void SetNation()
	{
		// A - (A - B) reduces to GetXPTowardsNextLevel; for example 1000 - (1000 - 250) = 250.
		// This value is shown over the level's XP requirement.
		int xptowardsnextlevel = Main.GetInstance().pm.GetXPForNextLevel() - (Main.GetInstance().pm.GetXPForNextLevel() - Main.GetInstance().pm.GetXPTowardsNextLevel());
		
		detailsLabel.text = "";
		detailsLabel.text += Main.GetInstance().miscMessagesMgr.GetWithLoc("xp_experience_level") + ": " + Main.GetInstance().pm.GetLevel();
		detailsLabel.text += "\n \n";
		detailsLabel.text += Main.GetInstance().miscMessagesMgr.GetWithLoc("xp_to_next_level") + ": ";
		detailsLabel.text += "\n";
		detailsLabel.text += NumericFormatter.ToDelimitedString(xptowardsnextlevel) + " / " + NumericFormatter.ToDelimitedString(Main.GetInstance().pm.GetXPForNextLevel());
		detailsLabel.text += "\n \n";
		detailsLabel.text += Main.GetInstance().miscMessagesMgr.GetWithLoc("xp_desc");
	}
	
	public GameObject container;
	
	private void SetCampaign()
	{
		// The lookup key is the container name, the same string that SetLabel parsed into a tag.
		detailsLabel.text = (Main.GetInstance().flavorText.GetWithLoc(container.name));
	}

	private void SetCampaign(TagEnum labelTag)
	{
		// The key is the enum member's name; for example TagEnum.medieval looks up "medieval".
		detailsLabel.text = (Main.GetInstance().flavorText.GetWithLoc(labelTag.ToString()));
	}
	
	private void SetExpansion()
	{
		detailsLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("clear_expansion");
	}
	
	private void SetObject()
	{
		detailsLabel.text = Main.GetInstance().flavorText.GetWithLoc(WinMgr.GetInstance().GetMoreInfoKey());
	}
	
	private void SetCitizens()
	{
		string citizensHelp = Main.GetInstance().miscMessagesMgr.GetWithLoc("hud_citizens_help");
		// The default help text stays only when no consumer jobs exist. Otherwise each job source
		// gets a line with its group size and remaining time.
		if(Main.GetInstance().citizenManager.GetCitizenConsumerJobs().Count > 0)
		{
			citizensHelp = "";
			
			int busyWorkerType = 0;

			foreach(EntityController type in Main.GetInstance().citizenManager.GetCitizenConsumerJobs().Keys)
			{
				int groupNumber = Main.GetInstance().citizenManager.GetCitizenConsumerJobs()[type].Count;
				citizensHelp += type.GetDisplayName() + " (" + groupNumber + ")";
				// Huntable sources show a time only while harvesting; all other sources always
				// show their job time.
				if(type.HasTag(TagEnum.huntable))
				{
					if(type.GetJobType() == "HARVESTING")
						citizensHelp += " - " + UIMarkup.GetTimeString(type.GetHarvestTimeLeft());
				}
				else
				{
					citizensHelp += " - " + UIMarkup.GetTimeString(type.GetJobTimeLeft());
				}

				busyWorkerType++;

				// Puts a newline between entries but not after the last one, so 3 sources give 2
				// newlines.
				if(busyWorkerType < Main.GetInstance().citizenManager.GetCitizenConsumerJobs().Keys.Count)
				{
					citizensHelp += "\n";
				}
			}
		}			
		detailsLabel.text = citizensHelp;
	}

	bool shouldUpdate = false;

	/// <summary>
	/// Rebuilds the citizen text each physics step while shouldUpdate is set and the container
	/// still names BuildersWin.
	/// </summary>
	public void FixedUpdate()
	{
		if(shouldUpdate)
		{
			if(container == null)
				return;
			
			TagEnum label = Tag.GetTagFromString(container.name);
			if(label == TagEnum.BuildersWin)
				SetCitizens();
		}
	}
}
