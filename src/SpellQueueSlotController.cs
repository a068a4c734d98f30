/*
 * One entry in the spell training queue. It shows the queued spell's count and icon, and its
 * remove button cancels one queued spell, refunds its build cost and refreshes the training
 * windows. SetSpellFactory must be called before the button is used.
 */
using UnityEngine;

public class SpellQueueSlotController : MonoBehaviour
{
	public int amount;
	public float time;
	public string spellName;

	public int bucketIndex;

	public UILabel amountLabel;
	public UISprite itemSprite;
	public GameObject removeButton;
	
	private EntityController m_spellFactory;
	
	public void Init()
	{
		// After SellSpell, the player state is saved and the queue window is rebuilt.
		UIEventListener.Get(removeButton).onClick += delegate(GameObject go) {
			DBG.AddEventHistory("spell click: " + spellName);
			SellSpell();	
			Main.GetInstance().SavePlayerState();
			WinMgr.GetInstance().UpdateSpellQueueWin();
		};
	}
	
	public void UpdateUI()
	{
		// The amount is shown with an x prefix; for example, 3 becomes x3.
		amountLabel.text = 'x' + amount.ToString();
		itemSprite.SetUISpriteNameUsingXmlId(spellName);
		itemSprite.MakePixelPerfect();
	}
	
	public void SetSpellFactory(EntityController sf)
	{
		if(m_spellFactory != sf)
		{
			m_spellFactory = sf;
		}
	}
	
	private void SellSpell()
	{
		TagEnum tag = Tag.GetTagFromString(spellName);
		TagEnum resource = SpellMgr.instance.GetBuildCostKey(tag);
		int amount = SpellMgr.instance.GetBuildCostAmount(tag);
        // The stat totals are read before the refund, so analytics receives the balance from
        // before it.
        int start  = m_spellFactory.pm.GetTotalStat(resource);
        int max    = m_spellFactory.pm.GetTotalMaxStat(resource);
		Analytics.Platform.EarnEvent(
            "cancel",
            "train_spell",
            string.Empty,
            resource,
            amount,
            amount,
            0, 0,
            Tag.GetStringFromTag(tag),
            SpellMgr.instance.GetSpellLevel(tag),
            0, 1, start, max );
		// Refunds the spell's full build cost in its resource.
		Main.GetInstance().pm.SimAdd(resource, amount);

		m_spellFactory.DequeueSpell(tag);
		
		WinMgr.GetInstance().trainSpellsWin.UpdateCapacityLabel();
		
		WinMgr.GetInstance().trainSpellsWin.RefreshSlots();
	}
}
