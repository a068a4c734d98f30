/*
 * Shows one recipe input in a slot: the item's icon, name and the player's amount against the
 * amount the recipe needs. The amount turns to the error colour when the player is short, and
 * clicking the slot opens that item's info box. The text is rebuilt on Init and each time the slot
 * is enabled.
 */
using UnityEngine;

public class CollectionSlotController : MonoBehaviour
{
		public UISprite backSprite;
		public UISprite iconSprite;
		public UILabel amountlabel;
		public UILabel titleLabel;
		public bool colorAmount;
		private TagEnum m_type;
		private int m_amountNeeded;

		/// <summary>
		/// Stores the input's tag and required amount, then renders. Each call adds another
		/// InputHandler to the object.
		/// </summary>
		public void Init(DeltaConfig input)
		{
				gameObject.SetActive(true);
				m_type = input.tag;
				m_amountNeeded = input.GetAmount();
            
				InputHandler inputHandler = gameObject.AddComponent("InputHandler") as InputHandler;
				inputHandler.OnClickEventCallback+=delegate(){
						DBG.AddEventHistory("collection_slot_info_click: " + m_type.ToString());
						WinMgr.GetInstance().ShowInfoWinTradeItem(m_type);
				};
				UpdateUI();
		}
    
		public void UpdateUI()
		{
				string name = CollectibleConfig.Get(m_type).GetDisplayName();
				titleLabel.text = name;
				int amount = Main.GetInstance().pm.GetTotalStat(m_type);
				string formattedText = string.Empty;
				// Text is "have/need". For example, owning 3 of a needed 5 shows 3/5 in the error
				// colour, while owning 5 or more shows it plain.
				if(amount < m_amountNeeded)
				{
						formattedText += string.Empty + UIMarkup.errorColor + NumericFormatter.ToDelimitedString(amount) + "/" + NumericFormatter.ToDelimitedString(m_amountNeeded);
				}else{
						formattedText += string.Empty + NumericFormatter.ToDelimitedString(amount) + "/" + NumericFormatter.ToDelimitedString(m_amountNeeded);
				}
				amountlabel.text = formattedText;
				iconSprite.SetUISpriteNameUsingXmlId(m_type.ToString());
		}
		
		public void OnEnable()
		{
				UpdateUI();
		}
}
