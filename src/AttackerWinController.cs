/*
 * Displays the attacker's food and gold during a battle as labels and fill sliders. Init stores
 * the battle manager, and GatherStartingInfo must run after it to seed the current and maximum
 * values. FixedUpdate then polls the attacker model on each physics step and eases the shown
 * values toward the real totals, capped at their maximums.
 */
using UnityEngine;

public class AttackerWinController : MonoBehaviour
{    
    public UILabel currentGoldLabel;
    public UISlider goldSlider;
    public UILabel currentFoodLabel;
    public UISlider foodSlider;

    private BattleMgr m_stats;
    private int m_currentFood;
    private int m_maxFood;
    private int m_currentGold;
    private int m_maxGold;

    /// <summary>
    /// Multiplied by Time.deltaTime to get the lerp fraction; with a 0.02 step that is 0.2, so a
    /// shown 100 heading to 200 becomes 120.
    /// </summary>
    private float interpolationValue = 10.0f;

    public void Init(BattleMgr stats)
    {
        m_stats = stats;
    }

    public void GatherStartingInfo() {
        PlayerModel playerModel = m_stats.GetAttackerModel();
      
        TagEnum nation = playerModel.GetNation();
        int age = playerModel.GetAge();
        string ageName = "";
        
        if(nation != TagEnum.DEFAULT) {
            ageName = NationConfig.Get(nation).GetDisplayName() + " - ";
        }
        
        ageName += Age.GetAgeName(age);
                    
        m_currentFood  = playerModel.GetTotalStat(TagEnum.FOOD);
        m_maxFood = playerModel.GetTotalMaxStat(TagEnum.FOOD);

        m_currentGold = GetCurrentGold();
        m_maxGold = playerModel.GetTotalMaxStat(TagEnum.GOLD);

        UpdateFoodInfo(m_currentFood);
        UpdateGoldInfo(m_currentGold);
    }

    void FixedUpdate()
    {
        UpdateUI();
    }
    
    void UpdateUI() {
        PlayerModel playerModel = m_stats.GetAttackerModel();
        
        // Totals are capped at the maximum so the label and slider never go past full.
        int newFood = Mathf.Min(m_maxFood, playerModel.GetTotalStat(TagEnum.FOOD));
        int newGold = Mathf.Min(m_maxGold, GetCurrentGold());
        
        if(newFood != m_currentFood) {
            UpdateFoodInfo(newFood);
        }
        if(newGold != m_currentGold) {
            UpdateGoldInfo(newGold);
        }
    }

    private void UpdateFoodInfo(int targetFood) {
        float currentFood = Mathf.Lerp(m_currentFood,targetFood, interpolationValue * Time.deltaTime);
        m_currentFood = Mathf.RoundToInt(currentFood);
        currentFoodLabel.text = NumericFormatter.ToDelimitedString(m_currentFood);    
        if (m_maxFood > 0) {
            // The slider uses the unrounded value, and a zero maximum skips the division.
            foodSlider.value = currentFood / m_maxFood;
        }
    }
    
    private void UpdateGoldInfo(int targetGold) {
        float currentGold = Mathf.Lerp(m_currentGold,targetGold, interpolationValue * Time.deltaTime);
        m_currentGold = Mathf.RoundToInt(currentGold);
        currentGoldLabel.text = NumericFormatter.ToDelimitedString(m_currentGold);
        if (m_maxGold > 0) {
            goldSlider.value = currentGold / m_maxGold;
        }
    }

    private int GetCurrentGold()        
    {
        PlayerModel playerModel = m_stats.GetAttackerModel();
        return playerModel.GetTotalStat(TagEnum.GOLD);
    }
}
