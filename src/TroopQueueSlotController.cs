/*
 * Displays one troop-queue bucket and lets its remove button sell one troop of that type. The sale
 * happens once per click, or repeatedly while the button is held, through the attached
 * ButtonRepeater. TrainTroopsWinController sets amount and troopName before calling UpdateUI.
 */
using UnityEngine;

public class TroopQueueSlotController : MonoBehaviour {
	
	public UILabel amountLabel;
	public int amount = 0;
	public UISprite itemSprite;
	public float time = 0;
	public TagEnum troopName;
	public int bucketIndex;
	public int timeLeft;
	
	public GameObject removeButton;
	private UIEventListener.VoidDelegate m_onClick;
	private ButtonRepeater m_repeater;
	public void Init(TrainTroopsWinController winController)
	{
		// Finds the troop slot by the enum name of troopName, sells one troop, then refreshes the
		// queue panel and the limit message.
		m_onClick = delegate (GameObject go) {
			winController.FindTroopSlotController(troopName.ToString()).SellTroop();
			winController.UpdateQueueWin();
			winController.UpdateMessageWin();
		};

		UIEventListener.Get(removeButton).onClick += m_onClick;
		m_repeater = removeButton.GetComponent<ButtonRepeater>();
	}

	public void Update()
	{
		// While the button is held and repeat clicks are allowed, this fires the same handler each
		// time the repeater reports it is ready.
		if ((m_repeater != null) && m_repeater.IsPressed() && RailsMgr.Instance.CanHoldRepeatClick()) {
			if (m_repeater.IsClickReady()) {
				m_repeater.RegisterClick();
				m_onClick(this.gameObject);
			}
		}
	}

	public void OnDisable()
	{
		// Clears the repeater's pressed state, so it is not still pressed when the slot is shown
		// again.
		if (m_repeater) {
			m_repeater.OnPress(false);
		}
	}
	
	public void UpdateUI()
	{
		amountLabel.text = "[x]" + amount.ToString();
		int lvl = Main.GetInstance().pm.GetTroopLevel(troopName);
		string iconName = Util.GetUnitSpriteName(troopName, lvl);
		itemSprite.SetUISpriteNameUsingXmlId(iconName);
		WinMgr.MakePixelPerfectTimesPercent(itemSprite, .9f);
	}
}
