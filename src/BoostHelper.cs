/*
 * Runs a placed boost entity. While the entity has the player_boost tag, its configured effects
 * are added to stats in ec.pm. They are taken away again when it times out, uses up its defense or
 * attack uses, or is destroyed. A timed boost counts down from m_startTime, and FixedUpdate
 * destroys it when time runs out; the countdown also drives the overlay progress bar, which is
 * shown when the entity is selected. InitOnceOnCreateNew must run before any selection or
 * simulation callback, since it supplies the overlay they use. Reset or LoadObject sets the start
 * time and the use counters.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class BoostHelper
{
    private EntityController ec;

    // state
    private double m_startTime;
    private int m_defenseUses;
    private int m_attackUses;
    private Overlay m_overlay;
    private bool m_inSimulation;

    /// <summary>
    /// m_startTime stays 0 until Reset or LoadObject runs.
    /// </summary>
    public BoostHelper(EntityController ec)
    {
        this.ec = ec;
        m_startTime = 0.0f;
        m_inSimulation = false;
    }

    public void Reset()
    {
        m_inSimulation = false;
        m_startTime = Main.getTime();
        m_defenseUses = 0;
        m_attackUses = 0;
    }

    public BoostHelperConfig Config()
    {
        return ec.c.boostHelperConfig;
    }

    /// <summary>
    /// Yields the effect's type only when exactly one effect is configured; zero effects or several
    /// effects give TagEnum.NULL.
    /// </summary>
    public TagEnum GetBoostType() { 
        if (this.Config().effects.Count == 1) {
            foreach (BoostEffectConfig e in this.Config().effects) {
                return e.type;
            }
        } else {
            return TagEnum.NULL;
        }
        return TagEnum.NULL;
    }

    public void OnAddedToSimulation()
    {
        m_inSimulation = true;
        if (ec.GetTagComponent().HasTag(TagEnum.player_boost))
        {
            ApplyPlayerBoost();
        }

        if (ec.IsSelected() && GetDuration() > 0)
        {
            UpdateProgressBar();
            m_overlay.SetProgressBarActive(true, TagEnum.progress_bar_default);
            m_overlay.SetProgressBarWorkers(ec);
            m_overlay.SetProgressBarIcon("finish", "isSpriteSmall");
        }
    }

    public void OnMoveComplete(bool saveEntity)
    {
        if (saveEntity)
        {
            Main.GetInstance().UpdateEntity(ec);
        }
    }

    public void UpdateDefenseUses()
    {
        // Uses are counted only in live attacks by a real person, never in replays. A max of 0
        // means unlimited. With a max of 3, the third use removes the boost stats and deletes the
        // entity, while earlier uses just persist the new count.
        if (Main.GetInstance().IsAttackingRealPerson() && !Main.GetInstance().IsInReplay())
        {
            m_defenseUses++;
            if (GetMaxDefenseUses() > 0 && m_defenseUses >= GetMaxDefenseUses())
            {
                RemovePlayerBoost();
                Main.GetInstance().DeleteGameObject(ec);
            }
            else
            {
                Main.GetInstance().UpdateEntity(ec);
            }
        }
    }

    public void UpdateAttackUses()
    {
        // Counted only at a peaceful home. Reaching the max here also takes the entity out of the
        // simulation, which the defense path does not do.
        if (Main.GetInstance().IsAtPeacefulHome())
        {
            m_attackUses++;
            if (GetMaxAttackUses() > 0 && m_attackUses >= GetMaxAttackUses())
            {
                RemovePlayerBoost();
                Main.GetInstance().DeleteGameObject(ec);
                Main.GetInstance().RemoveFromSimulation(ec);
            }
            else
            {
                Main.GetInstance().UpdateEntity(ec);
            }
        }
    }

    public void InitOnceOnCreateNew()
    {
        m_overlay = ec.GetOverlayComponent();
    }

    public void FillActionIconDataList(List<ActionIconData> actionIconDataList)
    {
    }

    public void Select()
    {
        // m_inSimulation gates the bar, so selecting an entity that has not yet been added to the
        // simulation shows no countdown.
        if (m_inSimulation && GetDuration() > 0)
        {
            UpdateProgressBar();
            m_overlay.SetProgressBarActive(true, TagEnum.progress_bar_default);
            m_overlay.SetProgressBarWorkers(ec);
            m_overlay.SetProgressBarIcon("finish", "isSpriteSmall");
        }

        if (ec.GetTagComponent().HasTag(TagEnum.boost))
        {
            ShowBuffEffect();
        }
    }

    /// <summary>
    /// Gathers the entities under every configured boost tag. Road buff mode is restarted, at its
    /// current playback position, only on those within the boost range.
    /// </summary>
    private void ShowBuffEffect() {
        List<EntityController> boostTagEnt = new List<EntityController>();
        foreach (TagEnum t in Config().boostTags) {
            boostTagEnt.AddRange(Main.GetInstance().tagQuery.Get(t));
        }
        foreach (EntityController otherEC in boostTagEnt)
        {
            if (Util.AttackerRangeCheck(ec, otherEC, GetRange()))
            {
                float startTime = otherEC.GetRoadBuffModePlaybackPosition();
                otherEC.StartRoadBuffMode(startTime);
            }
        }
    }

    public void Unselect()
    {
        m_overlay.SetProgressBarActive(false);

        if (ec.GetTagComponent().HasTag(TagEnum.boost))
        {
            HideBuffEffect();
        }
    }

    /// <summary>
    /// Unlike ShowBuffEffect, this ends road buff mode on every tagged entity, with no range check.
    /// </summary>
    private void HideBuffEffect() {
        List<EntityController> boostTagEnt = new List<EntityController>();
        foreach (TagEnum t in Config().boostTags) {
            boostTagEnt.AddRange(Main.GetInstance().tagQuery.Get(t));
        }
        foreach (EntityController otherEC in boostTagEnt)
        {
            otherEC.EndRoadBuffMode();
        }
    }

    public void FixedUpdate()
    {
        // A duration of 0 or less means the boost never times out and shows no progress bar.
        if (GetDuration() > 0)
        {
            UpdateProgressBar();

            double timeRemaining = (m_startTime + GetDuration()) - Main.getTime();
            if (timeRemaining <= 0)
            {
                Destroy();
            }
        }
    }

    public double GetBoostTimeRemaining() { return (m_startTime + GetDuration()) - Main.getTime(); }

    private void UpdateProgressBar()
    {
        // Callers reach this only when the duration is positive, so the division is defined. With
        // 90 of 360 left, the slider is set to 0.25.
        double timeRemaining = (m_startTime + GetDuration()) - Main.getTime();
        m_overlay.UpdateProgressBarText(UIMarkup.GetTimeString(timeRemaining));
        m_overlay.UpdateProgressBarSlider((float) (timeRemaining/GetDuration()));
    }

    /// <summary>
    /// Applys boost to all boost effects. 
    /// This is applied when a BH is placed in the world under certain conditions
    /// </summary>
    public void ApplyPlayerBoost()
    {
        // boost_attack_resources is credited to the STEALING_BONUS stat rather than to its own
        // tag; every other effect uses its own type as the stat key.
        foreach(BoostEffectConfig b in Config().effects) {
            TagEnum t = b.type;
            if (t == TagEnum.boost_attack_resources) {
                this.ec.pm.AddNonPersistent(TagEnum.STEALING_BONUS, GetBoostAmount(b.type));
            } else {
                this.ec.pm.AddNonPersistent(b.type, GetBoostAmount(b.type));
            }
        }
    }

    public void RemovePlayerBoost()
    {
        // Mirrors the player_boost check in OnAddedToSimulation. Amounts are recomputed at this
        // point, so they match what was added only if TECH_BLESSING_AMOUNT has not changed since
        // then.
        if (ec.GetTagComponent().HasTag(TagEnum.player_boost))
        {
            foreach (BoostEffectConfig b in Config().effects) {
                if (b.type == TagEnum.boost_attack_resources) {
                    this.ec.pm.SubtractNonPersistent(TagEnum.STEALING_BONUS, GetBoostAmount(b.type));
                } else {
                    this.ec.pm.SubtractNonPersistent(b.type, GetBoostAmount(b.type));
                }
            }
        }
    }

    public int GetBoostAmount(TagEnum type)
    {
        BoostEffectConfig e = Config().GetEffect(type);
        if(e != null) {
            int total_boost_mod_power = ec.pm.GetTotalStat(TagEnum.TECH_BLESSING_AMOUNT);
            // Integer math truncates. Amount 15 with a blessing of 20 gives 15*120/100 = 18, and
            // amount 7 with a blessing of 10 gives 770/100 = 7. An effect type that is not in the
            // config gives 0.
            return e.amount * (100 + total_boost_mod_power) / 100;
        }
        return 0;
    }

    public bool GetBoostIsPercent(TagEnum key) {
        return Config().GetEffect(key).isPercent;
    }

    public float GetRange()
    {
        return Config().range;
    }

    private double GetDuration()
    {
        int total_boost_mod_power = ec.pm.GetTotalStat(TagEnum.TECH_BLESSING_DURATION);
        // The configured duration is scaled by 60 and by the blessing bonus: duration 5 with a
        // bonus of 20 gives 5*60*120/100 = 360.
        return Config().duration * 60.0 * (100 + total_boost_mod_power) / 100.0;
    }

    private int GetMaxDefenseUses()
    {
        return Config().maxDefenseUses;
    }

    private int GetMaxAttackUses()
    {
        return Config().maxAttackUses;
    }

    public void Destroy()
    {
        RemovePlayerBoost();
        Main.GetInstance().RemoveFromSimulation(ec);
        // In a replay the entity leaves the simulation, but its game object is kept.
        if (!Main.GetInstance().IsInReplay())
        {
            Main.GetInstance().DeleteGameObject(ec);
        }
    }

    public void FillInfoBarDataList(List<InfoBarData> infoBarDataList)
    {
        // Adds one bar for each use limit that is set, then a full bar showing the duration, then
        // one bar per effect with its boosted amount, marked with a percent sign when the effect
        // is a percentage.
        if (GetMaxDefenseUses() > 0)
        {
            InfoBarData bar = new InfoBarData();
            bar.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_defense_uses");
            bar.title = "" + m_defenseUses + " / " + GetMaxDefenseUses();
            bar.max = GetMaxDefenseUses();
            bar.current = m_defenseUses;
            bar.spriteId = "icon_action_defense_uses";
            infoBarDataList.Add(bar);
        }
        if (GetMaxAttackUses() > 0)
        {
            InfoBarData bar = new InfoBarData();
            bar.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_attack_uses");
            bar.title = "" + m_attackUses + " / " + GetMaxAttackUses();
            bar.max = GetMaxAttackUses();
            bar.current = m_attackUses;
            bar.spriteId = "icon_action_defense_uses";
            infoBarDataList.Add(bar);
        }
        if (GetDuration() > 0)
        {
            InfoBarData bar = new InfoBarData();
            bar.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_duration");
            bar.title = UIMarkup.GetTimeString(GetDuration());
            bar.max = 1;
            bar.current = 1;
            bar.spriteId = "icon_action_duration";
            infoBarDataList.Add(bar);
        }
        foreach (BoostEffectConfig key in Config().effects) {
            InfoBarData bar = new InfoBarData();
            bar.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_boost_amount");
            string percentSign = GetBoostIsPercent(key.type) ? "%" : string.Empty;
            bar.title = "+" + GetBoostAmount(key.type).ToString() + "" + percentSign;
            bar.max = 1;
            bar.current = 0;
            bar.spriteId = "icon_action_boost_amount";
            infoBarDataList.Add(bar);
        }
    }

    private const int FAKE_RANDOM = 123456789;
    private const uint BOOSTCOUNT_XOR1 = 0xB3B3D3D3;
    private const uint BOOSTCOUNT_XOR2 = 0xC1C1E3E4;
    public static FuzzingCoefficients boostInventoryCoefficients = new FuzzingCoefficients() { random = FAKE_RANDOM, xor1 = BOOSTCOUNT_XOR1, xor2 = BOOSTCOUNT_XOR2 };

    public object GetSaveObject()
    {
        var ht = new Dictionary<string, object>();
 
        // Values are saved as strings. The start time uses the invariant culture, so its decimal
        // separator is the same on every device.
        ht["m_startTime"] = m_startTime.ToString(CultureInfo.InvariantCulture);
        ht["m_defenseUses"] = m_defenseUses.ToString();
        ht["m_attackUses"] = m_attackUses.ToString();
 
        return ht;
    }
    
    public void LoadObject(object obj)
    {
        var ht = obj as Dictionary<string, object>;
        
        // A missing m_startTime key throws KeyNotFoundException, and an object that is not a
        // Dictionary<string, object> leaves ht null. The use counters are optional and keep their
        // current values when absent.
        m_startTime = Util.ParseSavedDouble((string)ht["m_startTime"]);
     
        if (ht.ContainsKey("m_defenseUses"))
        {
            m_defenseUses = int.Parse((string)ht["m_defenseUses"]);
        }
        if (ht.ContainsKey("m_attackUses"))
        {
            m_attackUses = int.Parse((string)ht["m_attackUses"]);
        }
    }   
}
