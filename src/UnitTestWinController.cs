using UnityEngine;

/// <summary>
/// This class controls the Unit Test Win, which allows designers and artists to view any troop
/// at any level in the main map, and also play different animations.
/// </summary>
public class UnitTestWinController : MonoBehaviour
{
  // Widget references
  public GameObject armyGrid;
  public GameObject armySlot;
  public GameObject closeButton;
  public UILabel nationLabel;
  public GameObject nationButton;
  public GameObject playAttack;
  public GameObject playHurt;
  public GameObject playDeath;
  public GameObject playWalk;
  public UISprite troopSprite;

  // UI/Interaction state
  System.Collections.Generic.List<UnitTestSlotController> m_slotControllers;
  bool m_slotsCreated;
  TagEnum m_nation;
	System.Collections.Generic.List<TagEnum> m_nationKeys;
	TagEnum m_troop;
	int m_level;

  /// <summary>
  /// This must be called after creation to init state. Sets up UI callbacks, and armySlot serialized
  /// widget template.
  /// </summary>
  public void Init()
  {
    // Close button, which hides the window
    var inputHandlerClose = (InputHandler)closeButton.AddComponent("InputHandler");
    inputHandlerClose.OnClickEventCallback += new InputHandler.OnClickEvent(() =>
    {
      WinMgr.GetInstance().SetActiveAnimated(this.gameObject, false);
      GlobalVars.inUnitTestMode = false;
    });

    // Nation button, which cycles the user's civilization so the troops look different
    var inputHandlerNation = (InputHandler)nationButton.AddComponent("InputHandler");
    inputHandlerNation.OnClickEventCallback += new InputHandler.OnClickEvent(() =>
		{
      // Advances to the next nation and wraps to the first one after the last. A nation not in the
      // list also restarts at index 0.
      int newIndex = 0;
			if (m_nationKeys.Contains(m_nation)
				&& m_nationKeys.IndexOf(m_nation) != m_nationKeys.Count - 1)
			{
				newIndex = m_nationKeys.IndexOf(m_nation) + 1;
			}

			m_nation = m_nationKeys[newIndex];
      
      Main.GetInstance().pm.SetNation(m_nation, true);
      UpdateUI();

			var troops = Main.GetInstance().tagQuery.Get(m_troop);
			foreach (var troop in troops)
			{
				troop.InvalidateCachedArtset();
				troop.ChangeDisplayState(TagEnum.attack);
			}
			UpdateUnitPortrait(m_troop, m_level);
		});

    // Play attack
    var barracks = Main.GetInstance().tagQuery.Get(TagEnum.barracks)[0];
    var inputHandlerAttack = playAttack.AddComponent<InputHandler>();
    inputHandlerAttack.OnClickEventCallback += new InputHandler.OnClickEvent(() =>
    {
      foreach (var troop in barracks.GetTroops())
      {
        if (troop.gameObject.activeSelf)
        {
          AudioMgr.Play(troop, AudioClipAction.Attack);
          troop.display.DoInteruptingAnimation(TagEnum.attack, 2f);
        }
      }
    });

    // Play hurt
    var inputHandlerHurt = playHurt.AddComponent<InputHandler>();
    inputHandlerHurt.OnClickEventCallback += new InputHandler.OnClickEvent(() =>
    {
      foreach (var troop in barracks.GetTroops())
      {
        if (troop.gameObject.activeSelf)
        {
          AudioMgr.Play(troop, AudioClipAction.Hurt);
          troop.display.DoInteruptingAnimation(TagEnum.attack, 2f);
        }
      }
    });

    // Play die
    var inputHandlerDie = playDeath.AddComponent<InputHandler>();
    inputHandlerDie.OnClickEventCallback += new InputHandler.OnClickEvent(() =>
    {
      foreach (var troop in barracks.GetTroops())
      {
        if (troop.gameObject.activeSelf)
        {
          AudioMgr.Play(troop, AudioClipAction.Die);
          troop.display.DoInteruptingAnimation(TagEnum.die, 2f);
        }
      }
    });

    // Play walk
    var inputHandlerWalk = playWalk.AddComponent<InputHandler>();
    inputHandlerWalk.OnClickEventCallback += new InputHandler.OnClickEvent(() =>
    {
      foreach (var troop in barracks.GetTroops())
      {
        if (troop.gameObject.activeSelf)
        {
          troop.display.DoInteruptingAnimation(TagEnum.walk, 4f);
        }
      }
    });

    // The template is parented under the window and hidden; Show clones it per troop type, and
    // each clone is activated explicitly.
    Util.Parent(armySlot, this.gameObject);
    armySlot.SetActive(false);
    m_slotControllers = new System.Collections.Generic.List<UnitTestSlotController>();

		m_nationKeys = new System.Collections.Generic.List<TagEnum>();
		m_nationKeys.AddRange(Util.GetNationKeys());

  }

  /// <summary>
  /// This method adds a slot controller for each type of supported troop the current barracks
  /// supports. Known issue where all troops must be supported by a single barracks for this
  /// implementation to work.
  /// </summary>
  public void Show()
  {
    // Slots are built only on the first Show, so troop types added to the barracks later will not
    // appear. The nation is also read once here.
    if (!m_slotsCreated)
    {
      var barracks = Main.GetInstance().tagQuery.Get(TagEnum.barracks)[0];
      var types = barracks.GetTroopTypes();
      foreach (var type in types)
      {
        var slot = NGUITools.AddChild(armyGrid, armySlot);
        NGUITools.SetActive(slot, true);
        slot.name = type.ToString();
        var controller = slot.GetComponent<UnitTestSlotController>();
        controller.Init(type, barracks);
        m_slotControllers.Add(controller);
      }
      armyGrid.GetComponent<UIGrid>().repositionNow = true;
      m_slotsCreated = true;
      m_nation = Main.GetInstance().pm.GetNation();
    }

    UpdateUI();
    WinMgr.GetInstance().SetActiveAnimated(this.gameObject);
  }

  /// <summary>
  /// Resets the slot controllers to no selection, so they can perform specific tests.
  /// </summary>
  public void ResetSelected()
  {
    foreach (var controller in m_slotControllers)
    {
      controller.SetSelected(false);
    }
  }

  /// <summary>
  /// This method updates the controller to match the state of the system.
  /// </summary>
  public void UpdateUI()
  {
    nationLabel.text = NationConfig.Get(m_nation).GetDisplayName();
    foreach (var controller in m_slotControllers)
    {
      controller.UpdateUI();
    }
  }

  /// <summary>
  /// Swaps the unit portrait in the corner when the level is changed by the slot controllers.
  /// </summary>
  /// <param name="troop">The type to show.</param>
  /// <param name="level">The level to show.</param>
  public void UpdateUnitPortrait(TagEnum troop, int level)
  {
		m_troop = troop;
		m_level = level;
		string defName = Util.GetUnitSpriteName(troop, level);
		troopSprite.SetUISpriteNameUsingXmlId(defName);
    WinMgr.MakePixelPerfectTimesPercent(troopSprite, 1.66f);
  }
}
