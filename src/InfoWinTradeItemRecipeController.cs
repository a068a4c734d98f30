/*
 * Fills one recipe row with its title, reward icon, building-level requirement and one
 * CollectionSlotController per recipe input, cloned from a slot template inside the row. Init
 * stores the recipe and its source, builds the slots and wires the info button. UpdateUI re-reads
 * the localized text and refreshes every slot, and it also runs on each enable.
 */
using UnityEngine;
using System.Collections.Generic;

public class InfoWinTradeItemRecipeController : MonoBehaviour
{
	public UILabel titleLabel;
	public UISprite rewardSprite;
	public UIGrid grid;
	public GameObject collectionSlot;
	public UILabel sourceLabel;

	public GameObject infoButton;

	RecipeConfig m_recipe;
	TagEnum m_recipeSource;
	List<CollectionSlotController> m_slotControllers;

	public void Init(RecipeConfig recipe, TagEnum recipeSource)
	{
		m_recipe = recipe;
		m_recipeSource = recipeSource;
	
		// Hides this row's own slot template so that only the clones appear in the grid.
		Util.Parent(collectionSlot.gameObject, gameObject);
		collectionSlot.gameObject.SetActive(false);

		m_slotControllers = new List<CollectionSlotController>();
		foreach(DeltaConfig d in recipe.inputs)
		{
			GameObject cellGO = NGUITools.AddChild(grid.gameObject, collectionSlot.gameObject);
			CollectionSlotController csc = cellGO.GetComponent<CollectionSlotController>();
			m_slotControllers.Add(csc);
			csc.Init(d);
		}
		grid.repositionNow = true;

		// for troops, the info button shows troop info if the output is a mercenary
		InputHandler inputHandler = infoButton.AddComponent("InputHandler") as InputHandler;
		inputHandler.OnClickEventCallback += 
		delegate {
			if (m_recipe.outputs[0].type == TagEnum.MERCENARY) 
			{
				WinMgr.GetInstance().ShowTroopInfoWin(TroopConfig.Get(Tag.GetTagFromString(m_recipe.outputs[0].tag.ToString())), 0, TagEnum.NULL);
			}
			else 
			{
				WinMgr.GetInstance().ShowRecipeInfoWin(m_recipe);
			}
		};

		// The row is cloned from a hidden template, so it starts inactive. Activating it fires
		// OnEnable, which calls UpdateUI, so m_recipe and m_slotControllers must already be set by
		// this point.
		gameObject.SetActive(true);
		UpdateUI();
	}

	public void OnEnable()
	{
		UpdateUI();
	}

	public void UpdateUI()
	{	
		titleLabel.text = LocMgr.instance.Get (m_recipe.displayName, m_recipe.displayNameID);
		if (m_recipe.outputs.Count > 0)
		{
			rewardSprite.SetUISpriteNameUsingXmlId(m_recipe.outputs[0].tag.ToString(), false);
			WinMgr.MakePixelPerfectTimesPercent(rewardSprite, 0.8f);
		}
		// m_recipeSource names the entity that offers the recipe; the label combines its display
		// name with the recipe's minLevel.
		EntityConfig config = EntityConfig.Get(m_recipeSource);
		sourceLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_building_level_required"), m_recipe.minLevel, config.GetDisplayName());

		foreach(CollectionSlotController s in m_slotControllers)
		{
			s.UpdateUI();
		}
	}
}
