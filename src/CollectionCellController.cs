/*
 * Shows one collectible in the collections window: its icon, name and the player's amount. The
 * amount is highlighted once it reaches the shared collectible cap, and clicking the cell opens
 * that item's info box.
 */
using UnityEngine;

public class CollectionCellController : MonoBehaviour
{
		public UISprite iconSprite;
		public UILabel amountlabel;
		public UILabel nameLabel;
		private TagEnum m_type;

		/// <summary>
		/// Activates the cell, records its type and attaches a click handler. Each call adds
		/// another InputHandler, so calling Init twice on the same cell gives two click responses.
		/// </summary>
		public void Init(TagEnum type)
		{
				gameObject.SetActive(true);
				m_type = type;
				InputHandler inputHandler = gameObject.AddComponent("InputHandler") as InputHandler;
				inputHandler.OnClickEventCallback+=delegate(){
						DBG.AddEventHistory("collection_cell_info_click");
						// Closes any open trade info boxes before opening the info box for this
						// item.
						WinMgr.GetInstance().HideTradeWinInfoBoxes();
						WinMgr.GetInstance().ShowInfoWinTradeItem(m_type);
				};
				UpdateUI();
		}

		public void UpdateUI()
		{
				int amount = Main.GetInstance().pm.GetTotalStat(m_type);
				// The cap is the player's max for COLLECTIBLES as a whole, not a per-item max. For
				// example, with a cap of 50, an amount of 50 or more is shown in the colour tag
				// while 49 is not.
				int max = Main.GetInstance().pm.GetTotalMaxStat(TagEnum.COLLECTIBLES);
				string formattedText = string.Empty;
				formattedText += amount;
				if(amount >= max){
						amountlabel.text = "[FFCC04]" + formattedText;
				}else{
						amountlabel.text = formattedText;
				}
				nameLabel.text = CollectibleConfig.Get(m_type).GetDisplayName();
			
				iconSprite.SetUISpriteNameUsingXmlId(m_type.ToString());
		}

		public void OnEnable()
		{
				
		}
}
