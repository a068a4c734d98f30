using UnityEngine;

/// <summary>
/// One shop slot for a spell in a spell factory. An invalid slot hides all of its content. An
/// enabled slot is one whose spell is unlocked in that factory.
/// </summary>
public class TrainSpellsSlotController : MonoBehaviour
{
	public UILabel costLabel;											//reference to the label for the cost
	public UILabel reqLabel;
	public UILabel itemLabel;
	public UILabel levelLabel;
	public UISprite itemSprite;
	public UISprite backSprite;											//reference to the background sprite of the slot
	public GameObject buyButton;										//reference to the buy button
	public UISprite buyFrame;
	public GameObject infoButton;										//for info						
	public UISprite infoSprite;
	public GameObject lockSprite;										// reference to big lock gameObject
	public UISprite titlebackingSprite;
	public UISprite levelbackingSprite;
	private string m_name;												//name of the spell on the slot
	private TagEnum m_type = TagEnum.NULL;
	private bool m_enabled = true;										// is slot going to be enabled or disabled
	private TagEnum m_costType;
	private int m_costAmount;											//cost amount to upgrade

	private bool m_valid;												//is slot being used or not
	private EntityController m_spellFactory;							//the spell factory this slot belongs to

	private ButtonRepeater m_buyRepeater;								//reference to ButtonRepeater of gameObject

	// Use this for initialization
	public void Init()
	{
		// Handlers are added and never removed, so Init should run once per slot.
		UIEventListener.Get(infoButton).onClick += (GameObject go) => {
			DBG.AddEventHistory("train_spells_info");
			int level = SpellMgr.instance.GetSpellLevel(m_type);												// get level of spell
			WinMgr.GetInstance().ShowSpellInfoWin(m_type, level);												// show info window of spell by type using its level above
		};

		m_buyRepeater = buyButton.GetComponent<ButtonRepeater>();
		UIEventListener.Get(buyButton).onClick += (GameObject go) => {
			DBG.AddEventHistory("train_spells_buy");
			TryToBuySpell();
		};
	}					
						
	// name = xml name = tag name
	public void SetSpell(string name, EntityController spellFactory) {
		m_name = name;
		buyButton.name = name;
		m_type = Tag.GetTagFromString(name);
		m_spellFactory = spellFactory;			// set reference of EntityController
		m_valid = true;
		m_costType = SpellMgr.instance.GetBuildCostKey(m_type);									// set references needed for query
		// Cost is read once here, so a price change only shows up on the next SetSpell.
		m_costAmount = SpellMgr.instance.GetBuildCostAmount(m_type);

		itemSprite.SetUISpriteNameUsingXmlId(m_name);															// set name of UISprite to xml
		WinMgr.MakePixelPerfectTimesPercent(itemSprite, 1.55f);													// set it to pixel perfect
		UpdateUI();																								// update UI elements such as the items sprite, lock, etc	
	}

	public void OnOpen() {
		UpdateUI();																// make sure things display right every time we open the window
	}

	public void TryToBuySpell() {
		if (!m_valid) {
			return;
		}
		// Checks run in order: queue capacity, then unlock, then affordability, and each failure
		// shows its own message.
		if (AtQueueMax()) {
			GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_object_limit"));
			return;
		}
		if (!SpellUnlocked()) {
			int requiredLevel = Util.GetTroopFactoryRequirement(m_name, m_spellFactory);
			GlobalMessage.Add(string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_building_level_required"), requiredLevel, m_spellFactory.GetDisplayName()));
			return;
		}
		Main main = Main.GetInstance();
		int haveAmount = main.pm.GetTotalStat(m_costType);
		// Both conditions compare the same amount. A shortfall opens a popup to buy exactly the
		// missing resource.
		if (main.pm.GetTotalStat(m_costType) < GetSpellCostAmount() && haveAmount < GetSpellCostAmount())
		{
			int neededAmount = GetSpellCostAmount() - haveAmount;
			// RefreshAllSlots is passed as the callback that runs after the resource buy.
			WinMgr.GetInstance().ShowResourceBuyPopup(neededAmount, m_costType, "spells", m_name, SpellMgr.instance.GetSpellLevel(m_type), RefreshAllSlots);
		}
		else if (m_enabled)
		{
			BuySpell();
			UpdateUI();
		}
	}

	// Update is called once per frame
	void Update () {
		// Holding the buy button repeats purchases at the repeater's click rate while the rails
		// manager allows hold repeats.
		if (m_buyRepeater != null && m_buyRepeater.IsPressed() && RailsMgr.Instance.CanHoldRepeatClick() && m_buyRepeater.IsClickReady()) {
			m_buyRepeater.RegisterClick();
			TryToBuySpell();
		}
	}

	// Update various aspects of the slot's UI  
	public void UpdateUI() {
		// The lock sprite is switched on together with the other parts here, and the enabled
		// branch below then turns it off again.
		NGUITools.SetActive(itemSprite.gameObject, m_valid);
		NGUITools.SetActive(buyButton, m_valid);
		NGUITools.SetActive(infoButton.gameObject, m_valid);
		NGUITools.SetActive(reqLabel.gameObject, m_valid);
		NGUITools.SetActive(itemLabel.gameObject, m_valid);
		NGUITools.SetActive(levelLabel.gameObject, m_valid);
		NGUITools.SetActive(lockSprite, m_valid);
		if (!m_valid) {
			return;
		}
		if (m_enabled) {
			backSprite.color = new Color(1,0.45F,1,1);
			infoSprite.color = new Color32(255, 164, 137, 255);
			backSprite.spriteName = "buildingBackground";
			itemSprite.color = Color.white;
			reqLabel.gameObject.SetActive(false);
			itemLabel.gameObject.SetActive(true);
			levelLabel.gameObject.SetActive(true);
			levelLabel.color = new Color32(255, 252, 215, 255);
			itemLabel.color = new Color32(255, 255, 255, 255);
			buyButton.SetActive(true);
			lockSprite.SetActive(false);
			levelbackingSprite.gameObject.SetActive(true);
			titlebackingSprite.gameObject.SetActive(true);
			itemLabel.text = SpellMgr.instance.GetDisplayName(m_type);
			levelLabel.text = SpellMgr.instance.GetDisplayLevel(m_type);
		} else {
			backSprite.color = Color.white;
			backSprite.spriteName = "buildingBackgroundDEAD";
			itemSprite.color = new Color(0.5f, 0.5f, 0.5f, 0.5f);
			infoSprite.color = new Color32(180, 180, 180, 255);
			reqLabel.gameObject.SetActive(true);
			itemLabel.gameObject.SetActive(true);
			levelLabel.color = new Color32(180, 180, 180, 255);
			itemLabel.color = new Color32(180, 180, 180, 255);
			levelLabel.gameObject.SetActive(true);
			levelbackingSprite.gameObject.SetActive(false);
			titlebackingSprite.gameObject.SetActive(false);
			int requiredLevel = Util.GetTroopFactoryRequirement(m_name, m_spellFactory);
			reqLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_building_level_required"), requiredLevel, m_spellFactory.GetDisplayName());
			buyButton.SetActive(false);
			lockSprite.SetActive(true);
		}
		
		string costText = "";
		costText = NumericFormatter.ToDelimitedString(GetSpellCostAmount()) + "" + UIMarkup.GetResourceTextIcon(m_costType);
		// The cost is tinted with the error color when the player's total is below the price.
		if (Main.GetInstance().pm.GetTotalStat(m_costType) < GetSpellCostAmount()) {
			costLabel.text = UIMarkup.errorColor + costText;
		} else {
			costLabel.text = costText;
		}
	}

	public void SetEnabled(bool enabled) {
		// Skips the rebuild when the state is unchanged, because FixedUpdate calls this every
		// tick.
		if (m_enabled == enabled) {
			return;
		}
		m_enabled = enabled;
		UpdateUI();
	}

	public void OnDisable() {
		if (m_buyRepeater) {
			// Releases the press so the held button does not stay down and keep repeating after
			// the slot is hidden.
			m_buyRepeater.OnPress(false);
		}
	}

	public void SetValid(bool valid) {
		m_valid = valid;
		if (!m_valid) {
			// An invalid slot is also forced to disabled.
			m_enabled = false;
		}
		UpdateUI();
	}
	
	public void FixedUpdate()
	{
		if (!m_valid) {
			return;
		}

		SetEnabled(SpellUnlocked());
	}
	
	private bool CanAfford() {
		return (Main.GetInstance().pm.GetTotalStat(m_costType) >= GetSpellCostAmount());
	}

	private bool SpellUnlocked() {
		return m_spellFactory.IsSpellUnlocked(m_type);
	}
	
	private bool AtQueueMax() {
		// Counts spells already owned plus spells queued in this factory against this factory's
		// capacity.
		return SpellMgr.instance.GetTotalSpellCount() + m_spellFactory.GetEnqueuedSpellCount() >= m_spellFactory.GetQueueCapacity();
	}

	public string GetSpellName() {
		return m_name;
	}

	public TagEnum GetSpellType() {
		return m_type;
	}
	
	public int GetSpellCostAmount() {
		return m_costAmount;
	}

	public void BuySpell() {
		int resource = m_spellFactory.pm.GetTotalStat(m_costType);
		int resourceMax = m_spellFactory.pm.GetTotalMaxStat(m_costType);
		Analytics.Platform.SpendEvent("buy", "spells", "", m_costType, GetSpellCostAmount(), Tag.GetStringFromTag(m_type), SpellMgr.instance.GetSpellLevel(m_type), 1, resource, resourceMax);							// count analytics event
		// Resources are deducted before the spell is enqueued, and the state is saved after both.
		Main.GetInstance().pm.SimSubtract(m_costType, GetSpellCostAmount());
		RailsMgr.Instance.OnPurchase(m_type, 1);
		m_spellFactory.EnqueueSpell(m_type);
		Main.GetInstance().SavePlayerState();
		WinMgr.GetInstance().trainSpellsWin.UpdateCapacityLabel();
		RefreshAllSlots();
	}

	private void RefreshAllSlots() {
		WinMgr.GetInstance().trainSpellsWin.RefreshSlots();		
	}
}
