/*
 * Holds an entity's isometric position, direction, box size and touch settings, and passes its
 * moves on to the display. Setting position either snaps at once through ForcePosition (zero-speed
 * units, or while the player drags the unit) or stores a pending target that FixedUpdate commits,
 * keeping lastPosition for interpolation. Reset copies its settings from the entity's
 * IsoBodyConfig through ec, so InitOnceOnCreateNew must assign ec first. A separate last-safe
 * position is recorded on add to simulation, move completion and load, and GetSaveObject writes
 * that position rather than the live one.
 */
using UnityEngine;
using System;
using System.Xml;
using System.Globalization;
using Holoville.HOTween;
using System.Collections.Generic;

public class IsoBody : MonoBehaviour
{
    public delegate void onChangeEvent(IsoBody isoBody);
    public event onChangeEvent onChange;

    public EntityController ec;
    Vector3 m_box;

    Vector3 m_nextPosition;
    public Vector3 lastPosition;
    bool m_updatePosition = false;
    Vector3 m_position;

    public Vector3 lastDirection;
    Vector3 m_direction;
    public float speed;
    float m_touchExtraPadding = 0f;
    float m_touchExtraCornerRadius;
    float m_touchUpOffset;

    static Material m_isoMaterial;

    MeshRenderer m_renderer;

    Vector3 m_lastSafePersistedPosition;
    public bool isBeingMovedByPlayer = false;
    bool m_markedOkForPersistence = false;

    public float lastUpdateDelay;
    Vector3 m_displayPosition;

    public void OnAddedToSimulation()
    {
        isBeingMovedByPlayer = false;
        // Commits any pending target before the unit is registered, so registration uses the final
        // position.
        ForcePosition(m_nextPosition);
        MarkPositionSafeForPersistence();
        if (speed > 0)
        {
            World w = Main.GetInstance().GetWorld();
            int wx = w.GamePosToWorldPosX(m_position);
            int wy = w.GamePosToWorldPosY(m_position);
            // A unit whose cell is rejected is moved to the origin and registered at cell (0,0),
            // and the error is logged.
            try
            {
                w.AddUnit(wx, wy, ec);
            }
            catch (System.Exception e)
            {
                ec.ForcePosition(Vector3.zero);
                w.AddUnit(0, 0, ec);
                DBG.Log(e.Message, DBG.LogSeverity.ERROR);
            }
        }
    }

    public void OnRemovedFromSimulation()
    {
        isBeingMovedByPlayer = false;
    }

    public void DestroyCollision()
    {
    }

    public void LookAt(EntityController go)
    {
        if (go != null)
        {
            // Points from this entity toward the target; the direction setter normalizes the
            // vector and marks the display direction dirty.
            ec.isobody.direction = (go.isobody.position - ec.isobody.position);
        }
        else
        {
            DBG.Log("null_go", DBG.LogSeverity.SEVERE);
        }
    }

    public Vector3 direction
    {
        get 
        {
            return m_direction;
        }
        set
        {
            // The previous heading is kept in lastDirection. The new value is normalized, so a
            // zero vector stays zero.
            lastDirection = m_direction;
            m_direction = value.normalized;
            ec.display.MarkDirectionDirty();
        }
    }

    public Vector3 GetBaseCenter()
    {
        return GetBaseBounds().center;
    }
    
    public Vector3 box
    {
        get { return m_box; }
        set { m_box = value; }
    }

    public float touchExtraPadding { get { return m_touchExtraPadding; } }
    public float touchExtraCornerRadius{ get { return m_touchExtraCornerRadius; } }
    public float touchUpOffset { get { return m_touchUpOffset; } }

	public void ForcePosition(Vector3 pos)
    {               
        ec.display.ForcePosition(pos);
        // The facing is taken from the old m_position, so this must run before the assignment
        // below. If pos equals the current position, a zero direction is passed.
        ec.ForceDirection(pos - m_position);

        // All three positions become equal, so no interpolation is left and the accumulated delay
        // restarts.
        m_nextPosition = m_position = lastPosition = pos;
        lastUpdateDelay = 0f;

        if (ec != null)
            ec.UpdateGroupPositions();
    }

    public void MarkPositionSafeForPersistence()
    {
        m_lastSafePersistedPosition = m_position;
        m_markedOkForPersistence = true;
    }

    Vector3 m_tweenPos;

    /// <summary>
    /// HOTween drives this property by its name "tweenPosition" in TweenToPosition, so renaming it
    /// breaks that tween. Each value is converted from iso to screen space for the display.
    /// </summary>
    public Vector3 tweenPosition
    {
        get { return m_tweenPos; }
        set 
        {
            m_tweenPos = value;
            Vector3 screenPos = IsoTransform.getInstance().isoToScreen(m_tweenPos);
            ec.display.interpolatedPosition = screenPos;
        }
    }

    public void KillTweens()
    {
        HOTween.Kill(this);
    }

    public void TweenToPosition(Vector3 pos)
    {
        // The logical position changes at once; only the displayed position catches up over 0.05
        // s.
        m_position = pos;
        HOTween.To(this, 0.05f, new TweenParms().Prop("tweenPosition", pos));
    }

    public Vector3 position
    {
        get { return m_position; }
        set 
        {
            // We COULD be setting this property during a simulation update, and if we do, we need to appear on screen
            // now instead of in 0.02 seconds. So, if the unit has no speed set (meaning it won't be interpolating the position),
            // or if the unit is being moved by the player, assign it to be the current position.
            // Otherwise, assign it to be the next position, and then when it updates in the next sim update, it will take effect
            // and be interpolated
            if (speed == 0f || isBeingMovedByPlayer) ForcePosition(value);
            else if (Vector3.SqrMagnitude(m_position - value) > 0)
            {
                // Example: at (2,3,0), setting (3,3,0) stores the target, faces (1,0,0) (taken
                // from the still-uncommitted m_position), and the move lands on the next fixed
                // step. Setting the same value changes nothing here.
                m_nextPosition = value;
                direction = (m_nextPosition - position);
                m_updatePosition = true;
            }
            // Fires on every set, including snaps and no-op sets.
            if (onChange != null) onChange(this);
        }
    }

    void FixedUpdate()
    {   
        if (m_updatePosition)
        {
            // Applies at most one pending move per fixed step; lastUpdateDelay accumulates until
            // ForcePosition resets it to zero.
            m_updatePosition = false;
            lastPosition = m_position;
            m_position = m_nextPosition;
            lastUpdateDelay += Time.fixedDeltaTime;
        }
    }

    public void OnMoveStart()
    {
        // While this flag is set, position sets snap instead of waiting for FixedUpdate.
        isBeingMovedByPlayer = true;
    }

    public void OnMoveComplete()
    {
        isBeingMovedByPlayer = false;
        // The spot where a drag ends becomes the position that gets saved.
        MarkPositionSafeForPersistence();
    }

    public object GetSaveObject()
    {
        // If nothing was ever marked safe, this logs and falls back to the live position.
        if (!m_markedOkForPersistence)
        {
            DBG.Log("pos_persistence", DBG.LogSeverity.SEVERE);
            m_lastSafePersistedPosition = m_position;
        }

        Dictionary<string, object> node = new Dictionary<string, object>();
        // Saved as strings in the invariant culture; loading also accepts values written in the
        // current culture.
        node["positionX"] = m_lastSafePersistedPosition.x.ToString(CultureInfo.InvariantCulture);
        node["positionY"] = m_lastSafePersistedPosition.y.ToString(CultureInfo.InvariantCulture);
        node["positionZ"] = m_lastSafePersistedPosition.z.ToString(CultureInfo.InvariantCulture);
        return node;
    }

    public void LoadObject(object node)
    {
        Dictionary<string, object> o = node as Dictionary<string, object>;
        // The value goes through the position setter, so the same snap-or-pending rule applies
        // before it is marked safe.
        position = new Vector3(Util.ParseSavedFloat((string)o["positionX"]), Util.ParseSavedFloat((string)o["positionY"]), Util.ParseSavedFloat((string)o["positionZ"]));
        MarkPositionSafeForPersistence();
    }

    /// <summary>
    /// For each axis, compares the offset from the nearest whole number with the box size. An even
    /// size is valid at offset 0 and an odd size at offset 0.5, and a valid axis is shifted by
    /// +0.5. Example: x = 3.0 with box.x = 2 gives offset 0, which is valid, so x becomes 3.5.
    /// </summary>
    private void TEMP_AlignPositionWithGrid()
    {
        Vector3 pos = position;
        pos = Util.ClampV3(pos, 0.5f);
        Vector3 newPos = new Vector3(Mathf.Round(pos.x), Mathf.Round(pos.y), pos.z);
        newPos -= pos;
        Vector3 finalPos = pos;

        bool isXValid = box.x % 2f == 0f ? (newPos.x == 0f) : Mathf.Abs(newPos.x) == 0.5f;
        bool isYValid = box.y % 2f == 0f ? (newPos.y == 0f) : Mathf.Abs(newPos.y) == 0.5f;

        if (isXValid == true)
        {
            finalPos.x += 0.5f;
        }
        if (isYValid == true)
        {
            finalPos.y += 0.5f;
        }

        position = finalPos;
    }

    public Bounds GetBaseBounds()
    {
        // Centered on the logical position with zero height, so only the footprint counts.
        return new Bounds(m_position, new Vector3(m_box.x, m_box.y, 0));
    }

    public Bounds GetBounds()
    {
        return new Bounds(m_position, m_box);
    }

    public Bounds GetAttackBounds()
    {
        Bounds fullBounds = new Bounds(m_position, m_box);

        // Bounds.Expand adds the amount to the size on every axis. A box 1 wide shrinks by 0.25,
        // and a larger box loses 1.1, e.g. (3,3,2) becomes (1.9,1.9,0.9).
        if (m_box.x <= 1)
        {
            fullBounds.Expand(-0.25f);
        }
        else
        {
            // Changing the attack bounds from -1.9f to -1.1f, this
            // may have odd repercussions with large structures or logical
            // calculations for enemy placement where they are pushed off
            // by this much
            fullBounds.Expand(-1.1f);
        }

        return fullBounds;
    }

    public IsoBodyConfig Config()
    {
        return ec.c.isoBodyConfig;
    }

    public void InitOnceOnCreateNew(EntityController ec)
    {
        this.ec    = ec;
        // ec must be set before Reset, because Reset reads the config through it.
        Reset();
    }

    /// <summary>
    /// Clears the persistence mark and any pending move, then reloads speed, box and touch settings
    /// from config.
    /// </summary>
    public void Reset()
    {
        m_markedOkForPersistence = false;
        m_updatePosition = false;
        speed = Config().speed;
        box = Config().box;
        m_touchExtraPadding = Config().touchExtraPadding;
        m_touchExtraCornerRadius = Config().touchExtraCornerRadius;
        m_touchUpOffset = Config().touchUpOffset;
    }

    /// <summary>
    /// Returns defaultVal when the attribute is absent; the value is parsed with float.Parse in the
    /// current culture.
    /// </summary>
    private float ParseAttributeHelper(XmlNode config, string name, float defaultVal)
    {
        XmlAttribute node = config.Attributes[name];
        if (node != null)
            return float.Parse(node.Value);

        return defaultVal;
    }
}
