/*
 * Represents one step of the guided sequence run by RailsMgr. It reads the step's attributes from
 * its RailStepConfig, finds the UI GameObject those attributes point at, and steers an arrow onto
 * it. TryGetUIGameObject is the shared lookup: GetGameObjectName and GetGameObjectTag fall back to
 * the OBJECT_NAME attribute when it finds nothing, and PositionAndRotateArrow polls it until a
 * target appears. UpdatePositionAndRotationOfArrow is the per-frame entry point, and it starts a
 * fresh PositionAndRotateArrow coroutine on Main about six times a second.
 */
using System.Collections;
using System.Collections.Generic;
using System;

using UnityEngine;
using Holoville.HOTween;

public class RailStep
{
  /// <summary>
  /// Attribute keys read through config.GetAttribValue. UI_PATH, ACTION_BUTTON, HUD_BUTTON,
  /// MARKET_CATEGORY, MARKET_ITEM, CLAIM_BUTTON, QUEST_TIMER and BLACKSMITH_BUTTON choose how
  /// TryGetUIGameObject finds the target, and OBJECT_NAME is the name fallback.
  /// </summary>
  public const string ATTRIB_AMOUNT = "AMOUNT";
  public const string ATTRIB_TALKING_HEAD_TEXT = "TALKING_HEAD_TEXT";
  public const string ATTRIB_TALKING_HEAD_TEXT_ID = "TALKING_HEAD_TEXT_ID";
  public const string ATTRIB_RAIL_ID = "RAIL_ID";
  public const string ATTRIB_SEQUENCE_ID = "SEQUENCE_ID";
  public const string ATTRIB_TROOP_NAME = "TROOP_NAME";
  public const string ATTRIB_CREATE_NAME = "CREATE_NAME";
  public const string ATTRIB_RESOURCE_NAME = "RESOURCE_NAME";
  public const string ATTRIB_CITIZENS = "CITIZENS";
  public const string ATTRIB_ORIGINAL_ENTITY_NAME = "ORIGINAL_ENTITY_NAME";
  public const string ATTRIB_REPLACEMENT_ENTITY_NAME = "REPLACEMENT_ENTITY_NAME";
  public const string ATTRIB_TIME = "TIME";
  public const string ATTRIB_LOCK_OBJECT = "LOCK_OBJECT";
  public const string ATTRIB_ENSURE_SELECT_OBJECT = "ENSURE_SELECT_OBJECT";
  public const string ATTRIB_FOCUS_OBJECT = "FOCUS_OBJECT";
  public const string ATTRIB_ZOOM_LEVEL = "ZOOM_LEVEL";
  public const string ATTRIB_DELAYED_TAPS = "DELAYED_TAPS";
  public const string ATTRIB_FTUE_MILESTONE = "FTUE_MILESTONE";
  public const string ATTRIB_DELAY_AMOUNT = "DELAY_AMOUNT";
  public const string ATTRIB_FORCE_SELECT_OBJECT = "FORCE_SELECT_OBJECT";
  public const string ATTRIB_CAMERA_POSITION = "CAMERA_POSITION";
  public const string ATTRIB_CAMERA_ORTHOGRAPHIC_SIZE = "CAMERA_ORTHOGRAPHIC_SIZE";
  public const string ATTRIB_OBJECT_NAME = "OBJECT_NAME";
  public const string ATTRIB_UI_PATH = "UI_PATH";
  public const string ATTRIB_ACTION_BUTTON = "ACTION_BUTTON";
  public const string ATTRIB_HUD_BUTTON = "HUD_BUTTON";
  public const string ATTRIB_MARKET_CATEGORY = "MARKET_CATEGORY";
  public const string ATTRIB_MARKET_ITEM = "MARKET_ITEM";
  public const string ATTRIB_CLAIM_BUTTON = "CLAIM_BUTTON";
  public const string ATTRIB_QUEST_TIMER = "QUEST_TIMER";
  public const string ATTRIB_BLACKSMITH_BUTTON = "BLACKSMITH_BUTTON";
  public const string ATTRIB_REGISTER_NOTIFICATIONS_DELAY = "REGISTER_NOTIFICATIONS_DELAY";

  /// <summary>
  /// Transform.Find prefixes relative to the UI root, with the attribute value appended as the
  /// child name; a MARKET_CATEGORY of X is looked up at MarketWin/RootWin/CategoriesWin/X.
  /// </summary>
  public const string PATH_MARKET_CATEGORY = "MarketWin/RootWin/CategoriesWin/";
  public const string PATH_MARKET_ITEM = "MarketWin/RootWin/AnchorClippedWin/ClippedWin/UIGrid/";
  public const string PATH_MARKET_ITEM_SPECIAL = "MarketWin/RootWin/AnchorClippedWin/ClippedWin/";
  public const string PATH_ACTION_BUTTON_PREFIX = "HudWin/anchor_bottom/ActionIconWin/Grid/";
  public const string PATH_HUD_BOTTOM_LEFT_BUTTON = "HudWin/Anchor - Bottom Left/";
  public const string PATH_HUD_BOTTOM_RIGHT_BUTTON = "HudWin/Anchor - Bottom Right/";
  public const string PATH_HUD_TOP_LEFT_BUTTON = "HudWin/Anchor - Top Left/";
  public const string PATH_HUD_TOP_RIGHT_BUTTON = "HudWin/Anchor - Top Right/";
  public const string PATH_QUEST_WIN_CONTAINER = "QuestWin/Anchor/AnimationParent/Container/";
  public const string PATH_BLACKSMITH_ITEM = "ResearchWin/Anchor/AnimationParent/DraggableWin/Grid/";

  public const float UPDATE_TIME = 0.1667f;

  private readonly RailStepConfig m_config;
  private float m_time;

  public bool DelayedArrowSeen = false; // Whether this arrow has been shown as soon as the arrow appears

  public RailStepConfig config;

  public RailStep(RailStepConfig config)
  {
    this.config = config;
    this.DelayedArrowSeen = false;
  }

  public int CurrentAmount { get; set; }

  public int DesiredAmount { get; set; }

  /// <summary>
  /// Will return the object name for the attribute object name if there is one. Otherwise, will return the name of
  /// the game object for the UI element.
  /// </summary>
  /// <returns>The name of the gameobject, or its UI equivalent.</returns>
  public string GetGameObjectName()
  {
    GameObject uiObject;
    if (this.TryGetUIGameObject(out uiObject))
    {
      return uiObject.name;
    }

    return this.config.GetAttribValue(ATTRIB_OBJECT_NAME);
  }

  public TagEnum GetGameObjectTag()
  {
    // The tag comes from the resolved name, so the name of a found UI target takes precedence over
    // OBJECT_NAME.
    return Tag.GetTagFromString(this.GetGameObjectName());
  }

  public bool HasTags(TagEnum tag)
  {
    return this.config.tags.Contains(tag);
  }

  public IEnumerator PositionAndRotateArrow(GameObject arrow)
  {
    // The arrow is activated before any target is known; while it waits, it is hidden by fading
    // rather than by deactivating it.
    arrow.SetActive(true);
    GameObject uiObject = null;

    // Render Arrow
    while (uiObject == null)
    {
      // Ends the coroutine once RailsMgr has moved on to another step, so an outdated step stops
      // steering the arrow.
      if (RailsMgr.Instance.CurrentStep() != this)
      {
        yield return false;
        yield break;
      }

      this.TryGetUIGameObject(out uiObject);

      // The loop only tests for null. A found but inactive object therefore fades the arrow out,
      // waits one frame and then leaves the loop, and the arrow is still tweened onto it.
      if (uiObject == null || uiObject.activeSelf == false)
      {
        Util.FadeOutArrow(arrow);
        yield return new WaitForEndOfFrame();
        continue;
      }

      Util.FadeInArrow(arrow);
    }

    //Resolve position of arrow
    Vector3 worldCoordinates = uiObject.transform.position;
    // With a BoxCollider, the point is shifted by minus half the collider centre, scaled by
    // lossyScale; a centre.x of 40 with a scale.x of 0.01 gives a shiftX of -0.2.
    BoxCollider collider = uiObject.GetComponent<BoxCollider>();
    Vector3 scale = uiObject.transform.lossyScale;
    if (collider != null)
    {
      float shiftX = scale.x * -(collider.center.x / 2);
      float shiftY = scale.y * -(collider.center.y / 2);
      worldCoordinates += new Vector3(shiftX, shiftY, 0);
    }
    // The implicit Vector3-to-Vector2 conversion drops the z of worldCoordinates.
    Vector2 cartesianCoordinates = this.WorldToCartesianCoordinates(worldCoordinates);

    //Resolve rotation of arrow
    int rotation = (int)Math.Round(Math.Atan2(cartesianCoordinates.y, cartesianCoordinates.x) * 180 / Math.PI, MidpointRounding.AwayFromZero);

    // Rotation is the angle of the screen-centre offset in degrees, rounded away from zero. On a
    // 1920x1080 screen, a target at pixel (1440, 810) gives (0.25, 0.25) and so 45. Position and
    // rotation are tweened separately over ARROW_MOVE_SPEED, and the arrow keeps its own z and its
    // x and y Euler angles.
    HOTween.To(arrow.transform,
      GlobalVars.ARROW_MOVE_SPEED,
      new TweenParms().Prop(
        "position",
        new Vector3(worldCoordinates.x, worldCoordinates.y, arrow.transform.position.z)
      )
    );

    HOTween.To(arrow.transform,
      GlobalVars.ARROW_MOVE_SPEED,
      new TweenParms().Prop(
        "rotation",
        new Vector3(arrow.transform.eulerAngles.x, arrow.transform.eulerAngles.y, rotation)
      )
    );
  }

  public void UpdatePositionAndRotationOfArrow(GameObject arrow)
  {
    // m_time is reset to zero rather than reduced by UPDATE_TIME, so any overshoot is discarded.
    this.m_time += Time.deltaTime;
    if (this.m_time >= UPDATE_TIME)
    {
      this.m_time = 0;
      // Started on Main because RailStep does not derive from MonoBehaviour and so cannot start
      // coroutines itself.
      Main.GetInstance().StartCoroutine(this.PositionAndRotateArrow(arrow));
    }
  }

  public string GetAttribValue(string key)
  {
    return this.config.GetAttribValue(key);
  }

  /// <summary>
  /// Projects through the UI camera, then divides each axis's offset from screen centre by its own
  /// screen dimension, so on-screen points fall in about -0.5 to 0.5 on both axes.
  /// </summary>
  private Vector2 WorldToCartesianCoordinates(Vector2 coordinates)
  {
    Camera uiCamera = Main.GetInstance().uiCamera.camera;
    Vector2 screenCoordinates = uiCamera.WorldToScreenPoint(coordinates);
    Vector2 result = new Vector2(
      (screenCoordinates.x - (Screen.width / 2f)) / Screen.width,
      (screenCoordinates.y - (Screen.height / 2f)) / Screen.height
    );

    return result;
  }

  /// <summary>
  /// Attributes are checked in a fixed order and only the first non-empty one is used. The
  /// HUD, market and blacksmith lookups take .gameObject without a null check, so those paths must
  /// exist under the UI root.
  /// </summary>
  private bool TryGetUIGameObject(out GameObject gameObject)
  {
    gameObject = null;
    Transform uiRoot = Main.GetInstance().uiRoot.transform;

    if (!string.IsNullOrEmpty(this.GetAttribValue(ATTRIB_UI_PATH)))
    {
      var path = this.GetAttribValue(ATTRIB_UI_PATH);
      // UI_PATH is a full path under the UI root; if it is missing, the result stays null and the
      // method returns false.
      Transform target = uiRoot.Find(path);
      if (target != null)
      {
        gameObject = target.gameObject;
      }
    }
    else if (!string.IsNullOrEmpty(this.GetAttribValue(ATTRIB_ACTION_BUTTON)))
    {
      Transform button = uiRoot.Find(PATH_ACTION_BUTTON_PREFIX + this.GetAttribValue(ATTRIB_ACTION_BUTTON));
      if (button)
      {
        gameObject = button.gameObject;
      }
    }
    else if (!string.IsNullOrEmpty(this.GetAttribValue(ATTRIB_HUD_BUTTON)))
    {
      // HUD anchors are tried in the order bottom-left, bottom-right, top-left, top-right, and the
      // first anchor holding the named child wins.
      Transform button = uiRoot.Find(PATH_HUD_BOTTOM_LEFT_BUTTON + this.GetAttribValue(ATTRIB_HUD_BUTTON));
      if (button == null)
      {
        button = uiRoot.Find(PATH_HUD_BOTTOM_RIGHT_BUTTON + this.GetAttribValue(ATTRIB_HUD_BUTTON));
      }
      if (button == null)
      {
        button = uiRoot.Find(PATH_HUD_TOP_LEFT_BUTTON + this.GetAttribValue(ATTRIB_HUD_BUTTON));
      }
      if (button == null)
      {
        button = uiRoot.Find(PATH_HUD_TOP_RIGHT_BUTTON + this.GetAttribValue(ATTRIB_HUD_BUTTON));
      }
      gameObject = button.gameObject;
    }
    else if (!string.IsNullOrEmpty(this.GetAttribValue(ATTRIB_MARKET_CATEGORY)))
    {
      gameObject = uiRoot.Find(PATH_MARKET_CATEGORY + this.GetAttribValue(ATTRIB_MARKET_CATEGORY)).gameObject;
    }
    else if (!string.IsNullOrEmpty(this.GetAttribValue(ATTRIB_MARKET_ITEM)))
    {
      // The UIGrid child is preferred; the item is looked for directly under ClippedWin only when
      // the grid has none.
      Transform item = uiRoot.Find(PATH_MARKET_ITEM + this.GetAttribValue(ATTRIB_MARKET_ITEM));
      if (item == null)
      {
        item = uiRoot.Find(PATH_MARKET_ITEM_SPECIAL + this.GetAttribValue(ATTRIB_MARKET_ITEM));
      }
      gameObject = item.gameObject;
    }
    else if (!string.IsNullOrEmpty(this.GetAttribValue(ATTRIB_CLAIM_BUTTON)))
    {
      // Slot numbers are one-based: index is one more than the position of the first quest whose
      // reward can be claimed, so a claimable quests[1] gives QuestSlot02/ClaimButton02. With no
      // claimable quest, index stays 0 and the path names slot 00, which returns false if no such
      // slot exists.
      int index = 0;
      List<Quest> quests = QuestMgr.instance.GetCurrentQuests();
      for (int i = 0; i < quests.Count; ++i)
      {
        if (quests[i].CanClaimReward())
        {
          index = (i + 1);
          break;
        }
      }

      string slot = "QuestSlot0" + index + "/ClaimButton0" + index;

      if (uiRoot.Find(PATH_QUEST_WIN_CONTAINER + slot) == null)
      {
        gameObject = null;
        return false;
      }

      gameObject = uiRoot.Find(PATH_QUEST_WIN_CONTAINER + slot).gameObject;
    }
    else if (!string.IsNullOrEmpty(this.GetAttribValue(ATTRIB_QUEST_TIMER)))
    {
      // Uses the same slot scheme as the claim button, keyed on the first timed quest and pointing
      // at its time label.
      int index = 0;
      List<Quest> quests = QuestMgr.instance.GetCurrentQuests();
      for (int i = 0; i < quests.Count; ++i)
      {
        if (quests[i].IsTimedQuest())
        {
          index = (i + 1);
          break;
        }
      }

      string slot = "QuestSlot0" + index + "/TimeLabel0" + index;

      if (uiRoot.Find(PATH_QUEST_WIN_CONTAINER + slot) == null)
      {
        gameObject = null;
        return false;
      }

      gameObject = uiRoot.Find(PATH_QUEST_WIN_CONTAINER + slot).gameObject;
    }
    else if (!string.IsNullOrEmpty(this.GetAttribValue(ATTRIB_BLACKSMITH_BUTTON)))
    {
      // The child is named after the unique unit of the player's nation; concatenating the TagEnum
      // uses its enum name.
      TagEnum nation = Main.GetInstance().pm.GetNation();
      TagEnum troop = NationConfig.Get(nation).uniqueUnit;
      Transform item = uiRoot.Find(PATH_BLACKSMITH_ITEM + troop);
      gameObject = item.gameObject;
    }

    if (gameObject != null)
    {
      // This code is to account for the problem where a child can be disabled, but have other siblings
      // that are active. It's a very edge case thing though; the button at play is currently disabled
      // so we need to loop through the buttons to mark on the first which is active
      if (gameObject.activeSelf == false && gameObject.transform.parent != null)
      {
        foreach (Transform child in gameObject.transform.parent.transform)
        {
          if (child.name == gameObject.name && child.gameObject.activeSelf == true)
          {
            gameObject = child.gameObject;
          }
        }
      }

      return true;
    }

    return false;
  }
}
