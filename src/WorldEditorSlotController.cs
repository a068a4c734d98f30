/*
 * Represents one placeable entity in the world editor palette. init resolves the name to a tag,
 * fills the labels, picks an icon by one of three routes and sets the click action. ResetSelected
 * and SetSelected toggle the title colour, and GetCategory lets the window filter slots by tab.
 */
using UnityEngine;

public class WorldEditorSlotController : MonoBehaviour 
{
	string m_name;
	TagEnum m_type;
	string m_category;
	
	public UILabel titleLabel;
	public UILabel idLabel;
	
	public GameObject frontWin;
	public tkUISprite frontSprite;
	
	public UISprite backSprite;
	
	public void init(string name, string category)
	{
		m_name = name;
		m_type = Tag.GetTagFromString(name);
		m_category = category;
		
		// An unknown name leaves the slot with empty labels, no icon and no click action. Its
		// category is already stored, though, so it still appears under its tab.
		if(m_type==TagEnum.NULL)
		{
			Debug.Log(name + "'s tag is NULL, ending it's world editor init call");
			return;	
		}
		
		EntityConfig entity = EntityConfig.Get(m_type);
		
		titleLabel.text = entity.GetDisplayName();
		idLabel.text = entity.tag.ToString();
		
		// Units draw their level 1 sprite through the plain NGUI path. UsesTK is left as it is
		// here, and no scaling is applied.
		if(m_category == "units")
		{
			string displayName = Util.GetUnitSpriteName(m_type, 1, string.Empty);
			
			frontSprite.SetUISpriteNameUsingXmlId( displayName);
			
			frontSprite.SetUIZPosition(-100f);
		}
		else
		{
			UIImageConfig uiImageConfig = UIImageConfig.Get(m_name);
			if (uiImageConfig != null)
			{
				// A configured tk sprite name takes priority over the plain NGUI sprite; both
				// routes shrink the icon to 35%.
				if (!string.IsNullOrEmpty(uiImageConfig.tkSpriteName))
				{
					var displayName = uiImageConfig.tkSpriteName;
					frontSprite.UsesTK = true;
					SpriteConversionMgr.GetUISprite(displayName, frontSprite);
					
					frontSprite.ScaleVertsToTransform(0.35f);
					frontSprite.SetUIZPosition(-100f);
				}
				else
				{
					frontSprite.UsesTK = false;
					frontSprite.SetUISpriteNameUsingXmlId(m_name);
					
					WinMgr.MakePixelPerfectTimesPercent(frontSprite, 0.35f);	
					frontSprite.SetUIZPosition(-100f);
				}
			}
			else
			{
				// With no UI image config, the first asset of the entity's default display state
				// is used at 65% scale. If that state is missing or empty, no icon is set.
				System.Collections.Generic.List<DisplayAssetConfig> displayConfigList = null;
				if( entity.displayConfig.states.TryGetValue("default", out displayConfigList ) && displayConfigList.Count > 0 )
				{
					DisplayAssetConfig displayConfig = displayConfigList[0];
					
					string displayName = displayConfig.assetName;
					
					frontSprite.UsesTK = true;
					SpriteConversionMgr.GetUISprite(displayName, frontSprite);
					
					float additionalScale = 0.65f;
					
					frontSprite.ScaleVertsToTransform(additionalScale);
					frontSprite.SetUIZPosition(-100f);
				}
			}
		}
				
		// On click, the window clears every slot's highlight before this slot turns green; in the
		// reverse order the clear would undo the highlight.
		GetComponent<InputHandler>().OnClickAction = ()=>{			
			Main.GetInstance().GameInput.CreateSelectedObject(m_name);
			WinMgr.GetInstance().worldEditorWin.ResetSelected();
			SetSelected();
		};
	}
	
	public void ResetSelected()
	{
		titleLabel.color = Color.white;
	}
	
	public void SetSelected()
	{
		titleLabel.color = Color.green;
	}
	
	public string GetCategory()
	{
		return m_category;
	}
}
