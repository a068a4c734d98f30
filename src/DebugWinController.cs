using System;
using System.Collections.Generic;
using Holoville.HOTween;
using UnityEngine;

public class DebugWinController : MonoBehaviour
{
	public GameObject button;
	public UIGrid buttonGrid;
	public GameObject closeButton;

	class SettingsButton
	{
		public string text;
		public Action onClick;
		public Action<UIButtonColor> setColor;
		public UIButtonColor buttonColor;

		public SettingsButton(string text, Action onClick)
		{
			this.text = text;
			this.onClick = onClick;
			this.setColor = null;
		}

		public SettingsButton(string text, Action onClick, Action<UIButtonColor> setColor)
		{
			this.text = text;
			this.setColor = setColor;
			this.onClick = delegate() {
				onClick();
				setColor(buttonColor);
			};
		}
	}
	List<SettingsButton> m_cheatList;

	public void CreateCheats()
	{
		m_cheatList.Add(new SettingsButton("Toggle God Mode", delegate() { Main.GetInstance().ToggleGodMode(); }));
		m_cheatList.Add(new SettingsButton("Map editor", delegate() { WinMgr.GetInstance().mapEditorWin.StartMapEditorMode(); }));
		m_cheatList.Add(new SettingsButton("Nation Select", delegate() { 
			WinMgr.GetInstance().HideDebugWin();
			WinMgr.GetInstance().ShowNationSelect(false);
		}));
		m_cheatList.Add(new SettingsButton("World Editor", delegate() { WinMgr.GetInstance().HideDebugWin(); WinMgr.GetInstance().ToggleWorldEditor(); }));
		m_cheatList.Add(new SettingsButton("Combat Test", delegate() { WinMgr.GetInstance().HideDebugWin(); WinMgr.GetInstance().ToggleCombatTest(); }));
		m_cheatList.Add(new SettingsButton("Defense Login", delegate() { WinMgr.GetInstance().HideDebugWin(); WinMgr.GetInstance().ToggleAttackHistoryLoginWin(); }));
        if(Util.IsMobileDevice()) {
#if UNITY_ANDROID
            m_cheatList.Add(new SettingsButton("Keyboard", delegate
            {
                WinMgr.GetInstance().HideDebugWin();
                Main.GetInstance().inputHandler.ShowKeyboard();
            }));
#endif
        }
		m_cheatList.Add(new SettingsButton("Replays", delegate() { WinMgr.GetInstance().HideDebugWin(); WinMgr.GetInstance().ToggleReplays(); }));
		m_cheatList.Add(new SettingsButton("ClanInfo", delegate() { WinMgr.GetInstance().HideDebugWin(); WinMgr.GetInstance().ToggleClanInfo(); }));
		m_cheatList.Add(new SettingsButton("Toggle 60 FPS", delegate() {
			Application.targetFrameRate = (Application.targetFrameRate > 30 ? 30 : 60);
		}));
		m_cheatList.Add(new SettingsButton("Credits", delegate() { WinMgr.GetInstance().HideDebugWin(); WinMgr.GetInstance().ShowCreditsWin(); }));
		m_cheatList.Add(new SettingsButton("Unit Test", delegate() { WinMgr.GetInstance().HideDebugWin(); WinMgr.GetInstance().ShowUnitTestWin(); }));
		
		m_cheatList.Add(new SettingsButton("Dock No League", delegate() {
			WinMgr.GetInstance().ShowLeagueBonusWinDebugNotInLeague();
		}));
		m_cheatList.Add(new SettingsButton("Dock In League", delegate() {
			WinMgr.GetInstance().ShowLeagueBonusWinDebugInLeague();
		}));
	}

	public void Init()
	{
		m_cheatList = new List<SettingsButton>();
		CreateCheats();

		Util.Parent(button.gameObject, gameObject);
		button.gameObject.SetActive(false);

		foreach(var cheat in m_cheatList)
		{
			GameObject go = NGUITools.AddChild(buttonGrid.gameObject, button.gameObject) as GameObject;

			UILabel label = go.transform.FindChild("Animation").transform.FindChild("TitleLabel").GetComponent<UILabel>();
			label.text = cheat.text;

			// Add interactions through the InputHandler.
			InputHandler inputHandler = go.AddComponent("InputHandler") as InputHandler;
			inputHandler.OnClickEventCallback += cheat.onClick.Invoke;

			if(cheat.setColor != null)
			{
				cheat.buttonColor = go.GetComponent<UIButtonColor>();
				cheat.setColor(cheat.buttonColor);
			}

			go.SetActive(true);
		}

		buttonGrid.repositionNow = true;

		WinMgr.ModalInitHelper(gameObject, closeButton);
	}
    public void OnEnabled()
	{
        SocialNetworkMgr.instance.NetworkInitCheck(() => { });
	}
}
