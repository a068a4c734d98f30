/*
 * Holds the gold a fleeing caravan drops. InitLoot copies the caravan's health, gold and fill
 * level. Stealing takes gold out of this entity's stats and reports the amount to the caravan.
 * Health reaching zero switches the state machine to destroyed, which records the death with the
 * battle manager.
 */
using UnityEngine;

public class CaravanLootHelper {
    public const string STATE_IDLE = "state_idle";
    public const string STATE_DESTROYED = "destroyed";

    private StateMachine m_stateMachine;
    private double m_startTime;

    private int m_maxHealth;
    private int m_health;

    private EntityController ec;
    private StatsHelper2 m_stats;

    private EntityController m_caravan;
    private int m_initialLoot;
    private int m_fillPercent;

    private bool m_dead;

    public CaravanLootHelper(EntityController ec) {
        this.ec = ec;
        m_stats = ec.m_stats;

        m_stateMachine = new StateMachine();
        m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;
    }

    public void FixedUpdate()
    {
        m_stateMachine.Tick();
    }

    public void OnAddedToSimulation()
    {
        // Fill percent picks the sprite: 35 or below shows default, 36 to 69 medium, and 70 and
        // above large.
        if (m_fillPercent > 35 && m_fillPercent < 70) {
            ec.display.changeState("medium");
        }
        else if (m_fillPercent >= 70) {
            ec.display.changeState("large");
        }
        else {
            ec.display.changeState("default");
        }
    }

    public void Reset()
    {
        m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;
        m_health = m_maxHealth;

        m_dead = false;

        m_maxHealth = 1;

        m_caravan = null;
        m_initialLoot = 0;
        m_fillPercent = 0;
    }

    public void SetMaxHealth(int amount) {
        m_maxHealth = amount;
    }

    public void InitLoot(EntityController caravan) {
        m_caravan = caravan;

        // Health starts at the caravan's maximum health, truncated to a whole number.
        m_maxHealth = m_health = (int)m_caravan.GetMaxHealth();
        m_initialLoot = m_caravan.GetInitialBattleResourcesAvailable(TagEnum.GOLD);
        m_stats.Set(TagEnum.GOLD, m_caravan.GetInitialBattleResourcesAvailable(TagEnum.GOLD));
        m_fillPercent = m_caravan.GetFillPercent();
    }

    public int GetHealth() {
        return m_health;
    }

    public int GetMaxHealth() {
        return m_maxHealth;
    }

    public int GetInitialBattleResourcesAvailable(TagEnum type) {
        if (type == TagEnum.GOLD) {
            return m_initialLoot;
        } else {
            return 0;
        }
    }

    public int GetAvailableBattleResources(TagEnum type) {
        // Gold still left, as opposed to the amount set by InitLoot.
        return m_stats.Get(type);
    }

    public void StealResource(TagEnum type, int amount) {
        m_stats.Update(type, -amount);
        m_caravan.UpdateLoot(type, amount);

        // The caravan update is not pushed during a replay.
        if (!Main.GetInstance().IsInReplay()) {
            Main.GetInstance().UpdateEntity(m_caravan);
        }
    }

    public void UpdateHealth(float delta)
    {
        // The delta is truncated toward zero, so a hit of −2.7 removes 2 and a hit smaller than 1
        // removes nothing.
        m_health += (int)(delta);
        DebugTextDisplay.FireBubbleText(delta.ToString(), ec);

        if (m_health <= 0)
        {
            m_stateMachine.nextState = STATE_DESTROYED;
            m_dead = true;
        }
    }

    public bool IsDead()
    {
        return m_dead;
    }

    public void InitOnceOnCreateNew()
    {
        // Handlers are registered here, after the constructor has already set the idle state.
        m_stateMachine.register(STATE_IDLE, StateMachine.ON_ENTER, () => {
            ec.display.changeState("default");
        });

        m_stateMachine.register(STATE_DESTROYED, StateMachine.ON_ENTER, () => {
            ec.display.changeState(STATE_DESTROYED);
            
            Main.GetInstance().battleMgr.RecordDeath(ec);
        });
    }
}
