/*
 * Spawns and animates a building's garrison: a set of defender entities parented to the building's
 * display and placed by per-level offsets from its config. OnAddedToSimulation, OnLevelUp and
 * CancelUpgrade read the garrison count and level from the building's stats and top the list up
 * through CreateGarrisonedDefender, while removal, death and upgrade start tear it down.
 * FixedUpdate turns the defenders toward the target set by SetTarget, or to random facings every
 * few seconds when there is none. FireProjectile picks a defender to show the attack and returns
 * its world position as the shot's origin. m_defendersCreated counts the list and doubles as the
 * next placement index.
 */
using System.Collections.Generic;
using UnityEngine;

public class GarrisonedDefenderHelper
{
    bool m_pauseUpdates;
    /// <summary>
    /// Defender picked by the last FireProjectile; ChangeDefenderDirections leaves its display
    /// state alone so its attack state is kept.
    /// </summary>
    int m_attackerIndex;
    /// <summary>
    /// Count of defenders in m_defenders and the index of the next placement slot to fill; creation
    /// loops start from it so only missing defenders are made.
    /// </summary>
    int m_defendersCreated;
    /// <summary>
    /// Null until OnAddedToSimulation; the null checks below make calls before that do nothing.
    /// </summary>
    List<EntityController> m_defenders;
    /// <summary>
    /// With m_moveCooldown, limits random re-facing in FixedUpdate to once per cooldown, measured
    /// in Main.getTime units.
    /// </summary>
    double m_lastMoveTime;
    double m_moveCooldown = 5.0;
    int m_maxDefenders;
    int m_defenderLevel;
    /// <summary>
    /// Holds the target's body rather than a copy of its position, so FixedUpdate follows it as it
    /// moves.
    /// </summary>
    IsoBody m_target;
    EntityController ec;

    public GarrisonedDefenderHelper(EntityController ec)
    {
        this.ec = ec;
    }

    public GarrisonedDefenderHelperConfig Config()
    {
        return ec.c.garrisonedDefenderHelperConfig;
    }

    /// <summary>
    /// Walks down from the building's level to the nearest level that has placements; e.g.
    /// placements for levels 1 and 4 with building level 6 gives the level 4 list. Returns null
    /// when no level from the current one down to 1 has an entry, including at level 0.
    /// </summary>
    List<EntityPlacementConfig> GetListForLevel()
    {
        for (int level = ec.GetLevel() ; level > 0 ; level--)
            if (Config().placements.ContainsKey(level))
                return Config().placements[level];
        return null;
    }

    public void OnAddedToSimulation()
    {
        // Resets all per-run state, so a building re-added to the simulation starts a fresh
        // garrison.
        m_target = null;
        m_pauseUpdates = false;
        m_defendersCreated = 0;
        m_attackerIndex = 0;
        m_lastMoveTime = Main.getTime();
        m_defenders = new List<EntityController>();

        // Level and count must be read from stats before creation, since CreateGarrisonedDefender
        // stops at m_maxDefenders and uses the stored defender level.
        SetDefenderLevel();
        SetMaxDefenders();

        int maxDefenders = MaxDefenders();

        // An upgrading building gets no defenders here; CancelUpgrade creates them if the upgrade
        // is cancelled.
        if(!ec.IsUpgrading())
        {
            for (int i = m_defendersCreated ; i < maxDefenders ; i++)
                CreateGarrisonedDefender();

            IdleDefenders();
        }
    }

    public void OnRemovedFromSimulation()
    {
        if (this.m_defenders != null)
        {
            foreach (EntityController ec in this.m_defenders)
            {
                // Each defender is detached from the building's transform before it is removed
                // from the simulation.
                ec.transform.parent = null;
                Main.GetInstance().RemoveFromSimulation(ec);
            }
            this.m_defenders.Clear();
        }
        // Zeroing the count lets the next creation pass start again at placement slot 0.
        m_defendersCreated = 0;
    }

    public void OnKilled()
    {
        OnRemovedFromSimulation();
    }

    public void StartUpgrade()
    {
        OnRemovedFromSimulation();
    }

    public void CancelUpgrade()
    {
        // Relies on m_maxDefenders set earlier by OnAddedToSimulation or OnLevelUp; StartUpgrade
        // left the count at 0, so every slot is recreated.
        int maxDefenders = MaxDefenders();
        for (int i = m_defendersCreated ; i < maxDefenders ; i++)
            CreateGarrisonedDefender();

        IdleDefenders();
    }

    public void OnLevelUp()
    {
        if (this.m_defenders != null)
        {
            // SetDefenderLevel also re-levels existing non-general defenders; the creation loop
            // then adds any slots the new garrison count allows.
            SetDefenderLevel();
            SetMaxDefenders();

            int maxDefenders = MaxDefenders();
            for (int i = m_defendersCreated ; i < maxDefenders ; i++)
                CreateGarrisonedDefender();

            int j = 0;
            // Existing defenders move to the new level's offsets by index: defender j takes
            // placement j, and placements beyond the defender count are skipped.
            List<EntityPlacementConfig> list = GetListForLevel();

            if(list != null){
                foreach (EntityPlacementConfig placement in list)
                {
                    if (this.m_defenders.Count > j)
                    {
                        // Local position is zeroed before ForcePosition, as in
                        // CreateGarrisonedDefender, so the offset is applied from the building's
                        // origin.
                        this.m_defenders[j].transform.localPosition = Vector3.zero;
                        this.m_defenders[j].ForcePosition(new Vector3(placement.xOffset, placement.yOffset, placement.zOffset));
                        this.m_defenders[j].display.UpdateShadowPosition();
                    }
                    j++;
                }
            }

            IdleDefenders();
        }
    }


    public void OnMoveStart()
    {
        HideDefenders();
    }

    public void HideDefenders()
    {
        if (this.m_defenders != null)
        {
            foreach (EntityController ec in this.m_defenders)
                ec.display.Hide();
        }
    }

    public void ShowDefenders()
    {
        if (this.m_defenders != null)
        {
            foreach (EntityController ec in this.m_defenders)
                ec.display.Show();
        }
    }

    public void OnMoveComplete()
    {
        ShowDefenders();
    }

    void ChangeDefenderDirections(Vector3 direction)
    {
        // Turns every defender toward the target; all but the current attacker are also set to
        // idle, generals using the se idle on a khan_building and the castle idle otherwise.
        for (int i = 0 ; i < m_defendersCreated ; i++)
        {
            EntityController ec = m_defenders[i];
            ec.ForceDirection(direction);
            if (m_attackerIndex != i)
            {
                if (ec.HasTag(TagEnum.general))
                {
                    if(this.ec.entityId == TagEnum.khan_building){
                        ec.ChangeDisplayState(TagEnum.idle, TagEnum.se);
                    }else{
                        ec.ChangeDisplayState(TagEnum.idle_castle, TagEnum.n);
                    }
                }
                else
                    ec.ChangeDisplayState(TagEnum.idle, TagEnum.n);
            }
        }
    }

    void ChangeDefenderDirectionsRandom()
    {
        foreach (EntityController ec in this.m_defenders)
        {
            if (ec.HasTag(TagEnum.general))
            {
                if(this.ec.entityId == TagEnum.khan_building){
                    ec.ChangeDisplayState(TagEnum.idle, TagEnum.se);
                }else{
                    ec.ChangeDisplayState(TagEnum.idle_castle, TagEnum.n);
                }
            }
            else
            {

                // Non-generals face along the vector from a random point on the playable edge to
                // the building; generals keep a fixed idle pose.
                Vector3 direction = Util.GetRandomPointOnPlayableEdge();
                ec.isobody.direction = this.ec.isobody.position - direction;
                ec.ChangeDisplayState(TagEnum.idle, TagEnum.n);
            }
        }
    }

    void IdleDefenders()
    {
        foreach (EntityController ec in this.m_defenders)
        {
            if (ec.HasTag(TagEnum.general))
            {
                if(this.ec.entityId == TagEnum.khan_building){
                    ec.ChangeDisplayState(TagEnum.idle, TagEnum.se);
                }else{
                    ec.ChangeDisplayState(TagEnum.idle_castle, TagEnum.n);
                }
            }
            else
                ec.ChangeDisplayState(TagEnum.idle, TagEnum.n);
        }
    }

    void ChangeRandomDefenderState(TagEnum action)
    {
        // Skips the change when the attacker index is past the list, e.g. after RemoveGeneral has
        // shrunk it.
        if (m_defendersCreated > m_attackerIndex)
            m_defenders[m_attackerIndex].ChangeDisplayState(action, TagEnum.n);
    }

    public void FixedUpdate()
    {
        if (!m_pauseUpdates)
        {
            if (this.m_defenders != null)
            {
                // With a target, defenders are re-aimed every tick; without one, random re-facing
                // happens only after the cooldown has passed.
                if (m_target != null)
                    ChangeDefenderDirections(m_target.position - ec.isobody.position);
                else
                {
                    if (Main.getTime() - m_lastMoveTime > m_moveCooldown)
                    {
                        ChangeDefenderDirectionsRandom();
                        m_lastMoveTime = Main.getTime();
                    }
                }
            }
        }
    }

    public void SetTarget(EntityController target)
    {
        if (target != null)
            m_target = target.isobody;
        else
            m_target = null;
    }

    public Vector3 FireProjectile()
    {

        if(m_defendersCreated > 0)
        {
            // The upper bound drops by one on castle buildings; e.g. with 3 defenders the call is
            // RandomRangeForBattle(0, 3) normally and (0, 2) on a castle.
            m_attackerIndex = Util.RandomRangeForBattle(0, m_defendersCreated - (ec.HasTag(TagEnum.castle) ? 1 : 0));
            ChangeRandomDefenderState(TagEnum.attack);
            // Defender body positions are offsets from the building, so adding the building's
            // position gives a world location.
            Vector3 location = m_defenders[m_attackerIndex].isobody.position + ec.isobody.position;
            return location;


        }
        // With no defenders the caller gets Vector3.zero rather than a defender position.
        return Vector3.zero;
    }

    void SetMaxDefenders()
    {
        m_maxDefenders = ec.GetStats().Get(TagEnum.garrisoned_number);
    }

    int MaxDefenders()
    {
        return m_maxDefenders;
    }


    void SetDefenderLevel()
    {
        // Generals are skipped because CreateGarrisonedDefender levels them from their own troop
        // level instead.
        m_defenderLevel = ec.GetStats().Get(TagEnum.garrisoned_level);
        if (this.m_defenders != null)
        {
            foreach (EntityController ec in m_defenders)
                if (!ec.HasTag(TagEnum.general))
                    ec.SetLevel(m_defenderLevel);
        }
    }

    int GetDefenderLevel()
    {
        return m_defenderLevel;
    }

    public void CreateGarrisonedDefender()
    {
        // Stops at the stat-driven count; the level's placement list is indexed by
        // m_defendersCreated, so it needs at least that many entries.
        if(m_defendersCreated >= m_maxDefenders)
            return;

        List<EntityPlacementConfig> list = GetListForLevel();
        EntityPlacementConfig placement = list[m_defendersCreated];
        EntityController defender;
        // A general slot is filled only when the building has an active general and it should
        // defend or the player is at a peaceful home. Otherwise the method returns without
        // advancing m_defendersCreated, so later slots in the same creation loop are not created
        // either.
        if (placement.type == TagEnum.general)
        {
            TagEnum name = ec.GetActiveGeneral();
            if(name != TagEnum.none){
                if (ec.ShouldGeneralDefend() || Main.GetInstance().IsAtPeacefulHome())
                {
                    defender = GameObjectFactory.CreateEntityByConfig(name, ec.pm);
                    if(this.ec.entityId == TagEnum.khan_building){
                        defender.ChangeDisplayState(TagEnum.idle, TagEnum.se);
                    }else{
                        defender.ChangeDisplayState(TagEnum.idle_castle, TagEnum.n);
                    }
                    defender.display.HideGeneralGlow();
                }else{
                    return;
                }
            }else{
                return;
            }

        }
        else
            defender = GameObjectFactory.CreateEntityByConfig(placement.type, ec.pm);

        // Parenting to the building's display makes the placement offsets relative to the
        // building.
        Util.Parent(defender.gameObject, ec.display.display);
        defender.transform.localPosition = Vector3.zero;

        if (Main.GetInstance().IsAtPeacefulHome())
            defender.SetEntityColor(GlobalVars.GoodGuyColor);
        else
            defender.SetEntityColor(GlobalVars.BadGuyColor);

        if (!defender.HasTag(TagEnum.general))
            defender.SetLevel(GetDefenderLevel());
        else
            defender.SetLevel(ec.pm.GetTroopLevel(ec.GetActiveGeneral()));

        // Runs the defender's add and remove callbacks, then sets the object active again so it
        // ends active whatever those callbacks did.
        defender.gameObject.SetActive(true);
        defender.OnAddedToSimulation();
        defender.OnRemovedFromSimulation();
        defender.gameObject.SetActive(true);
        this.m_defenders.Add(defender);
        defender.transform.localPosition = Vector3.zero;
        defender.ForcePosition(new Vector3(placement.xOffset, placement.yOffset, placement.zOffset));
        defender.display.UpdateShadowPosition();
        // Incremented last so it still equals the index of the placement just used.
        m_defendersCreated++;
    }

    public void RemoveGeneral()
    {
        if (m_defenders != null)
        {
            // If several defenders carry the general tag, only the last one found is removed.
            EntityController general = null;
            foreach (EntityController ec in m_defenders)
            {
                if (ec.HasTag(TagEnum.general))
                {
                    general = ec;
                }
            }
            if (general != null)
            {
                m_defenders.Remove(general);
                // Keeps the count equal to the list size; the remaining defenders keep their
                // positions.
                m_defendersCreated--;
                general.transform.parent = null;
                Main.GetInstance().RemoveFromSimulation(general);
            }
        }
    }
}
