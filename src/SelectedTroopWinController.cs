/*
 * Shows one of the currently selected troops as a portrait with a health bar, and cycles through
 * them when clicked. Init must run once before OnOpen, because it creates the list and the health
 * bar. After each add or cycle, m_currentIndex points one past the troop on display, and
 * GetNextTroop wraps it to 0 at the end. UpdateUI shows the troop at the index and centers the
 * camera on it, or falls back to a greyed cancel icon when the list is empty.
 */
using System;
using System.Collections.Generic;
using SOLMEVIA;

using UnityEngine;

using Zaltezo;

public class SelectedTroopWinController : MonoBehaviour
{
    private const string NO_SELECTION_SPRITE = "cancel";
    public UISprite frontSprite;
    public UISprite backSprite;

    private HealthBar m_healthBar;
    private List<EntityController> m_troops;
    private GameInputArbitrator m_inputHandler;
    private int m_currentIndex;
    private EntityController m_currentTroop;

    public void Init() {
        m_troops = new List<EntityController>();
        m_healthBar = new HealthBar(transform.FindChild("HealthBar").gameObject);
    }

    public void OnOpen() {
        m_troops.Clear();
        m_inputHandler = Main.GetInstance().inputHandler;
        m_healthBar.Disable();

        frontSprite.spriteName = NO_SELECTION_SPRITE;
        frontSprite.color = new Color(0.5f, 0.5f, 0.5f, 1f);
        backSprite.color = new Color(0.5f, 0.5f, 0.5f, 0f);
    }

    public void AddTroopToSelectedList(EntityController troop) {
        m_troops.Add(troop);
        // Shows the new troop, then moves the index past it; e.g. adding a fourth troop shows
        // index 3 and leaves 4, so the next click wraps to troop 0.
        m_currentIndex = m_troops.Count - 1;
        UpdateUI();
        m_currentIndex++;
    }

    public void RemoveTroopFromSelectedList(EntityController troop) {
        m_troops.Remove(troop);
        // After removal the window shows the troop at the current index, wrapping to 0, without
        // changing the game's selection.
        GetNextTroop(false);
    }

    private void GetNextTroop(bool select) {
        // With troops left, this runs once and returns; with an empty list, the UpdateUI below
        // restores the greyed, empty state.
        while (m_troops != null && m_troops.Count > 0) {
            if (m_currentIndex >= m_troops.Count) {
                m_currentIndex = 0;
            }

            if (select) {
                SelectTroop();
            }

            UpdateUI();
            m_currentIndex++;
            return;
        }

        //Restore UI
        UpdateUI();
    }

    private void OnClick() {
        GetNextTroop(true);
    }

    private void SelectTroop() {
        m_inputHandler.ChangeSelection(m_troops[m_currentIndex], false);
    }

    void FixedUpdate() {
        if (m_currentTroop != null) {
            // Refreshes the bar each physics step from the displayed troop's health over its
            // maximum.
            m_healthBar.SetHealthPercentage(m_currentTroop.GetHealth() / m_currentTroop.GetMaxHealth());
        }
    }

    private void UpdateUI() {
        if (m_troops.Count > 0) {
            m_healthBar.Enable();
            m_currentTroop = m_troops[m_currentIndex];

            frontSprite.color = new Color(1f, 1f, 1f, 1f);
            backSprite.color = new Color(1f, 1f, 1f, 1f);
            Util.CenterCameraOnIsoPosition(m_currentTroop.isobody.position, () => {});
            frontSprite.SetUISpriteNameUsingXmlId(m_currentTroop.name);
        } else {
            m_healthBar.Disable();
            m_currentTroop = null;

            frontSprite.spriteName = NO_SELECTION_SPRITE;
            frontSprite.color = new Color(0.5f, 0.5f, 0.5f, 1f);
            backSprite.color = new Color(0.5f, 0.5f, 0.5f, 0f);
        }
    }
}
