/*
 * Switches an NGUI sprite among four configured sprite names according to a button state and
 * whether the object's collider is enabled. Setting state or isEnabled refreshes the sprite only
 * when the value actually changes. OnEnable and releasing a press refresh it too, and each refresh
 * resizes the sprite to its pixel size.
 */
using UnityEngine;

[ExecuteInEditMode]
[AddComponentMenu("NGUI/UI/Multistate Image Button")]
public class UIMultistateImageButton : MonoBehaviour
{
  public UISprite target;
  public string normalSprite;
  public string lockedSprite;
  public string completedSprite;
  public string progressSprite;

  public enum ImageButtonState : byte
  {
    NORMAL = 0,
    LOCKED,
    COMPLETED,
    PROGRESS,
  }
  ImageButtonState m_state;
  public ImageButtonState state
  {
    get
    {
      return m_state;
    }
    set
    {
      if (m_state != value)
      {
        m_state = value;
        UpdateImage();
      }
    }
  }

  public bool isEnabled
  {
    get
    {
      Collider col = collider;
      // With no collider the button counts as disabled, so UpdateImage shows lockedSprite.
      return col && col.enabled;
    }
    set
    {
      Collider col = collider;
      if (!col) return;

      if (col.enabled != value)
      {
        col.enabled = value;
        UpdateImage();
      }
    }
  }

  void Awake()
  {
    // Falls back to the first UISprite among the children when none is assigned.
    if (target == null)
      target = GetComponentInChildren<UISprite>();
  }

  void OnEnable()
  {
    UpdateImage();
  }

  void UpdateImage()
  {
    if (target != null)
    {
      if (isEnabled)
      {
        switch (state)
        {
          case ImageButtonState.NORMAL:
            target.spriteName = normalSprite; 
            break;
          case ImageButtonState.LOCKED:
            target.spriteName = lockedSprite;
            break;
          case ImageButtonState.COMPLETED:
            target.spriteName = completedSprite;
            break;
          case ImageButtonState.PROGRESS:
            target.spriteName = progressSprite;
            break;
        }
      }
      else
      {
        // A disabled button shows lockedSprite whatever its state.
        target.spriteName = lockedSprite;
      }
      target.MakePixelPerfect();
    }
  }

  void OnHover(bool isOver)
  {
    if (enabled && target != null)
    {
      target.MakePixelPerfect();
    }
  } 

  void OnPress(bool pressed)
  {
    if (pressed)
    {
      target.MakePixelPerfect();
    }
    else
    {
      UpdateImage();
    }
  }
}
