/*
 * Builds and refreshes the world page of campaign panels and, when enabled, the CTW event panel.
 * Init starts a coroutine on Main that waits for the player and campaign managers. It then clones
 * a node slot into the grid for each configured campaign and wires each select button. Choosing a
 * campaign sets it on the campaign manager, logs an analytics event, closes every details window
 * and hides this page. UpdateUI adds or removes the event panel based on CTW_EVENT_ACTIVE and
 * redraws every panel.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Manages list of Campaign nodes (the WORLD page) as distinct from a single campaign node 
public class WorldMapWinController : MonoBehaviour
{
	public GameObject campaignsContainer;
	public UILabel campaignTitleLabel;
	private CampaignMgr m_campaignMgr;
	public GameObject campaignGrid;
	public GameObject campaignSlot;
	public GameObject eventSlot;
	public FindNewMatchNodeController findNewMatchNode;
	private bool m_isInitialized;
	private bool m_isInitializing;
	/// <summary>
	/// Created in Init. It holds each panel's DetailsWin child so they can all be closed together.
	/// </summary>
	private List<GameObject> m_detailsWins;

	public bool IsInitialized()
	{
		return m_isInitialized;
	}

	public bool IsInitializing()
	{
		return m_isInitializing;
	}

	public void CancelInitializing()
	{
		m_isInitializing = false;
	}

	public void Init()
	{
		m_isInitializing = true;
		m_detailsWins = new List<GameObject>();
		// The coroutine runs on Main rather than on this object, so deactivating this page does
		// not stop it.
		Main.GetInstance().StartCoroutine(_Init());
	}

	private IEnumerator _Init()
	{
		// Polls once per frame until both managers exist.
		while (Main.GetInstance().pm == null||Main.GetInstance().campaignMgr==null)
			yield return 0;

		// A CancelInitializing call during the wait ends the coroutine here, before anything is
		// built.
		if (!m_isInitializing)
			yield break;

		m_campaignMgr = Main.GetInstance().campaignMgr;
        
        // The templates are moved under this object and hidden, so only their clones appear in the
        // grid.
        Util.Parent(campaignSlot.gameObject, base.gameObject);
		NGUITools.SetActive(campaignSlot, false);

        Util.Parent(eventSlot.gameObject, base.gameObject);
		NGUITools.SetActive(eventSlot, false);
		
		// The first event panel needs both flags, while UpdateUI later checks only
		// CTW_EVENT_ACTIVE.
		if(GlobalVars.CTW_EVENT_ACTIVE && GlobalVars.CTW_EVENTS_ENABLED)
		{
			AddEventWindow();
		}
		
		// The 1-based order passed to each node and used in its name, for example b1_ for the
		// first campaign.
		int i = 1;
		foreach(var campaignConfig in Main.gameConfig.campaigns)
		{			
			var campObj = campaignGrid.AddChild(campaignSlot);
			var wmnc = campObj.GetComponent<WorldMapNodeController>();
			
			if(wmnc!=null)
			{
				wmnc.Init(m_campaignMgr, campaignConfig.id, i);
				// The InputHandler on the select button handles selection, separately from the
				// node's own claim and info handlers.
				var nodeIH = wmnc.selectButton.AddComponent<InputHandler>();
				AddNodeClickHandler(nodeIH, wmnc.CampaignID);
			}

            campObj.SetActive(true);
            campaignGrid.GetComponent<UITable>().Reposition(true);
            // Each slot clone needs a child named DetailsWin.
            m_detailsWins.Add(campObj.transform.Find("DetailsWin").gameObject);
			i++;
		}
		
		campaignTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("campaign_choose");
		m_isInitialized = true;
	}
	
	void AddNodeClickHandler(InputHandler nodeIH, TagEnum cID)
	{	     
		// cID is a parameter, so each handler keeps its own campaign ID.
		nodeIH.OnClickEventCallback += () => { 
			CampaignSelected(cID); 
			CloseDetailWins();
		};
	}

	public void CloseDetailWins()
	{
		foreach(var dw in m_detailsWins)
            dw.SetActive(false);
	}
	
	void CampaignSelected(TagEnum campaignID)
	{
		m_campaignMgr.SetCampaign(m_campaignMgr.GetCampaignLevel(campaignID));
		Analytics.Platform.BattleFunnelPveEvent("choose_campaign", campaignID.ToString());
		base.gameObject.SetActive(false);
	}
	
	public void AddEventWindow()
	{
		// Adds a panel only when FindEventController finds none among campaignsContainer's
		// children.
		WorldMapEventController wmec = FindEventController();
		if(wmec == null)
		{
			var campObj = campaignGrid.AddChild(eventSlot);
			m_detailsWins.Add(campObj.transform.Find("DetailsWin").gameObject);
            campObj.SetActive(true);
			// Set in world space from the configured coordinates, after the panel is activated.
			campObj.transform.position = new Vector3(GlobalVars.CTW_EVENT_WINDOW_POSITION_X, GlobalVars.CTW_EVENT_WINDOW_POSITION_Y, 0);
			
			var ewmec = campObj.GetComponent<WorldMapEventController>();
			if(ewmec!=null)
			{
				// Order 0 gives the panel the name a0_ followed by the event ID.
				ewmec.Init(m_campaignMgr.GetCTWEventMgr(), 0);
			}
		}
	}
	
	public void RemoveEventWindow()
	{
		WorldMapEventController wmec = FindEventController();
		if(wmec!=null)
		{
			// Unity's Destroy is deferred to the end of the frame, so the DetailsWin child can
			// still be found on the next line.
			Destroy(wmec.gameObject);
			m_detailsWins.Remove(wmec.transform.Find("DetailsWin").gameObject);
		}
	}
	
	WorldMapEventController FindEventController()
	{
		// Returns the first direct child that has an event controller, or null if there is none.
		for (int i = 0; i < campaignsContainer.transform.childCount; i++)
		{
			GameObject child = campaignsContainer.transform.GetChild(i).gameObject;
			WorldMapEventController wmec = child.GetComponent<WorldMapEventController>();
			if (wmec != null)
			{
				return wmec;
			}

		}

		return null;
	}
	
	public void UpdateUI()
	{
		// Does nothing until _Init has finished.
		if (m_isInitialized)
		{
			if(GlobalVars.CTW_EVENT_ACTIVE)
			{
				AddEventWindow();
			}
			else
			{
				RemoveEventWindow();
			}
			
			for (int i = 0; i < campaignsContainer.transform.childCount; i++)
			{
				GameObject child = campaignsContainer.transform.GetChild(i).gameObject;
				WorldMapNodeController wmnc = child.GetComponent<WorldMapNodeController>();
				if (wmnc != null)
				{
					wmnc.UpdateUI();
				}

				WorldMapEventController wmec = child.GetComponent<WorldMapEventController>();
				if(wmec!=null)
				{
					wmec.UpdateUI();
					// The event panel's active state is set to match CTW_EVENT_ACTIVE.
					if(GlobalVars.CTW_EVENT_ACTIVE)
					{
						if (!wmec.gameObject.activeSelf)
						{
							wmec.gameObject.SetActive(true);
						}
					}
					else
					{
						if (wmec.gameObject.activeSelf)
						{
							wmec.gameObject.SetActive(false);
						}
					}
				}
			}
			// repositionNow asks the UITable to lay out again on its next update instead of
			// immediately.
			campaignGrid.GetComponent<UITable>().repositionNow = true;
		}
	}
}
