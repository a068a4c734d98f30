/*
 * Shows a modal info window for one tradeable collectible: its name, icon, description and a
 * scrolling list of every recipe that takes it as an input. Init must run once first to hide the
 * row template, set the fixed labels and set up the modal close button. SetTradeItem can then run
 * again and again, each time dropping the earlier rows and cloning one
 * InfoWinTradeItemRecipeController per recipe. OnEnable and OnDisable keep WinMgr's opened-window
 * list in step with whether the window is visible.
 */
using UnityEngine;
using System.Collections.Generic;

public class InfoWinTradeItemController : MonoBehaviour 
{
	public UILabel titleLabel;
	public tkUISprite iconSprite;
	public GameObject closeButton;
	public UILabel bodyLabel;
	public UIGrid recipeBucket;
	public UIScrollView scrollView;
	public GameObject recipeRow;
	public UILabel useLabel;
	public UILabel costLabel;

	List<InfoWinTradeItemRecipeController> m_rowControllers;
	
	private EntityController ec;

	public void Init()
	{
		Util.Parent(recipeRow.gameObject, gameObject);
		recipeRow.gameObject.SetActive(false);
		
		useLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("trade_item_use");
		costLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("trade_item_cost");

		WinMgr.ModalInitHelper(gameObject, closeButton, null);
	}

	public void SetTradeItem(TagEnum collectibleName)
	{
		CollectibleConfig collectible = CollectibleConfig.Get(collectibleName);
		titleLabel.text = collectible.GetDisplayName();
		iconSprite.gameObject.SetActive(true);
		iconSprite.UsesTK = false;
		iconSprite.SetUISpriteNameUsingXmlId(collectible.tag.ToString(), false);
		WinMgr.MakePixelPerfectTimesPercent(iconSprite, 1.3f);

		bodyLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("trade_item_helper_desc"), UIMarkup.GetResourceTextIcon(collectible.tag), collectible.GetDescription()); 

		// Clears the rows of any earlier item before rebuilding. m_rowControllers is replaced
		// rather than appended to, so it only tracks the current rows.
		Util.DestroyChildren(recipeBucket.gameObject, false);
		m_rowControllers = new List<InfoWinTradeItemRecipeController>();

		List< KeyValuePair<TagEnum, RecipeConfig> > recipes = Util.GetRecipesContaining(collectibleName);

		//create recipe with gameobject
		foreach (KeyValuePair<TagEnum, RecipeConfig> s in recipes)
		{
			// Each entry's key goes to the row as recipeSource, which the row shows as the
			// building whose level is required.
			GameObject recipeRowGO = NGUITools.AddChild(recipeBucket.gameObject, recipeRow.gameObject);
			InfoWinTradeItemRecipeController recipe = recipeRowGO.GetComponent<InfoWinTradeItemRecipeController>();
			m_rowControllers.Add(recipe);
			recipe.Init(s.Value, s.Key);
		}
		// The grid lays out the new rows, and the scroll view returns to its start so the view is
		// not left offset by an earlier, longer list.
		recipeBucket.repositionNow = true;
		scrollView.ResetPosition();
	}

	void OnEnable()
	{
		WinMgr.GetInstance().AddOpenedWindow(gameObject);
	}
					
	void OnDisable()	
	{
		WinMgr.GetInstance().RemoveOpenedWindow(gameObject);
	}
}
