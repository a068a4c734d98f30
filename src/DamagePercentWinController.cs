/*
 * Shows the live destruction percentage and the victory stars during a battle. Init puts the five
 * star transforms and sprites into arrays and stores the BattleMgr. OnOpen resets the label,
 * rewinds and hides every star, and clears the one-shot bonus flags. FixedUpdate then polls
 * BattleMgr each physics step, revealing each newly earned star once with its message and sprite,
 * and posting each bonus message once. Init must run before FixedUpdate, since battleMgr is only
 * assigned there.
 */
using UnityEngine;

public class DamagePercentWinController : MonoBehaviour {
	
	
    public UILabel damageLabel;
    public UILabel damageTitleLabel;

    public Transform victoryAnim1;
    public Transform victoryAnim2;
    public Transform victoryAnim3;
    public Transform victoryAnim4;
    public Transform victoryAnim5;
    private UISprite[] victoryAnimSprites;
    public UISprite victoryAnim1Sprite;
    public UISprite victoryAnim2Sprite;
    public UISprite victoryAnim3Sprite;
    public UISprite victoryAnim4Sprite;
    public UISprite victoryAnim5Sprite;
	/// <summary>
	/// Both arrays are built in Init with size MAX_VICTORY_STARS, and the five fixed assignments
	/// assume that value is at least five.
	/// </summary>
	private Transform[] m_victoryAnims;
	private bool[] m_victoryAnimOff;
    private BattleMgr battleMgr;

    /// <summary>
    /// One-shot flags so each bonus message is posted at most once per opening; OnOpen clears them.
    /// </summary>
    private bool m_foodBonusMessageShown = false;
    private bool m_goldBonusMessageShown = false;
    private bool m_defensiveBonusMessageShown = false;
	
	public void Init(BattleMgr stats) {
        damageTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_destruction_label");
        // Replaces whatever was assigned in the inspector with the child named DamageLabel.
        damageLabel = gameObject.transform.FindChild("DamageLabel").GetComponent<UILabel>();
        m_victoryAnims = new Transform[GlobalVars.MAX_VICTORY_STARS];
        m_victoryAnims[0] = victoryAnim1;
        m_victoryAnims[1] = victoryAnim2;
        m_victoryAnims[2] = victoryAnim3;
        m_victoryAnims[3] = victoryAnim4;
        m_victoryAnims[4] = victoryAnim5;

        victoryAnimSprites = new UISprite[GlobalVars.MAX_VICTORY_STARS];
        victoryAnimSprites[0] = victoryAnim1Sprite;
        victoryAnimSprites[1] = victoryAnim2Sprite;
        victoryAnimSprites[2] = victoryAnim3Sprite;
        victoryAnimSprites[3] = victoryAnim4Sprite;
        victoryAnimSprites[4] = victoryAnim5Sprite;

        battleMgr = stats;
    }

    public void OnOpen()
    {
        damageLabel.text = "0%";
        for (int i = 0; i < GlobalVars.MAX_VICTORY_STARS; i++)
        {
            // Rewinding and hiding matter because FixedUpdate treats a hidden star as one that has
            // not yet been announced.
            m_victoryAnims[i].GetComponent<Animation>().Rewind();
            m_victoryAnims[i].gameObject.SetActive(false);
        }

        m_foodBonusMessageShown = false;
        m_goldBonusMessageShown = false;
        m_defensiveBonusMessageShown = false;
    }

    void FixedUpdate()
    {
		// Stops updating once the battle is neither raging nor finishing, so the label keeps its
		// last value.
		if( !battleMgr.IsBattleRaging() && !battleMgr.IsFinishingBattle()){
            return;
        }
		
        int percent = battleMgr.GetDamagePercent();
		int victoryCount = battleMgr.GetVictoryCount();
		
        for(int i = 0; i < GlobalVars.MAX_VICTORY_STARS; i++){
            // A star is announced when the count passes its index and it is still hidden; for
            // example, victoryCount 2 reveals stars 0 and 1 on one step, and activeSelf then keeps
            // later steps from posting their messages again.
            if(victoryCount > i && !m_victoryAnims[i].gameObject.activeSelf)
            {
                TagEnum tag = battleMgr.GetVictoryMessages()[i];
                GlobalMessage.Add(Tag.GetTagDescription(tag));
                m_victoryAnims[i].gameObject.SetActive(true);
                m_victoryAnims[i].GetComponent<Animation>().enabled = true;
                m_victoryAnims[i].GetComponent<Animation>().Play();
                // The victory tag picks the sprite; an unlisted tag leaves the sprite unchanged
                // and only logs.
                if(tag == TagEnum.victory_50) {
                    victoryAnimSprites[i].spriteName = "VictoryDamageCopper";
                }else if(tag == TagEnum.victory_75) {
                    victoryAnimSprites[i].spriteName = "VictoryDamageSilver";
                }else if (tag == TagEnum.victory_100) {
                    victoryAnimSprites[i].spriteName = "VictoryDamageGold";
                }else if (tag == TagEnum.victory_civic) {
                    victoryAnimSprites[i].spriteName = "VictoryCivic";
                }else if (tag == TagEnum.victory_clock) {
                    victoryAnimSprites[i].spriteName = "VictoryTimer";
                }else{
                    Debug.Log("ERROR: STAR ANIMATION LOOKING FOR SOMETHING UNSPECIFIED");
                }
            }
        }
        damageLabel.text = percent.ToString() + "%";

        // Bonus messages are skipped during replays.
        if(!Main.GetInstance().IsInReplay()) {
            if(!m_foodBonusMessageShown && battleMgr.GetFoodBonus()) {
                GlobalMessage.Add(Tag.GetTagDescription(TagEnum.foodBonusMessage));
                m_foodBonusMessageShown = true;
            }

            if(!m_goldBonusMessageShown && battleMgr.GetGoldBonus()) {
                GlobalMessage.Add(Tag.GetTagDescription(TagEnum.goldBonusMessage));
                m_goldBonusMessageShown = true;
            }

            if(!m_defensiveBonusMessageShown && battleMgr.GetDefensiveBonus()) {
                GlobalMessage.Add(Tag.GetTagDescription(TagEnum.defensiveBonusMessage));
                m_defensiveBonusMessageShown = true;
            }
        }
	}
}
