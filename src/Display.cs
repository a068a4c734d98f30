/*
 * Builds and drives an entity's on-screen sprites. It creates a "display" node under this
 * component, plus an optional shadow, glow and level label, and swaps sprite assets as the
 * entity's named state changes. changeState looks up the state's asset configs in config.states,
 * returns the node's old sprites to the sprite pool, creates or reuses a sprite for each config,
 * flips it, and sets its z depth from its layer name in InitAsset. DoUpdate runs each frame: it
 * blends the body's previous and current positions and directions, moves the display and its
 * satellites, and asks ec to refresh the display state when the direction bucket changes.
 * InitOnceOnCreateNew must run first, because it sets ec, config and the display node that every
 * other member uses.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Display : MonoBehaviour
{
    /// <summary>
    /// Layer names matched against DisplayAssetConfig.layer in InitAsset. FOREST, GRASS,
    /// BUBBLE_TEXT and GLOBAL_MESSAGE have no case there, so assets on those layers start from z 0
    /// before the sort offsets are subtracted.
    /// </summary>
    public const string LAYER_BACKGROUND = "BACKGROUND";
    public const string LAYER_TERRAIN = "TERRAIN";
    public const string LAYER_OUTERWORLD = "OUTERWORLD";
    public const string LAYER_OBJECT_SPLAT = "OBJECT_SPLAT";
    public const string LAYER_TOP_SPLAT = "TOP_SPLAT";
    public const string LAYER_FOREST = "Trees";
    public const string LAYER_GRASS = "Grass";
    public const string LAYER_NO_TROOPS_ZONE = "NO_TROOPS_ZONE";
    public const string LAYER_SHADOW = "SHADOW";
    public const string LAYER_FOOTPRINT = "FOOTPRINT";
    public const string LAYER_OBJECT = "OBJECT";
    public const string LAYER_OBJECT_SUB1 = "OBJECT_SUB1";
    public const string LAYER_DECORATION_SPLAT = "DECORATION_SPLAT";
    public const string LAYER_BUILDING_SPLAT = "BUILDING_SPLAT";
    public const string LAYER_ADDON01 = "ADDON01";
    public const string LAYER_ADDON02 = "ADDON02";
    public const string LAYER_PROJECTILES = "PROJECTILES";
    public const string LAYER_PARTICLES = "PARTICLES";
    public const string LAYER_BUBBLE_TEXT = "BUBBLE_TEXT";
    public const string LAYER_GLOBAL_MESSAGE = "GLOBAL_MESSAGE";
    public float width;
    public float height;
    /// <summary>
    /// Static, so it is shared by every Display instance. It maps renderer name, then colour, to a
    /// cloned material, so each name and colour pair is cloned once for the whole process. Nothing
    /// in this class removes entries.
    /// </summary>
    private static Dictionary<string, Dictionary<Color, Material>> m_materialCache =
        new Dictionary<string, Dictionary<Color, Material>>();
    /// <summary>
    /// Maps an image collection name to the sprite last created for it, which lets
    /// ProcessAssetConfig reuse a sprite when createNew is false. Reset clears it.
    /// </summary>
    private Dictionary<string, GameObject> m_asstConfigAssets;
    private Color entityColor;
    /// <summary>
    /// Becomes true the first time EntityColor is assigned. From then on, changeState reapplies the
    /// colour to the sprites it builds.
    /// </summary>
    private bool usingEntityColor;
    /// <summary>
    /// Only renderers whose shared shader name contains this text are re-tinted by the EntityColor
    /// setter.
    /// </summary>
    private string teamColorShaderString = "UnitTeamColor";
    /// <summary>
    /// Only a changeState call with createNew false clears this, and Reset sets it again. It lets a
    /// reused sprite set be coloured once rather than on every state change.
    /// </summary>
    public bool entityColorNeedsUpdating = true;
    public Color EntityColor
    {
        get
        {
            return entityColor;
        }
        // Scans renderers including inactive children, so sprites that are hidden now also get the
        // colour. Renderers with no shared material or shader are skipped before the shader name
        // is read.
        set
        {
            usingEntityColor = true;
            entityColor = value;
            Renderer[] renderers = base.GetComponentsInChildren<Renderer>(true);
            foreach (var rend in renderers)
            {
                // Checks if the renderers don't have a shader. Don't know why but
                // otherwise it breaks
                if (rend.sharedMaterial == null || rend.sharedMaterial.shader == null)
                    continue;
                if (rend.sharedMaterial.shader.name.Contains(teamColorShaderString))
                {
                    UpdateRendererWithTeamColor(rend);
                }
            }
        }
    }

    /// <summary>
    /// Two-level cache lookup, first by renderer name and then by the current entityColor. The key
    /// is the renderer object's name, so every renderer with that name and colour receives the same
    /// clone.
    /// </summary>
    private void UpdateRendererWithTeamColor(Renderer renderer)
    {
        string materialName = renderer.name;
        Dictionary<Color, Material> colorToMaterial;
        if (!m_materialCache.TryGetValue(materialName, out colorToMaterial))
        {
            colorToMaterial = new Dictionary<Color, Material>();
            m_materialCache[materialName] = colorToMaterial;
        }
        Material clonedMaterial;
        if (!colorToMaterial.TryGetValue(entityColor, out clonedMaterial))
        {
            // The clone is copied from whatever shared material the renderer has now. That may
            // itself be an earlier clone, and SetColor below overwrites its "_TC" colour.
            clonedMaterial = new Material(renderer.sharedMaterial);
            TextureUnloadManager.getInstance().OnCloneMaterial(renderer.sharedMaterial, clonedMaterial);
            clonedMaterial.SetColor("_TC", entityColor);
            colorToMaterial[entityColor] = clonedMaterial;
        }
        // Assigning sharedMaterial points the renderer at the cached clone without Unity making
        // another per-renderer material instance.
        renderer.sharedMaterial = clonedMaterial;
    }

    public void PlayAnimations()
    {
        // Only direct children of display are checked for a tk2dAnimatedSprite.
        for (int i = 0; i < display.transform.childCount; i++)
        {
            Transform childObj = display.transform.GetChild(i);
            if (childObj.GetComponent<tk2dAnimatedSprite>() != null)
            {
                childObj.GetComponent<tk2dAnimatedSprite>().Play();
            }
        }
    }

    public void StopAnimations()
    {
        for (int i = 0; i < display.transform.childCount; i++)
        {
            Transform childObj = display.transform.GetChild(i);

            if (childObj.GetComponent<tk2dAnimatedSprite>() != null)
            {
                childObj.GetComponent<tk2dAnimatedSprite>().Stop();
            }
        }
    }

    /// <summary>
    /// Aligns the shadow with the body's current position, but only when the config declares a
    /// shadow. That is the case in which InitDisplay created one.
    /// </summary>
    public void OnAddedToSimulation()
    {
        if (HasShadow())
            UpdateShadowPosition();
    }

    public string GetState()
    {
        return m_currentState;
    }

    public void DebugPlayAreaShow()
    {
        Show();
        SetMoveMode(true);
        SetFootprintColor(Color.green);
    }

    public void DebugPlayAreaHide()
    {
        Hide();
        SetMoveMode(false);
        SetFootprintColor(Color.green);
    }

    /// <summary>
    /// InitAsset gives nearer layers smaller z (particles 100, background 800), so a -300 offset
    /// lifts the whole display in front of them. Re-forcing the body position through ec is needed
    /// because the offset is only applied when interpolatedPosition is assigned.
    /// </summary>
    public void FullFrontal()
    {
        zDepthOffset = -300f;
        ec.ForcePosition(ec.isobody.position);
    }

    public void EndFullFrontal()
    {
        zDepthOffset = 0f;
        ec.ForcePosition(ec.isobody.position);
    }

    public bool IsHidden()
    {
        // A null group list counts as empty. The entity is hidden only if its own display is
        // inactive and no group object's display is active.
        List<EntityController> groupObjects = ec.GetGroupObjects();
        bool anyGroupObjectVisible = false;
        if (groupObjects != null)
        {
            foreach (EntityController groupObject in groupObjects)
            {
                if (groupObject.display.display.activeSelf)
                {
                    anyGroupObjectVisible = true;
                }
            }
        }
        return !display.activeSelf && !anyGroupObjectVisible;
    }

    public void Hide()
    {
        display.SetActive(false);
        // Shadow, glow and level are optional, so each is guarded. ReleaseGroupChildren runs last,
        // so group objects are dropped along with the main sprites.
        if (shadow)
            shadow.SetActive(false);
        if (generalGlow != null)
            generalGlow.SetActive(false);
        if (generalLevel != null)
            generalLevel.SetActive(false);
        ec.ReleaseGroupChildren();
    }

    public void Show()
    {
        display.SetActive(true);
        if (shadow != null)
            shadow.SetActive(true);
        if (generalGlow != null)
            generalGlow.SetActive(true);
        // The level label comes back only while ec is in attack mode. Group objects are re-shown
        // for m_currentState, mirroring what changeState does.
        if (generalLevel != null && ec.attackMode)
            generalLevel.SetActive(true);
        if (ec.HasGroupId(m_currentState))
        {
            ec.ShowGroupObjects(m_currentState);
        }
    }

    public void OnMoveComplete()
    {
        SetMoveMode(false);
        ShowTerrain();
    }

    public void OnMoveStart()
    {
        FullFrontal();
        HideTerrain();
    }

    /// <summary>
    /// Static scale passed to SetMeshFlipped for every animated sprite. Changing it affects all
    /// entities.
    /// </summary>
    public static float unitScale = 1f;

    /// <summary>
    /// Created by InitDisplay, which throws if this is already set. Holds the named child nodes
    /// returned by GetDisplayChild.
    /// </summary>
    public GameObject display;
    public GameObject shadow;
    public GameObject generalGlow;
    public GameObject generalLevel;

    //This is a manager that helps swap frame to state
    private ChangeDisplayStateHelper displayStateHelper;

    /// <summary>
    /// Added to the display's z every time interpolatedPosition is assigned. It is -300 between
    /// FullFrontal and EndFullFrontal, otherwise 0.
    /// </summary>
    private float zDepthOffset;

    private GameObject root; //this is the root of all sprite display nodes.
    /// <summary>
    /// Name of the state last applied by changeState. ChangeSecondaryState writes to it too, so
    /// GetState can return the secondary state's name.
    /// </summary>
    private string m_currentState;
    private string m_currentSecondaryState;

    private Vector3 m_localPosition;

    /// <summary>
    /// Flip flag of the last applied state. Part of the check that lets changeState skip
    /// rebuilding.
    /// </summary>
    private bool m_horizontallyFlipped;


    //for quick clean-up.
    private List<GameObject> m_displayChildren;

    //The footprint for move.
    private GameObject m_footprint;
    /// <summary>
    /// Cells of the move-mode grid built by SetMoveMode. It stays null until move mode is first
    /// turned on, so SetFootprintColor does nothing before then.
    /// </summary>
    private GameObjectGroup m_footprintCells;
    private BlipScaler m_blipScaler;
    public EntityController ec;
    private bool m_moveMode;

    private GameObject m_selectionCircle;
    private bool m_isSelected;
    public DisplayConfig config;
    private bool m_refreshDisplay;
    private Vector3 m_localDirection;
    /// <summary>
    /// Last direction bucket from DetermineDirectionName. The interpolatedDirection setter compares
    /// against it to decide whether a display refresh is due.
    /// </summary>
    private TagEnum m_currentDirectionName;
    private GameObject m_rotatingShooterAnimation;
    /// <summary>
    /// m_turnRefresh counts down to the next direction resample (every 0.13 s). m_turnTimeDelta is
    /// the time since MarkDirectionDirty, used to blend into the new direction over 0.5 s.
    /// </summary>
    private float m_turnTimeDelta, m_turnRefresh;

    /// <summary>
    /// Every asset placed on the TERRAIN layer is added here, so OnMoveStart and OnMoveComplete can
    /// hide and show them together.
    /// </summary>
    private GameObjectGroup m_allTerrain = new GameObjectGroup();

    public void AddBlippers(ref GameObjectGroup gog)
    {
        gog.Add(display);
        ec.AddBlips(ref gog);
    }

    public void FadeIn()
    {
        // Uses an empty callback and a one-second fade.
        FadeIn(delegate() { }, 1f);
    }

    public void FadeIn(Action OnComplete, float time = 1f)
    {
        displayStateHelper.FadeIn(OnComplete, time);
    }

    public void FadeOut(Action OnComplete)
    {
        // The shadow is hidden at once, before the helper starts the fade, rather than fading with
        // the sprites.
        HideShadow();
        displayStateHelper.FadeOut(OnComplete);
    }

    public void ChangeFaunaDisplayState(TagEnum action)
    {
        displayStateHelper.ChangeFaunaDisplayState(action);
    }

    public void ChangeCitizenDisplayState(TagEnum action)
    {
        displayStateHelper.ChangeCitizenDisplayState(action);
    }

    public void DoInteruptingAnimation(TagEnum action, float animTime)
    {
        displayStateHelper.DoInteruptingAnimation(action, animTime);
    }

    public TagEnum GetLastAction()
    {
        return displayStateHelper.GetLastAction();
    }

    public void ChangeDefenderDisplayState(TagEnum action)
    {
        displayStateHelper.ChangeDefenderDisplayState(action);
    }

    public void ChangeTroopDisplayState(TagEnum action)
    {
        displayStateHelper.ChangeTroopDisplayState(action);
    }

    public void DoWarpOutTween(float speed)
    {
        // Resets the scale first, so a repeated call always tweens from full width. The x scale
        // then goes to 0 over `speed` seconds, so speed is a duration: the default 0.5 means half
        // a second.
        display.transform.localScale = Vector3.one;
        Holoville.HOTween.HOTween.To(display.transform, speed,
            new Holoville.HOTween.TweenParms().Prop("localScale", new Vector3(0, 1, 1)));
    }

    public void DoWarpOutTween()
    {
        DoWarpOutTween(0.5f);
    }

    public void DoWarpInTween(float speed)
    {
        // The mirror of the warp-out: x scale starts at 0 and tweens back to 1. Reset also
        // restores scale one for moving entities, in case a tween left it at 0.
        display.transform.localScale = new Vector3(0, 1, 1);
        Holoville.HOTween.HOTween.To(display.transform, speed,
            new Holoville.HOTween.TweenParms().Prop("localScale", Vector3.one));
    }

    public void DoWarpInTween()
    {
        DoWarpInTween(0.5f);
    }

    public void ChangeTowerTroopDisplayState(TagEnum action)
    {
        displayStateHelper.ChangeTowerTroopDisplayState(action);
    }

    public void ChangeRotatingShooterDisplayState(TagEnum action, TagEnum rotation)
    {
        displayStateHelper.ChangeRotatingShooterDisplayState(action, rotation);
    }

    public void ChangeMerchantDisplayState(TagEnum action)
    {
        displayStateHelper.ChangeMerchantDisplayState(action);
    }

    public void ChangeEmissaryDisplayState(TagEnum action)
    {
        displayStateHelper.ChangeEmissaryDisplayState(action);
    }

    public void ChangeLeagueBoatDisplayState(TagEnum action)
    {
        displayStateHelper.ChangeLeagueBoatDisplayState(action);
    }

    public void ChangeEmissaryGuardDisplayState(TagEnum action)
    {
        displayStateHelper.ChangeEmissaryGuardDisplayState(action);
    }

    public void ChangeCaravanDisplayState(TagEnum action)
    {
        displayStateHelper.ChangeCaravanDisplayState(action);
    }

    public Vector3 interpolatedDirection
    {
        get
        {
            return m_localDirection;
        }
        set
        {
            // The display is flagged for a refresh only when the bucketed direction name changes.
            // Small turns within one bucket cost nothing, and DoUpdate calls UpdateDisplayState
            // once per change.
            m_localDirection = value;
            TagEnum directionName = DetermineDirectionName();
            if (m_currentDirectionName != directionName)
            {
                m_currentDirectionName = directionName;
                m_refreshDisplay = true;
            }
        }
    }

    public void ForcePosition(Vector3 pos)
    {
        // Converts the iso position to screen space before it is stored. The shadow is re-placed
        // from the unconverted iso position.
        Vector3 localPos = IsoTransform.getInstance().isoToScreen(pos);
        interpolatedPosition = localPos;
        if (shadow != null)
        {
            UpdateShadowPosition(pos);
        }
    }

    public Vector3 interpolatedPosition
    {
        get
        {
            return m_localPosition;
        }
        set
        {
            m_localPosition = value;
            // The FullFrontal offset is reapplied on every assignment, so it follows the entity
            // while it moves.
            display.transform.localPosition = m_localPosition + Vector3.forward*zDepthOffset;
        }
    }

    public void DoUpdate()
    {
        IsoBody body = ec.isobody;

        // Interpolation runs only for a moving body that is not being dragged. A direction refresh
        // flagged elsewhere is still handled at the bottom of this method.
        if (body.speed > 0f && !body.isBeingMovedByPlayer)
        {
            // lastUpdateDelay counts down from at most fixedDeltaTime to 0, so progress goes from
            // 1 to 0. The lerp therefore slides from lastPosition to position. Example:
            // fixedDeltaTime 0.02 and delay 0.015 give progress 0.75, a point three quarters of
            // the way back toward lastPosition.
            body.lastUpdateDelay = Mathf.Clamp(body.lastUpdateDelay - Time.deltaTime, 0, Time.fixedDeltaTime);
            float progress = body.lastUpdateDelay/Time.fixedDeltaTime;
            Vector3 lerpedPosition = Vector3.Lerp(body.position, body.lastPosition, progress);

            Vector3 localPos = IsoTransform.getInstance().isoToScreen(lerpedPosition);
            Vector3 flatLerpedPosition = Util.V2D(lerpedPosition);
            Vector3 shadowLocalPos = IsoTransform.getInstance().isoToScreen(lerpedPosition);
            // Squared distance above 1 means the sprite has moved more than one screen unit.
            // Smaller steps leave the display and its satellites where they are.
            float deltaSqrMag = (localPos - ec.display.interpolatedPosition).sqrMagnitude;
            if (deltaSqrMag > 1.0)
            {
                interpolatedPosition = localPos;
                // League boats skip the shadow, glow and level updates here.
                if (ec.entityId != TagEnum.leagueBoat)
                {
                    // Shadow
                    if (shadow != null)
                    {
                        // 650 matches the SHADOW layer depth in InitAsset, so the shadow sits
                        // behind OBJECT sprites at 600.
                        shadowLocalPos.z = 650;
                        shadow.transform.localPosition = shadowLocalPos;
                    }
                    else
                    {
                        DBG.Log("null_shadow", DBG.LogSeverity.SEVERE);
                    }
                    if (generalGlow != null)
                    {
                        shadowLocalPos.z = 100;
                        generalGlow.transform.localPosition = shadowLocalPos;
                    }
                    if (generalLevel != null)
                    {
                        shadowLocalPos.z = 100;
                        // The level label shares the glow's z of 100 but sits 180 screen units
                        // higher.
                        shadowLocalPos.y += 180f;
                        generalLevel.transform.localPosition = shadowLocalPos;
                    }
                }
            }

            m_turnRefresh -= Time.deltaTime;
            m_turnTimeDelta += Time.deltaTime;
            if (m_turnRefresh <= 0f)
            {
                // The blend is capped at 0.5 s after MarkDirectionDirty. Example: at 0.26 s the
                // direction is 52% of the way from lastDirection to direction, and from 0.5 s on
                // it is fully the new direction.
                progress = Mathf.Clamp(m_turnTimeDelta, 0, 0.5f)/0.5f;
                interpolatedDirection = Vector3.Lerp(body.lastDirection, body.direction, progress);
                m_turnRefresh = 0.13f;
            }
        }

        if (m_refreshDisplay)
        {
            // The flag is cleared before UpdateDisplayState is called, so a change flagged during
            // that call is kept for the next frame.
            m_refreshDisplay = false;
            ec.UpdateDisplayState();
        }
    }

    /// <summary>
    /// Writes to shadow without a null check, so callers must make sure a shadow exists.
    /// ForcePosition checks shadow, and OnAddedToSimulation checks HasShadow.
    /// </summary>
    public void UpdateShadowPosition(Vector3 newPos)
    {
        Vector3 shadowLocalPos;

        // Tower troops and generals convert newPos as given and push z 600 further back.
        // Everything else converts Util.V2D(newPos) and uses a fixed z of 650.
        if (ec.IsTowerTroop() || ec.IsGeneral())
        {
            // towertroop is always flat on the ground regardless of his building's elevation
            shadowLocalPos = IsoTransform.getInstance().isoToScreen(newPos);
            shadowLocalPos.z += 600;
        }
        else
        {
            // make elevation look nice
            shadowLocalPos = IsoTransform.getInstance().isoToScreen(Util.V2D(newPos));
            shadowLocalPos.z = 650;
        }
        shadow.transform.localPosition = shadowLocalPos;
    }

    public void MarkDirectionDirty()
    {
        // Restarting the blend timer makes DoUpdate ease into the new heading over the next 0.5 s.
        m_turnTimeDelta = 0f;
    }

    public TagEnum GetCurrentDirectionName()
    {
        return m_currentDirectionName;
    }

    public TagEnum DetermineDirectionName()
    {
        // Ranged siege units pass an extra true flag to GetDirectionFromV3. Every other entity
        // uses the default.
        if (this.ec.entityId == TagEnum.rangedsiege)
        {

            return Util.GetDirectionFromV3(interpolatedDirection, this.config.northSouthAssets, this.config.eastWestAssets, true);
        }

        return Util.GetDirectionFromV3(interpolatedDirection, this.config.northSouthAssets, this.config.eastWestAssets);
    }

    public bool HasState(string stateName)
    {
        return this.config.states.ContainsKey(stateName);
    }

    /// <summary>
    /// Secondary states live in the same config.states table as primary ones.
    /// </summary>
    public bool HasSecondaryState(string secondaryState)
    {
        return HasState(secondaryState);
    }
    
    /// <summary>
    /// The secondary state goes into its own "secondary" node. It is always rebuilt, never flipped,
    /// and does not release the default state's group objects. Half of one layer step is subtracted
    /// from z, so its sprites sit slightly in front of default ones on the same layer.
    /// </summary>
    public void ChangeSecondaryState(string nextSecondaryState)
    {
        m_currentSecondaryState = nextSecondaryState;

        // z offset
        float zOffset = GlobalVars.RenderObjectLayerZOffset/2f;

        changeState("secondary", true, m_currentSecondaryState, false, true, false, zOffset);
    }

    public void changeState(string stateName)
    {
        // Targets the "default" node and rebuilds it only if the state name or the flip actually
        // differs.
        changeState(stateName, false, false);
    }

    public void RemoveCurrentState()
    {
        RemoveCurrentState("default");
    }

    public void RemoveCurrentState(string childDisplayName)
    {
        // GetDisplayChild creates the node if it does not exist yet, so this never fails on an
        // unknown name.
        GameObject dn = GetDisplayChild(childDisplayName);

        foreach (Transform child in dn.transform)
        {
            // Each sprite goes to the pool under its object name. DetachChildren runs after the
            // loop so the transform is not changed while it is being enumerated.
            GameObjectFactory.AddToSpritePool(child.name, child.gameObject);
        }

        dn.transform.DetachChildren();
    }

    private GameObject GetDisplayChild(string childName)
    {
        foreach (GameObject gameObject in m_displayChildren)
        {
            if (gameObject.name == childName) return gameObject;
        }

        // A missing node is created, parented under display and remembered, so later lookups find
        // it.
        GameObject newDisplayChild = new GameObject(childName);
        Util.Parent(newDisplayChild, display);
        m_displayChildren.Add(newDisplayChild);
        return newDisplayChild;
    }

    public void changeState(string stateName, bool horizontalFlipped, bool forceReplay)
    {
        changeState("default", true, stateName, horizontalFlipped, forceReplay);
    }

    public void changeState(
        string displayChildName, 
        bool createNew,
        string stateName, 
        bool horizontalFlipped, 
        bool forceReplay,
        bool releasePreviousGroup=true,
        float zOffset=0)
    {
        GameObject displayNode = GetDisplayChild(displayChildName);

        // With no state recorded yet, the requested one is stored as current. The unchanged-state
        // check below then returns early unless forceReplay is set or the flip differs, which is
        // why Reset sets the state to an empty string first.
        if (m_currentState == null)
        {
            m_currentState = stateName;
        }

        // group
        if (ec)
        {
            // Group objects are released and re-shown before the early return, so they update even
            // when the sprites are left as they are.
            if (releasePreviousGroup)
            {
                ec.ReleaseGroupChildren();
            }

            if (ec.HasGroupId(stateName))
            {
                 ec.ShowGroupObjects(stateName);
            }
        }


        // Check if anything in the state will change
        if (m_currentState == stateName && !forceReplay && m_horizontallyFlipped == horizontalFlipped)
        {
            return;
        }

        // set state
        m_currentState = stateName;
        m_horizontallyFlipped = horizontalFlipped;

        // createNew empties the node first. Otherwise the sprites cached in m_asstConfigAssets are
        // reused and re-parented.
        if (createNew)
        {
            RemoveCurrentState(displayChildName);
        }

        // Callers should check HasState first, as Reset does. An empty asset list only logs and
        // leaves the node empty.
        List<DisplayAssetConfig> stateConfigArray = config.states[m_currentState];
        if (stateConfigArray.Count == 0)
        {
            Debug.Log("Can't find assets for " + gameObject.name + " : " + m_currentState);
        }

        foreach (DisplayAssetConfig ac in stateConfigArray)
        {
            ProcessAssetConfig(ac, createNew, displayNode, zOffset);

        }

        // The colour is reapplied only if one was ever set. It is always reapplied for freshly
        // created sprites, which carry the original materials. Otherwise it is reapplied once,
        // until Reset raises entityColorNeedsUpdating again.
        if (usingEntityColor)
        {
            if (entityColorNeedsUpdating || createNew)
            {
                if (!createNew)
                {
                    entityColorNeedsUpdating = false;
                }

                ec.SetEntityColor(EntityColor);
            }
        }
    }

    public void UpdateEntityColor()
    {
        // Assigning the property to itself re-runs the setter, so every matching renderer is
        // re-tinted with the cached material for the current colour. It also turns
        // usingEntityColor on.
        EntityColor = EntityColor;
    }

    private void ProcessAssetConfig(DisplayAssetConfig ac, bool createNew, GameObject displayNode, float zOffset)
    {

        if (!ac.hasImage)
        {
            return;
        }

        // Add effects to special states for debugging purposes
        if (m_isSelected)
        {
            for (int i = 0; i < display.transform.childCount; i++)
            {
                GameObject sprite = display.transform.GetChild(i).gameObject;

                if (sprite.GetComponent<Blinker2>() == null)
                {
                    sprite.AddComponent<Blinker2>();
                }
            }
        }

        GameObject asset;
        var assetName = ac.assetName;

        // The cache key is the image collection name, while the sprite is created from
        // ac.assetName. Two configs that share a collection therefore share one cached sprite.
        assetName = ac.imageConfig.collection;

        // createNew always makes a fresh sprite and overwrites the cache entry. The entry is only
        // read when createNew is false.
        if (createNew || !m_asstConfigAssets.ContainsKey(assetName))
        {
            asset = GameObjectFactory.createSpriteByConfig(ac.assetName);
            m_asstConfigAssets[assetName] = asset;
        }
        else
        {
            asset = m_asstConfigAssets[assetName];
        }
        var sprite2d = asset.GetComponent<tk2dSprite>() as tk2dSprite;
        var animSprite = asset.GetComponent<tk2dAnimatedSprite>() as tk2dAnimatedSprite;

        if (animSprite == null)
        {
            // A static sprite flips if its config asks for it or the whole state is flipped. An
            // animated sprite below follows only the state flip and plays the config's
            // collectionId clip.
            if (ac.flipH || m_horizontallyFlipped)
            {
                if (sprite2d)
                {
                    sprite2d.scale = new Vector3(-1f, 1f, 1f);

                }
            }
            else
            {
                if (sprite2d)
                {
                    sprite2d.scale = new Vector3(1f, 1f, 1f);
                }
            }
        }
        else
        {
            animSprite.Play(ac.imageConfig.collectionId);

            if (m_horizontallyFlipped)
            {
                animSprite.SetMeshFlipped(true, unitScale);
            }
            else
            {
                animSprite.SetMeshFlipped(false, unitScale);
            }
        }

        // The asset is parented before InitAsset runs, so the position and scale set there are
        // local to the display node.
        asset.transform.parent = displayNode.transform;
        InitAsset(ac, asset, zOffset);
    }

    public void Blip()
    {
        GameObjectGroup gog = new GameObjectGroup();
        gog.Add(display);
        // Only the display object is blipped here. AddBlippers also passes ec's blips.
        m_blipScaler.Start(gog);
    }

    public void SetSelectMode(bool val)
    {
        m_isSelected = val;
        if (val == false)
        {
            for (int i = 0; i < display.transform.childCount; i++)
            {
                GameObject sprite = display.transform.GetChild(i).gameObject;

                if (sprite.GetComponent<Blinker2>())
                {
                    UnityEngine.Object.Destroy(sprite.GetComponent<Blinker2>());
                }
            }
            // Selection circles are used only for small static structures, as
            // ShouldShowSelectionCircle decides.
            if (ShouldShowSelectionCircle())
                HideSelectionCircle();
        }
        else
        {
            for (int i = 0; i < display.transform.childCount; i++)
            {
                GameObject sprite = display.transform.GetChild(i).gameObject;

                if (sprite.GetComponent<Blinker2>() == null)
                {
                    sprite.AddComponent<Blinker2>();
                }
            }
            Blip();
            if (ShouldShowSelectionCircle())
                ShowSelectionCircle();
        }
    }

    private bool ShouldShowSelectionCircle()
    {
        if (ec.IsMovable()) // movable units
            return false; 
        if (ec.GetFootprintSize() > 1) // large structures
            return false; 

        return true; // small structures
    }

    private void ShowSelectionCircle()
    {
        if (m_selectionCircle == null)
        {
            m_selectionCircle = ParticleEffectsMgr.instance.GetFromPool(TagEnum.selectionCircle, 1);
            // ShouldShowSelectionCircle lets only footprints of size 1 or less through. A size of
            // 1 gives a start size of 150, and the cap of 2 would give at most 300.
            m_selectionCircle.GetComponent<ParticleSystem>().startSize = 150 * Mathf.Min(2, ec.GetFootprintSize());
            m_selectionCircle.GetComponent<ParticleSystem>().Play();
            Util.Parent(m_selectionCircle, display);
            // Created once and then reused. Its z of 670 matches the FOOTPRINT layer.
            m_selectionCircle.transform.localPosition = new Vector3(0, 0, 670);
        }
        m_selectionCircle.SetActive(true);
    }

    private void HideSelectionCircle()
    {
        // Stops and clears the particle system before deactivating it, so no particles are left
        // behind when ShowSelectionCircle reactivates the same object.
        m_selectionCircle.GetComponent<ParticleSystem>().Simulate(10f);
        m_selectionCircle.GetComponent<ParticleSystem>().Stop();
        m_selectionCircle.GetComponent<ParticleSystem>().Clear();
        m_selectionCircle.SetActive(false);
    }

    public void SetAlphaMode(bool val)
    {
        if (val)
        {
            // Adds at most one AlphaBlinker, on this object rather than on the sprites.
            if (!this.gameObject.GetComponent<AlphaBlinker>())
                this.gameObject.AddComponent<AlphaBlinker>();
        }
        else
        {
            if (this.gameObject.GetComponent<AlphaBlinker>())
                UnityEngine.Object.Destroy(this.gameObject.GetComponent<AlphaBlinker>());
        }
    }

    public void StartTintMode(Color color)
    {
        for (int i = 0; i < display.transform.childCount; i++)
        {
            GameObject sprite = display.transform.GetChild(i).gameObject;

            ColorTint tint = sprite.GetComponent<ColorTint>();
            // A newly added tint starts with SetTint. An existing one is moved to the new colour
            // with ResetTint instead of stacking a second component.
            if (!tint)
            {
                tint = sprite.AddComponent<ColorTint>();
                tint.SetTint(color);
            }
            else
            {
                tint.ResetTint(color);
            }
        }
    }

    public void EndTintMode()
    {
        for (int i = 0; i < display.transform.childCount; i++)
        {
            GameObject sprite = display.transform.GetChild(i).gameObject;

            ColorTint tint = sprite.GetComponent<ColorTint>();
            if (tint)
            {
                UnityEngine.Object.Destroy(tint);
            }
        }
    }

    public void SetFootprintColor(Color color)
    {
        if(m_footprintCells != null)
        {
            m_footprintCells.color = color;
        }
    }

    public void OnMoving(Vector3 position)
    {
        float yOffset = 1f;
        if (ec.isobody.box.y % 2 == 1) // small towers and gates (located on diagonal)
            yOffset += 0.5f;

    }

    public void SetMoveMode(bool val)
    {
        // Any earlier grid is destroyed, then a box.x by box.y grid of 1x1 cells is built, one per
        // occupied iso cell. Example: a 3x2 box gives 6 cells, at iso positions (0..2, 0..1).
        if (val)
        {
            m_moveMode = true;
            if (m_footprint) Destroy(m_footprint);
            m_footprint = new GameObject("footprint_grid");
            m_footprintCells = new GameObjectGroup();
            for (int i = 0; i < ec.isobody.box.x; i++)
            {
                for (int j = 0; j < ec.isobody.box.y; j++)
                {
                    GameObject cell = GameObjectFactory.createSpriteByConfig("cell_1x1");
                    cell.SetActive(true);
                    m_footprintCells.Add(cell);
                    Util.Parent(cell, m_footprint);
                    cell.transform.localPosition = IsoTransform.getInstance().isoToScreen(new Vector3(i, j, 0));
                }
            }
            // center box
            float yOffset = 1f;
            if (ec.isobody.box.y % 2 == 1) // small towers and gates (located on diagonal)
                yOffset += 0.5f;
            // Shifts the grid down by half the box's screen-space height to centre it on the
            // entity. 670 is the FOOTPRINT layer depth.
            m_footprint.transform.Translate(Vector3.up * -IsoTransform.iso2Screen(new Vector3(ec.isobody.box.x, ec.isobody.box.y, 0)).y / 2f);
            m_footprint.transform.Translate(Vector3.forward * 670);
            Util.Parent(m_footprint, display);
        }
        else
        {
            m_moveMode = false;
            // Destroying the grid also destroys its cells.
            Destroy(m_footprint);
        }
    }

    public bool isInMoveMode()
    {
        return m_moveMode;
    }

    public void OnCheckDown(tk2dButton source)
    {
        Debug.Log("OnCheckclick");
    }

    public List<DisplayAssetConfig> GetStateAssets(string state)
    {
        return config.states[state];
    }

    public void Reset()
    {
        // Restores a just-initialised look: the se direction, no move mode, display visible and a
        // fresh asset cache.
        m_localDirection = Vector3.zero;
        m_currentDirectionName = TagEnum.se;

        displayStateHelper.Reset();

        ec.ReleaseGroupChildren();
        ec.InitRangeRadiusGraphic();
        display.SetActive(true);
        m_moveMode = false;
        // Set to empty rather than null, so the changeState below does not take the first-state
        // early return and does rebuild the default sprites.
        m_currentState = "";
        entityColorNeedsUpdating = true;
        m_asstConfigAssets.Clear();
        if (HasShadow())
            ShowShadow();
        if (generalLevel != null)
            generalLevel.SetActive(false);
        if (HasState("default")) changeState("default");

        // Moving entities get their scale back in case a warp tween left the x scale at 0.
        if (ec.isobody.speed > 0)
            display.transform.localScale = Vector3.one;
    }

    public void InitDisplay()
    {
        if (display != null)
        {
            // Initialising twice would orphan the first display node, so a second call throws.
            throw new Exception("Initing display twice detect");
        }

        display = new GameObject("display");
        Util.Parent(display, this.gameObject);
        display.transform.localPosition = Vector3.zero;

        displayStateHelper = new ChangeDisplayStateHelper(this);

        m_displayChildren = new List<GameObject>();
        m_asstConfigAssets = new Dictionary<string, GameObject>();

        // The glow uses config.glowType when it is set, otherwise "FX_General_Glow". Glow and
        // level label are parented under ec's object, and the label starts hidden.
        if (this.config.hasGeneralGlow)
        {
            string glowType = this.config.glowType;

            if (!string.IsNullOrEmpty(glowType))
            {
                generalGlow = GameObjectFactory.createSpriteByConfig(glowType).gameObject;
            }
            else
            {
                generalGlow = GameObjectFactory.createSpriteByConfig("FX_General_Glow").gameObject;
            }

            generalGlow.SetActive(true);
            Util.Parent(generalGlow, this.ec.gameObject);
            generalLevel = GameObject.Instantiate(WinMgr.GetInstance().uiPrefabs.generalLevel) as GameObject;
            Util.Parent(generalLevel, this.ec.gameObject);
            generalLevel.SetActive(false);
        }

        // The shadow is an empty parent under this object with one sprite child from
        // config.shadowAsset. DoUpdate and UpdateShadowPosition move the parent.
        if (this.config.hasShadow) 
        {
            shadow = new GameObject("shadow");
			Util.Parent(shadow, this.gameObject);
			GameObject shadowFootPrint = GameObjectFactory.createSpriteByConfig(this.config.shadowAsset);
            shadowFootPrint.SetActive(true);
            Util.Parent(shadowFootPrint, shadow);
        }
    }

    public void InitOnceOnCreateNew(EntityController ec)
    {
        // ec and config must be set before InitDisplay, which reads both.
        this.ec = ec;
        this.config = ec.c.displayConfig;
        m_blipScaler = new BlipScaler();

        InitDisplay();
    }

    public bool HasShadow()
    {
        return this.config.hasShadow;
    }

    public void ShowShadow()
    {
        if (shadow != null)
            shadow.gameObject.SetActive(true);
    }
    public void UpdateShadowPosition()
    {
        UpdateShadowPosition(ec.isobody.position);
    }

    public void HideShadow()
    {
        if (shadow != null)
            shadow.gameObject.SetActive(false);
    }

    public void HideGeneralGlow()
    {
        if (generalGlow != null)
            generalGlow.SetActive(false);
    }

    public void ShowGeneralGlow()
    {
        // Unlike HideGeneralGlow there is no null check. This needs a glow with a ParticleSystem,
        // which exists only when config.hasGeneralGlow was set at InitDisplay.
        generalGlow.SetActive(true);
        generalGlow.GetComponent<ParticleSystem>().Play();
    }

    public void HideGeneralLevel()
    {
        if (generalLevel != null)
            generalLevel.SetActive(false);
    }

    public void ShowGeneralLevel(int lv)
    {
        generalLevel.SetActive(true);
        // Expects a "LevelLabel" child with a UILabel in the instantiated level prefab, and writes
        // the level number into it.
        UILabel levelLabel = generalLevel.transform.Find("LevelLabel").GetComponent<UILabel>();
        levelLabel.text = lv.ToString();
    }

    public void HideTerrain()
    {
        m_allTerrain.Hide();
    }

    public void ShowTerrain()
    {
        m_allTerrain.Show();
    }

    private void InitAsset(DisplayAssetConfig ac, GameObject asset, float zOffset)
    {
        // Each asset is reactivated and has its local position and scale reset, because pooled or
        // reused sprites may carry old transforms.
        asset.SetActive(true);
        asset.transform.localPosition = Vector3.zero;
        asset.transform.localScale = Vector3.one;

        switch (ac.type)
        {
            case "footprint_grid":
                // asset now refers to the new grid object, so the layer depth below is applied to
                // the grid. The grid spans -size..size in both axes: size 1 gives 9 cells, size 2
                // gives 25.
                asset = new GameObject("footprint_grid");
                int size = ac.size;

                for (int i = -size; i <= size; i++)
                {
                    for (int j = -size; j <= size; j++)
                    {
                        GameObject cell = GameObjectFactory.createSpriteByConfig("cell_1x1");
                        Util.Parent(cell, asset);
                        cell.transform.localPosition = IsoTransform.getInstance().isoToScreen(new Vector3(i, j, 0));
                    }
                }
                break;
            case "static":
                // Static assets are shifted by their iso offset converted to screen space.
                Vector3 offset = IsoTransform.getInstance().isoToScreen(new Vector3(ac.offset.x, ac.offset.y, 0));
                asset.transform.Translate(offset);
                break;
        }

        float z = 0;
        switch (ac.layer)
        {
            case LAYER_BACKGROUND:
                z = 800;
                break;

            case LAYER_TERRAIN:
                z = 770f;
                m_allTerrain.Add(asset);
                break;

            case LAYER_OUTERWORLD:
                z = 750f;
                break;

            case LAYER_OBJECT_SPLAT:
                z = 680;
                break;

            case LAYER_TOP_SPLAT:
                z = 676f;
                break;

            case LAYER_NO_TROOPS_ZONE:
                z = 690f;
                break;

            case LAYER_DECORATION_SPLAT:
                z = 720;
                break;

            case LAYER_BUILDING_SPLAT:
                z = 700;
                break;

            case LAYER_SHADOW:
                z = 650f;
                break;

            case LAYER_FOOTPRINT:
                z = 670f;
                break;

            case LAYER_OBJECT:
                z = 600;
                break;

            case LAYER_OBJECT_SUB1:
                z = 620;
                break;

            case LAYER_ADDON01:
                z = 570;
                break;

            case LAYER_ADDON02:
                z = 530;
                break;

            case LAYER_PROJECTILES:
                z = 500;
                break;

            case LAYER_PARTICLES:
                z = 100;
                break;
        }

        // Each unit of depthSortOffset moves the asset one layer step nearer, and zOffset adds the
        // secondary state's half step. Example: on OBJECT with depthSortOffset 2 and zOffset 0, z
        // becomes 600 minus twice RenderObjectLayerZOffset.
        z -= ac.depthSortOffset*GlobalVars.RenderObjectLayerZOffset;
        z -= zOffset;

        // Only z is overwritten, so the x and y of a static offset's Translate are kept.
        Vector3 localPos = asset.transform.localPosition;
        localPos.z = z;
        asset.transform.localPosition = localPos;
    }
}
