using UnityEngine;

/// <summary>
/// This class manages a troop slot in the UnitTestWin, where you can view specific level
/// troops right on the main map, and also view their death, attack animations.
/// </summary>
public class UnitTestSlotController : MonoBehaviour
{
  public UILabel titleLabel;
  public UILabel levelLabel;
  public GameObject increaseLevelButton;
  public GameObject decreaseLevelButton;
  public GameObject selectButton;

  // Constants
  TagEnum m_type;
  EntityController m_barracks;

  // UI/Interaction state
  int m_level;
  bool m_isSelected;

  /// <summary>
  /// This method initializes the controller by passing it the type of troop it represents as
  /// well as the barracks the troop gets added to the simulation for testing.
  /// </summary>
  /// <param name="type">The troop type this slot represents.</param>
  /// <param name="barracks">The barracks to spawn the troop(s) from as its children.</param>
  public void Init(TagEnum type, EntityController barracks)
  {
    m_type = type;
    m_barracks = barracks;
    m_level = 1;
    m_isSelected = false;

    // Increase button
    InputHandler inputHandlerIncrease = (InputHandler)increaseLevelButton.AddComponent("InputHandler");
    inputHandlerIncrease.OnClickEventCallback += new InputHandler.OnClickEvent(() =>
    {
      if (m_level < TroopConfig.GetMaxLevel(m_type))
      {
        m_level++;
        UpdateTroopDisplay();
        UpdateUI();
      }
    });

    // Decrease button
    InputHandler inputHandlerDecrease = (InputHandler)decreaseLevelButton.AddComponent("InputHandler");
    inputHandlerDecrease.OnClickEventCallback += new InputHandler.OnClickEvent(() =>
    {
      if (m_level > 1)
      {
        m_level--;
        UpdateTroopDisplay();
        UpdateUI();
      }
    });

    // Select button
    InputHandler inputHandlerSelect = (InputHandler)selectButton.AddComponent("InputHandler");
    inputHandlerSelect.OnClickEventCallback += new InputHandler.OnClickEvent(() =>
    {
      // Deselect other slots
      WinMgr.GetInstance().unitTestWin.ResetSelected();

      m_isSelected = true;

      // Clean troops
      var units = new System.Collections.Generic.List<EntityController>();
      units.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.troop));
      foreach (var unit in units)
      {
        Main.GetInstance().RemoveFromSimulation(unit);
      }

      // Add troops
      for (int i = 0; i < 5; i += 1)
      {
        Util.AddTroopToSimulation(m_barracks, m_type, TroopCampHelper.MethodToFormation.MOVE, false);
      }
      WinMgr.GetInstance().unitTestWin.UpdateUI();
      WinMgr.GetInstance().unitTestWin.UpdateUnitPortrait(m_type, m_level);
    });
  }

  /// <summary>
  /// Updates the UI of the slot controller given the current state. If this controller is in a
  /// selected state, it allows dynamically upgrading its currently selected troop so artists can
  /// see changes live.
  /// </summary>
  void UpdateTroopDisplay()
  {
    var troops = Main.GetInstance().tagQuery.Get(m_type);
    foreach (var troop in troops)
    {
      troop.SetLevel(m_level);
      troop.ChangeDisplayState(TagEnum.idle);
    }
    WinMgr.GetInstance().unitTestWin.UpdateUnitPortrait(m_type, m_level);
  }

  /// <summary>
  /// Updates the UI to be in sync with the currently selected type and level for this slot.
  /// </summary>
  public void UpdateUI()
  {
    var name = TroopConfig.GetDisplayName(m_type, m_level);
    this.titleLabel.text = name;

    // This shows additional buttons if selected
    if (m_isSelected)
    {
      selectButton.SetActive(false);
      this.levelLabel.gameObject.SetActive(true);
      increaseLevelButton.gameObject.SetActive(true);
      decreaseLevelButton.gameObject.SetActive(true);
      this.levelLabel.text = m_level.ToString();
    }
    else
    {
      selectButton.SetActive(true);
      this.levelLabel.gameObject.SetActive(false);
      increaseLevelButton.gameObject.SetActive(false);
      decreaseLevelButton.gameObject.SetActive(false);
    }
  }

  /// <summary>
  /// Sets this slot controller to a selected state.
  /// </summary>
  /// <param name="active">If selected.</param>
  public void SetSelected(bool active)
  {
    m_isSelected = active;
  }
}
