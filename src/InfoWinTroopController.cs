using UnityEngine;





/// <summary>
/// Holds the info button of a troop, spell, tech, recipe or blessing; each Init variant wires the
/// button to the matching info window.
/// </summary>
public class InfoWinTroopController : MonoBehaviour
{
	public GameObject infoButton;
	TagEnum m_type;
	TroopModel m_tm;
	string m_name;
	int m_level = 0;
	
	// After opening this troop/recipe/spell's infowin, one of these is passed to WinMgr.SetInfoWinCloseOverride.
	// We add these overrides because when we open this 2nd infowin, the closing of THIS infowin will still run it's normal close methods (like refreshing it's parent in a loop)
	TagEnum m_prevTag;
	EntityController m_prevEC;

	//init for when you have a TroopConfig but no TroopModel
	public void InitTroop(TagEnum type, TagEnum previousMarker, EntityController previousEC, int level = 0)
	{
		m_type = type;
		m_prevTag = previousMarker;
		m_prevEC = previousEC;
		m_level = level;

		// Each Init call adds another onClick handler and keeps the old ones, so re-initialising
		// one button opens the window more than once.
		UIEventListener.Get(infoButton).onClick+=(GameObject go)=>
		{
			Debug.Log(m_type);
			if(m_type == TagEnum.NULL) //because mage archers don't map to a TroopConfig
				return;

			WinMgr.GetInstance().ShowTroopInfoWin(TroopConfig.Get(m_type), m_level, TagEnum.NULL);

			/* the following code handles closing popups as you stack them (opening multiple popups and then closing them should revert portions of EC back to the first popup. In this case TroopInfoWin should close the lowerStat windows)
			 */

			if(m_prevTag != TagEnum.NULL)
			{
				WinMgr.GetInstance().SetInfoWinCloseOverride(m_prevTag);
			}
			if(m_prevEC != null)
			{
				WinMgr.GetInstance().SetInfoWinCloseOverride(m_prevEC);
			}
		};
	}

	//init for when you have a TroopModel and therefore know the mercType
	public void InitTroopModel(TroopModel tm, TagEnum previousMarker, EntityController previousEC)
	{
		m_tm = tm;
		m_prevTag = previousMarker;
		m_prevEC = previousEC;

		UIEventListener.Get(infoButton).onClick+=(GameObject go)=>
		{
			if(m_tm.troopType == TagEnum.NULL) //because mage archers don't map to a TroopConfig
				return;

			WinMgr.GetInstance().ShowTroopInfoWin(TroopConfig.Get(m_tm.troopType), m_tm.level, m_tm.nation);

			/* the following code handles closing popups as you stack them (opening multiple popups and then closing them should revert portions of EC back to the first popup. In this case TroopInfoWin should close the lowerStat windows)
			 */

			if(m_prevTag != TagEnum.NULL)
			{
				WinMgr.GetInstance().SetInfoWinCloseOverride(m_prevTag);
			}
			if(m_prevEC != null)
			{
				WinMgr.GetInstance().SetInfoWinCloseOverride(m_prevEC);
			}
		};
	}

	public void InitSpell(string name, TagEnum previousMarker, EntityController previousEC)
	{
		m_name = name;
		m_prevTag = previousMarker;
		m_prevEC = previousEC;

		UIEventListener.Get(infoButton).onClick+=(GameObject go)=>
		{
			// The spell level is read at click time, so the window shows the current level and not
			// the level at the time Init ran.
			TagEnum spell = Tag.GetTagFromString(m_name);
			int level = SpellMgr.instance.GetSpellLevel(spell);
			WinMgr.GetInstance().ShowSpellInfoWin(spell, level);

			/* the following code handles closing popups as you stack them (opening multiple popups and then closing them should revert portions of EC back to the first popup. In this case TroopInfoWin should close the lowerStat windows)
			 */

			if(m_prevTag != TagEnum.NULL)
			{
				WinMgr.GetInstance().SetInfoWinCloseOverride(m_prevTag);
			}
			if(m_prevEC != null)
			{
				WinMgr.GetInstance().SetInfoWinCloseOverride(m_prevEC);
			}
		};
	}

	public void InitTech(string recipe, EntityController ec)
	{
		m_name = recipe;
		m_prevEC = ec;

		UIEventListener.Get(infoButton).onClick+=(GameObject go)=>
		{
			// Uses the captured ec, not m_prevEC; a later change to m_prevEC does not affect this
			// handler.
			WinMgr.GetInstance().ShowTechInfoWin(ec.GetTech(m_name));
		};
	}

	public void InitRecipe(string recipe, EntityController ec)
	{
		m_name = recipe;
		m_prevEC = ec;

		UIEventListener.Get(infoButton).onClick+=(GameObject go)=>
		{
			// Throws if the recipe name is not a key of the entity's recipe dictionary at click
			// time.
			RecipeConfig r = m_prevEC.GetRecipes()[m_name];
			WinMgr.GetInstance().ShowRecipeInfoWin(r);
		};
	}

	public void InitBlessing(TagEnum blessing, EntityController ec = null)
	{
		m_type = blessing;
		m_prevEC = ec;

		UIEventListener.Get(infoButton).onClick+=(GameObject go)=>
		{
			WinMgr.GetInstance().ShowBlessingInfoWin(m_type);
		};
	}

	// For spells in hero empower win
	public void InitSpell(string name, int spellLevel)
	{
		m_name = name;
		m_level = spellLevel;

		UIEventListener.Get(infoButton).onClick+=(GameObject go)=>
		{
			WinMgr.GetInstance().ShowSpellInfoWin(Tag.GetTagFromString(m_name), m_level);
		};
	}
}
