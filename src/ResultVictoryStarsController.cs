/*
 * Fills and animates the row of victory stars on a battle result screen. ResetStars clears every
 * slot, the earned flags and the sound schedule. Show then fills one slot per victory counted by
 * the battle manager, and Animate grows the active slots one after another while queueing a sound
 * time for each. Update plays the star sound as each queued time passes. ResetStars has to run
 * before Animate or Update, because it creates the queue they both read, which starts out null.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Zaltezo;

public class ResultVictoryStarsController : MonoBehaviour
{
    /// <summary>
    /// Star slots in display order; ResetStars and Show index the first
    /// GlobalVars.MAX_VICTORY_STARS of them, so the array needs at least that many.
    /// </summary>
    public GameObject[] m_victoryObjects;
    private Vector3 scale = new Vector3(1f, 1f, 1f);
    /// <summary>
    /// Each flag marks a victory type already placed in a slot since the last reset, so a type
    /// fills at most one slot.
    /// </summary>
    private bool victory_50_earned;
    private bool victory_75_earned;
    private bool victory_100_earned;
    private bool victory_civic_earned;
    private bool victory_clock_earned;
    
    /// <summary>
    /// Times on the elapsedTime clock at which to play the star sound, enqueued by Animate in
    /// rising order.
    /// </summary>
    private Queue<float> audioFireTimes = null;
    /// <summary>
    /// Advances only while sounds are queued, so after a reset the queued times count from the
    /// first Update after Animate.
    /// </summary>
    private float elapsedTime;
    
    public ResultVictoryStarsController()
    {
    }
    
    public void ResetStars()
    {
        for (int i = 0; i < GlobalVars.MAX_VICTORY_STARS; i++) {
            m_victoryObjects[i].SetActive(false);
            // Drops any TweenScale left from a previous Animate, and the zero scale keeps the star
            // invisible until a new tween grows it.
            Destroy(m_victoryObjects[i].GetComponent<TweenScale>());
            m_victoryObjects[i].transform.localScale = new Vector3(0f, 0f, 0f);
        }
        
        victory_50_earned = false;
        victory_75_earned = false;
        victory_100_earned = false;
        victory_civic_earned = false;
        victory_clock_earned = false;
        
        audioFireTimes = new Queue<float>();
        elapsedTime = 0;
    }
    
    public void Show()
    {
        BattleMgr battleMgr = Main.GetInstance().battleMgr;
        for (int i = 0; i < GlobalVars.MAX_VICTORY_STARS; i++) {
            // Slot i is filled only while i is below the victory count; e.g. a count of 2 fills
            // slots 0 and 1 and hides the rest.
            bool flag = battleMgr.GetVictoryCount() > i;
            if (flag) {
                // Types are tried in a fixed order (50, 75, 100, civic, clock), and each slot
                // takes the first one present in the victory messages whose flag is still clear;
                // if none is left, the slot keeps its current state.
                if (battleMgr.GetVictoryMessages().Contains(TagEnum.victory_50) && !victory_50_earned) {
                    m_victoryObjects[i].SetActive(true);
                    m_victoryObjects[i].transform.FindChild("VictorySprite").GetComponent<UISprite>().spriteName = "VictoryDamageCopper";
                    m_victoryObjects[i].transform.FindChild("VictoryLabel").GetComponent<UILabel>().text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_star_50");
                    victory_50_earned = true;
                } else if (battleMgr.GetVictoryMessages().Contains(TagEnum.victory_75) && !victory_75_earned) {
                    m_victoryObjects[i].SetActive(true);
                    m_victoryObjects[i].transform.FindChild("VictorySprite").GetComponent<UISprite>().spriteName = "VictoryDamageSilver";
                    m_victoryObjects[i].transform.FindChild("VictoryLabel").GetComponent<UILabel>().text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_star_75");
                    victory_75_earned = true;
                } else if (battleMgr.GetVictoryMessages().Contains(TagEnum.victory_100) && !victory_100_earned) {
                    m_victoryObjects[i].SetActive(true);
                    m_victoryObjects[i].transform.FindChild("VictorySprite").GetComponent<UISprite>().spriteName = "VictoryDamageGold";
                    m_victoryObjects[i].transform.FindChild("VictoryLabel").GetComponent<UILabel>().text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_star_100");
                    victory_100_earned = true;
                } else if (battleMgr.GetVictoryMessages().Contains(TagEnum.victory_civic) && !victory_civic_earned) {
                    m_victoryObjects[i].SetActive(true);
                    m_victoryObjects[i].transform.FindChild("VictorySprite").GetComponent<UISprite>().spriteName = "VictoryCivic";
                    m_victoryObjects[i].transform.FindChild("VictoryLabel").GetComponent<UILabel>().text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_star_civic");
                    victory_civic_earned = true;
                } else if (battleMgr.GetVictoryMessages().Contains(TagEnum.victory_clock) && !victory_clock_earned) {
                    m_victoryObjects[i].SetActive(true);
                    m_victoryObjects[i].transform.FindChild("VictorySprite").GetComponent<UISprite>().spriteName = "VictoryTimer";
                    m_victoryObjects[i].transform.FindChild("VictoryLabel").GetComponent<UILabel>().text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_star_clock");
                    victory_clock_earned = true;
                }
            } else {
                m_victoryObjects[i].SetActive(false);
            }
        }
    }
    
    public void Animate()
    {
        // Loop these by element number in the array, not by the number actually earned
        for (int i = 0; i < m_victoryObjects.Length; i++) {
            // activeInHierarchy skips slots that Show did not turn on, and also any slot whose
            // parent is inactive.
            if (m_victoryObjects[i].gameObject.activeInHierarchy) {
                m_victoryObjects[i].transform.localScale = new Vector3(0f, 0f, 0f);
                TweenScale ts = TweenScale.Begin(m_victoryObjects[i], 0.3f, scale);
                // Staggered start: slot 0 waits 0.5 s and slot 2 waits 0.5 + 2 × 0.3 = 1.1 s, so
                // its sound is queued for 1.3 s.
                ts.delay = 0.5f + (i * 0.3f);
                ts.method = UITweener.Method.EaseInOut;
                // Tween takes a sec to start, add 0.2 sec to sync up sound with star lighting up
                audioFireTimes.Enqueue(ts.delay + 0.2f);
            }

        }
    }
    
    void Update ()
    {
        if (this.enabled && audioFireTimes.Count > 0) {
            elapsedTime += Time.deltaTime;

            // The loop relies on the queue being in rising order, which holds because the delays
            // grow with the slot index; several sounds due in the same frame all play at once.
            while (audioFireTimes.Count > 0 && elapsedTime >= audioFireTimes.Peek()) {
                audioFireTimes.Dequeue();
                AudioMgr.Play(TagEnum.battle_star_earned_window);
            }
        }
    }
}
