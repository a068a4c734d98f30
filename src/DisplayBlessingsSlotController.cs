/*
 * Shows one active boost: an icon chosen by name, a title taken from the bound entity, and a
 * countdown. Update and UpdateUI both re-read the entity's remaining boost time, and the countdown
 * hides when that value drops below 1. Clicking the panel button opens the info window for the
 * bound entity, if there is one.
 */
using UnityEngine;

public class DisplayBlessingsSlotController : MonoBehaviour
{
	public UISprite m_frontSprite;
	public UILabel m_titleLabel;
	public UILabel m_timerLabel;
	public UISprite m_textBackSprite;
	public GameObject panelButton;
	
	private string m_name;
	private TagEnum m_type;
	private double m_count;
	private EntityController m_ec;
	private int m_storedAlive;

	public bool IsBlessing { get; set; }
	
	public void Init() {
		if(m_frontSprite == null || m_titleLabel == null || m_timerLabel == null) {
			Debug.LogError("The code is looking for a UIElement that it can't find.");
		}
		
		m_name = null;
		m_ec = null;
		m_type = TagEnum.NULL;
		m_count = 0;

		// The handler is added only when none exists, so repeated Init calls don't stack
		// callbacks.
		if (panelButton.GetComponent<InputHandler>() == null) {
			InputHandler ci = panelButton.AddComponent(typeof(InputHandler)) as InputHandler;
			ci.OnClickEventCallback += () => {

				// Clicks do nothing until SetEntity binds an entity.
				if(m_ec == null)
				{
					return;
				}
				 
				WinMgr.GetInstance().ShowInfoWin(m_ec);
			};
		}
	}
	
	public void SetName(string name) {
		m_name = name;
	}
	
	public void SetType(TagEnum type) {
		m_type = type;
	}

	public void SetCount(double count) {
		m_count = count;
	}

	public void SetEntity(EntityController ec) {
		m_ec = ec;
	}

	public double GetCount() {
		return m_count;
	}

	public string GetName() {
		return m_name;
	}
	
	public TagEnum GetTagType() {
		return m_type;
	}
	
	/// <summary>
	/// A slot counts as enabled exactly when it has a name.
	/// </summary>
	public bool GetIsEnabled() {
		return m_name != null;
	}

	private void OnClick() {
		UpdateUI();
	}

	public void UpdateCount()
	{
		//update the count
		if(m_count != m_ec.GetBoostTimeRemaining())
		{
			m_count = m_ec.GetBoostTimeRemaining();
		}
		
		// The timer object is toggled only when its state changes. A count under 1 hides it;
		// otherwise it shows the formatted time.
		if(m_count < 1)
		{
			if(m_timerLabel.gameObject.activeSelf)
				m_timerLabel.gameObject.SetActive(false);
		}
		else
		{
			if(!m_timerLabel.gameObject.activeSelf)
				m_timerLabel.gameObject.SetActive(true);
			
			m_timerLabel.text = UIMarkup.GetTimeString(m_count);
		}
	}
	
	public void UpdateUI() {
		bool enabled = GetIsEnabled();			
		m_frontSprite.gameObject.SetActive(enabled);
		// The title label is always hidden here, even though its text is set below.
		m_titleLabel.gameObject.SetActive(false);
		UpdateCount();
		
		m_titleLabel.text = m_ec.GetDisplayName();
		UpdateSprite();
	}

	void Update()
	{
		UpdateCount();
	}

	public void UpdateSprite()
	{	
		if(m_name != null)
		{
			m_frontSprite.SetUISpriteNameUsingXmlId(m_name);
			WinMgr.MakePixelPerfectTimesPercent(m_frontSprite, 0.8f);
		}
	}
	
}
