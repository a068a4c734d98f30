/*
 * Swaps an entity's body sprite and animation clip as its action, facing, level or art set
 * changes. Each per-kind Change...DisplayState method reads state from the owning EntityController
 * and asks ConfigMgr for a SpriteConfig. It then calls UpdateCurrentBodyDisplay, which rebuilds
 * the body object only when the level or art set differs or a rebuild is forced. Next it calls
 * PlayAction, normally only when the action or direction differs from m_lastAction and
 * m_lastDirection. Those two fields are shared state: PlayAction writes them and each change
 * method compares against them. Interrupting animations run as a coroutine on the controller, then
 * restore the action that was current before.
 */
using UnityEngine;
using System.Collections;

public class ChangeDisplayStateHelper
{
    /// <summary>
    /// Art set of the body currently shown; compared with the entity's art set to decide whether
    /// the body must be rebuilt.
    /// </summary>
    private TagEnum m_currentBodyArtSet;
    /// <summary>
    /// Body sprite object parented under the entity's display object; when it is replaced it goes
    /// back to the sprite pool.
    /// </summary>
    private GameObject m_currentBodyDisplay;
    /// <summary>
    /// Starts at -1 and Reset sets it back to -1, so the next UpdateCurrentBodyDisplay rebuilds the
    /// body unless the entity's level is itself -1.
    /// </summary>
    private int m_currentBodyDisplayLevel = -1;
    /// <summary>
    /// Last action shown; compared by every change method to skip replaying the same clip, and
    /// captured by the interrupt coroutine so it can be restored.
    /// </summary>
    private TagEnum m_lastAction;
    /// <summary>
    /// Last facing shown; paired with m_lastAction so that turning alone also triggers a new clip.
    /// </summary>
    private TagEnum m_lastDirection;
    /// <summary>
    /// Owning controller, read for level, art set, gender, tags and its Display on every call.
    /// </summary>
    private EntityController m_ec;
    /// <summary>
    /// Backing field for fxDisplay, built lazily on first access.
    /// </summary>
    private GameObject m_fxDisplay;

    //animations can be cached here to make sure the sprites we change from one frame to the next line up well.
    private tk2dAnimatedSprite m_cachedAnimation;

    /// <summary>
    /// Only the controller is taken from the Display; m_lastAction and m_lastDirection start at the
    /// enum's default value.
    /// </summary>
    public ChangeDisplayStateHelper(Display display)
    {
        m_ec = display.ec;
    }

    /// <summary>
    /// On first access this builds the "FX_Talk" sprite, marks it so texture unloading never frees
    /// it, and parents it under the entity's display object; every later read returns that same
    /// object.
    /// </summary>
    private GameObject fxDisplay
    {
        get
        {
            if (m_fxDisplay == null)
            {
                m_fxDisplay = GameObjectFactory.createSpriteByConfig("FX_Talk");
				
				// Don't unload FX ever
				TextureUnloadManager.getInstance().MarkAsPermanent(m_fxDisplay);

				Util.Parent(m_fxDisplay, m_ec.display.display);
            }

            return m_fxDisplay;
        }
    }
    
    // ========================================================
    public void ChangeDefenderDisplayState(TagEnum action)
    {
        // Death hides the body instead of changing its clip, plays general_death for entities
        // tagged general and death_big otherwise, and hides the shadow, glow and level badge; a
        // missing body is logged as severe, but the effects still play.
        if (action == TagEnum.die)
        {
            if (m_currentBodyDisplay != null)
            {
                m_currentBodyDisplay.SetActive(false);
            }
            else
            {
                DBG.Log("null_currentBodyDisplay", DBG.LogSeverity.SEVERE);
            }
            

            TagEnum effect = (m_ec.GetTagComponent().HasTag(TagEnum.general)) ? TagEnum.general_death : TagEnum.death_big;
            ParticleEffectsMgr.instance.Play(effect, m_ec);
			m_ec.display.HideShadow();
            m_ec.display.HideGeneralGlow();
            m_ec.display.HideGeneralLevel();
        }
        else
        {
            //try to update display
            int level = m_ec.GetLevel();
            TagEnum artset = m_ec.GetArtset();

            //set the artset, direction, and action
            TagEnum direction = m_ec.display.GetCurrentDirectionName();

            // Defenders pass true, so each rebuild of their body reapplies the entity colour.
            const bool usesTeamColor = true;
            SpriteConfig spriteConfig = ConfigMgr.GetDefenderSpriteConfig(m_ec, action);

            UpdateCurrentBodyDisplay(spriteConfig, artset, level, usesTeamColor);

            //change the actual sprite
            if (m_lastAction != action || m_lastDirection != direction || action == TagEnum.attack)
            {
                // Attack restarts from frame zero on every call, even when action and direction
                // are unchanged; any other action resumes from the frame after the old clip's
                // previous frame.
                PlayAction(spriteConfig, action, direction, action == TagEnum.attack);
            }
        }
    }

    /// <summary>
    /// The coroutine runs on the EntityController because this helper is not a MonoBehaviour and
    /// cannot start coroutines itself.
    /// </summary>
    public void DoInteruptingAnimation(TagEnum action, float animTime)
    {
        m_ec.StartCoroutine(_DoInteruptingAnimation(action, animTime));
    }

    private IEnumerator _DoInteruptingAnimation(TagEnum action, float animTime)
    {
        // Captured before ChangeDisplayState, because playing the interrupting action overwrites
        // m_lastAction through PlayAction.
        TagEnum previousDisplayState = m_lastAction;

        // set a flag, so that we can't clobber this animation
        m_ec.isInAnimationInterrupt = true;

        // play the interrupting action
        m_ec.ChangeDisplayState(action);

        // WaitForSeconds uses scaled time, so pausing or slowing the game stretches the interrupt.
        yield return new WaitForSeconds(animTime);

        // unset the flag, we are done with the animation
        m_ec.isInAnimationInterrupt = false;

        // restore the board state.
        m_ec.ChangeDisplayState(previousDisplayState);
    }

    /// <summary>
    /// Only the cached level is cleared; the cached art set stays, but the level mismatch alone
    /// forces the next rebuild.
    /// </summary>
    public void Reset()
    {
        m_currentBodyDisplayLevel = -1;
    }

    // Set the current body to the specified sprite, updating the cache if needed.
    private void UpdateCurrentBodyDisplay(SpriteConfig spriteConfig, TagEnum artset, int level, bool usesTeamColor, bool forceUpdate = false, float z_layer = 600f)
    {
        //if wrong, change sprite.
        if (m_currentBodyDisplayLevel != level || m_currentBodyArtSet != artset || forceUpdate)
        {
            // The cache keys are updated first, so the next call with the same level and art set
            // skips the rebuild.
            m_currentBodyArtSet = artset;
            m_currentBodyDisplayLevel = level;

            // Unity's implicit bool is false for both null and destroyed objects; the old body is
            // handed back to the pool under its GameObject name.
            if (m_currentBodyDisplay)
                GameObjectFactory.AddToSpritePool(m_currentBodyDisplay.name, m_currentBodyDisplay);


            m_currentBodyDisplay = GameObjectFactory.CreateSpriteByImageConfig(spriteConfig);
            m_currentBodyDisplay.SetActive(true);
            // New bodies are parented to the entity's display object, so they move with the entity
            // and are positioned relative to it.
            Util.Parent(m_currentBodyDisplay, m_ec.display.display);

            //keep the rock towers, for instance, in the back of fauna
            m_currentBodyDisplay.transform.localPosition = new Vector3(0f, 0f, z_layer);

            // Caching the animated sprite here keeps PlayAction driving whichever body is current;
            // it is null when the new body has no tk2dAnimatedSprite.
            m_cachedAnimation = m_currentBodyDisplay.GetComponent<tk2dAnimatedSprite>();

            // Only the defender, tower-troop and troop paths pass true, so only their rebuilt
            // bodies get UpdateEntityColor.
            if (usesTeamColor)
            {
                m_ec.display.UpdateEntityColor();
            }
        }
    }

    public void ChangeFaunaDisplayState(TagEnum action)
    {    
        SpriteConfig spriteConfig = ConfigMgr.GetFaunaSpriteConfig(m_ec, action);

        TagEnum direction = m_ec.display.GetCurrentDirectionName();

        // Fauna pin the level to 1 and the art set to ASIA, so their body is rebuilt only on the
        // first call or after Reset; later action changes just switch clips on the same body.
        const bool usesTeamColors = false;

        // Faunas always use asia since they dont have their own artset
        UpdateCurrentBodyDisplay(spriteConfig, TagEnum.ASIA, 1, usesTeamColors);

        // Make sure we can play the same animation again immediately
        tk2dAnimatedSprite anim = m_currentBodyDisplay.GetComponent<tk2dAnimatedSprite>();

        if (anim != null)
        {
            // Applied on every call, not only after a rebuild, so the flag also holds on a reused
            // body.
            anim.SetCanCacheMesh(false);
        }

        tk2dSprite sprite = m_currentBodyDisplay.GetComponent<tk2dSprite>();
                
        // Make the new mesh alpha 1, undoing the change that caramel apples made. moving with caramel apples left it transparent.
        if (sprite != null)
        {
            // Color is a struct, so it is copied, changed and assigned back; setting
            // sprite.color.a directly would not compile.
            var color = sprite.color;
            color.a = 1f;
            sprite.color = color;
        }

        //change the actual sprite
        if (action == TagEnum.die)
        {
            // Death always restarts from frame zero, even when die was already the last action.
            PlayAction(spriteConfig, action, direction, true);
        }
        else if (m_lastAction != action || m_lastDirection != direction)
        {
            PlayAction(spriteConfig, action, direction);
        }   
    }

    public void ChangeCitizenDisplayState(TagEnum action)
    {
        //try to update display
        int level = m_ec.GetLevel();
        TagEnum artset = m_ec.GetArtset();

        TagEnum direction = m_ec.display.GetCurrentDirectionName();

        const bool usesTeamColors = false;
        TagEnum gender = m_ec.GetGender();

        // Citizens pick their sprite from gender, level, art set, action and direction directly,
        // rather than from the controller as the other kinds do.
        SpriteConfig spriteConfig = ConfigMgr.GetCitizenSpriteConfig(gender, level, artset, action, direction);
        UpdateCurrentBodyDisplay(spriteConfig, artset, level, usesTeamColors);

        //change the actual sprite
        if (action == TagEnum.hunt)
        {
            // Hunt restarts from frame zero on every call; other actions play only when action or
            // direction changed, resuming from the next frame.
            PlayAction(spriteConfig, action, direction, true);
        }
        else if (m_lastAction != action || m_lastDirection != direction)
        {
            PlayAction(spriteConfig, action, direction);
        }
    }

    public void ChangeEmissaryDisplayState(TagEnum action)
    {
        //try to update display
        int level = m_ec.GetLevel();
        TagEnum artset = m_ec.GetArtset();

        TagEnum direction = m_ec.display.GetCurrentDirectionName();

        const bool usesTeamColors = false;
        // Emissaries keep their own level and art set, so a level-up rebuilds their body.
        SpriteConfig spriteConfig = ConfigMgr.GetEmissarySpriteConfig(m_ec, action);

        UpdateCurrentBodyDisplay(spriteConfig, artset, level, usesTeamColors);                

        // Emmissaries sometimes dont play their asset animations
        // Fixing with code instead of assets.
        // Make sure we can play the same animation again immediately
        tk2dAnimatedSprite anim = m_currentBodyDisplay.GetComponent<tk2dAnimatedSprite>();

        if (anim != null)
        {
            // As with fauna, mesh caching is turned off on each call so the same clip can be
            // replayed at once.
            anim.SetCanCacheMesh(false);
        }

        //change the actual sprite
        if (m_lastAction != action || m_lastDirection != direction)
        {
            PlayAction(spriteConfig, action, direction);
        }
    }

    public void ChangeLeagueBoatDisplayState(TagEnum action)
    {
        //try to update display
        int level = m_ec.GetLevel();
        TagEnum artset = m_ec.GetArtset();

        TagEnum direction = m_ec.display.GetCurrentDirectionName();

        const bool usesTeamColors = false;
        SpriteConfig spriteConfig = ConfigMgr.GetLeagueBoatSpriteConfig(m_ec, action);

        // The league-boat z layer replaces the default 600 so the boat sits at its own depth;
        // forceUpdate stays false, so the usual level and art-set check applies.
        UpdateCurrentBodyDisplay(spriteConfig, artset, level, usesTeamColors, false, GlobalVars.LeagueBoatZLayer);

        // Make sure we can play the same animation again immediately
        tk2dAnimatedSprite anim = m_currentBodyDisplay.GetComponent<tk2dAnimatedSprite>();

        if (anim != null)
        {
            anim.SetCanCacheMesh(false);
        }

        //change the actual sprite
        if (m_lastAction != action || m_lastDirection != direction)
        {
            PlayAction(spriteConfig, action, direction);
        }
    }

    public void ChangeEmissaryGuardDisplayState(TagEnum action)
    {
        //try to update display
        int level = m_ec.GetLevel();
        TagEnum artset = m_ec.GetArtset();

        TagEnum direction = m_ec.display.GetCurrentDirectionName();

        const bool usesTeamColors = false;
        // Guards follow the emissary path, including disabling mesh caching, but with their own
        // sprite config.
        SpriteConfig spriteConfig = ConfigMgr.GetEmissaryGuardSpriteConfig(m_ec, action);

        UpdateCurrentBodyDisplay(spriteConfig, artset, level, usesTeamColors);

        // Emmissaries sometimes dont play their asset animations
        tk2dAnimatedSprite anim = m_currentBodyDisplay.GetComponent<tk2dAnimatedSprite>();

        if (anim != null)
        {
            anim.SetCanCacheMesh(false);
        }

        //change the actual sprite
        if (m_lastAction != action || m_lastDirection != direction)
        {
            PlayAction(spriteConfig, action, direction);
        }
    }

    public void ChangeCaravanDisplayState(TagEnum action)
    {
        // Death hides the body, plays death_small and returns before m_lastAction changes, so a
        // later call still compares against the pre-death action.
        if (action == TagEnum.die)
        {
            m_currentBodyDisplay.SetActive(false);
            ParticleEffectsMgr.instance.Play(TagEnum.death_small, m_ec);
            return;
        }

        //try to update display
        int level = m_ec.GetLevel();
        TagEnum artset = m_ec.GetArtset();

        TagEnum direction = m_ec.display.GetCurrentDirectionName();

        const bool usesTeamColors = false;
        SpriteConfig spriteConfig = ConfigMgr.GetCaravanSpriteConfig(m_ec, action);

        UpdateCurrentBodyDisplay(spriteConfig, artset, level, usesTeamColors);

        //change the actual sprite
        if (m_lastAction != action || m_lastDirection != direction)
        {
            PlayAction(spriteConfig, action, direction);
        }
    }

    public void ChangeMerchantDisplayState(TagEnum action)
    {
        //try to update display
        int level = m_ec.GetLevel();
        TagEnum artset = m_ec.GetArtset();

        TagEnum direction = m_ec.display.GetCurrentDirectionName();

        const bool usesTeamColors = false;
        // Merchants take the plain path: rebuild on a level or art-set change, then play only on
        // an action or direction change.
        SpriteConfig spriteConfig = ConfigMgr.GetMerchantSpriteConfig(m_ec, action);

        UpdateCurrentBodyDisplay(spriteConfig, artset, level, usesTeamColors);

        //change the actual sprite
        if (m_lastAction != action || m_lastDirection != direction)
        {
            PlayAction(spriteConfig, action, direction);
        }
    }

    public void ChangeRotatingShooterDisplayState(TagEnum action, TagEnum rotation)
    {
        // Recording die as the last action makes the next non-die call differ, so it always
        // refreshes the sprite.
        if (action == TagEnum.die)
        {
            m_currentBodyDisplay.SetActive(false);
            m_lastAction = action;
            return;
        }
        
        //try to update display
        int level = Mathf.Max(m_ec.GetLevel(), 1);
        // Facing comes from the caller's rotation, not from the display's current direction.
        TagEnum direction = rotation;

        const bool usesTeamColor = false;
        SpriteConfig spriteConfig = ConfigMgr.GetRotatingShooterSpriteConfig(m_ec, level, action, direction);

        bool forceUpdate = m_lastAction != action; // fixes bug where projectiles would fire before the cannon was actually facing the dest
        // The art set is always ASIA, and any change of action rebuilds the body even at the same
        // level.
        UpdateCurrentBodyDisplay(spriteConfig, TagEnum.ASIA, level, usesTeamColor, forceUpdate);

        //change the actual sprite
        if (m_lastAction != action || m_lastDirection != direction)
        {
            // A cannon's attack plays an animated clip from frame zero through PlayAction; every
            // other case shows a single sprite and records action and direction itself, because
            // PlayAction is skipped.
            if (action == TagEnum.attack && m_ec.entityId == TagEnum.cannon)
            {
                PlayAction(spriteConfig, action, direction, true);
            }
            else
            {
                m_lastAction = action;
                m_lastDirection = direction;

                tk2dSprite sprite = m_currentBodyDisplay.GetComponent<tk2dSprite>();
                tk2dAnimatedSprite anim = m_currentBodyDisplay.GetComponent<tk2dAnimatedSprite>();

                // This path relies on a tk2dSprite component on the body and sets the frame named
                // by spriteConfig.Animation.
                sprite.SetCanCacheMesh(false);
                sprite.SetSprite(spriteConfig.Animation);

                // The flip sense here is the reverse of PlayAction's: ShouldFlipHorizontal gives
                // an unflipped mesh or an x scale of 1, and otherwise the mesh is flipped or the x
                // scale is -1.
                if (spriteConfig.ShouldFlipHorizontal)
                {
                    if (anim != null)
                    {
                        anim.SetMeshFlipped(false, 1f);
                    }
                    else
                    {
                        // Without an animated sprite, mirroring is done through the x scale, where
                        // -1 mirrors the sprite and 1 restores it.
                        sprite.scale = new Vector3(1f, 1f, 1f);
                    }
                }
                else
                {
                    if (anim != null)
                    {
                        anim.SetMeshFlipped(true, 1f);
                    }
                    else
                    {
                        sprite.scale = new Vector3(-1f, 1f, 1f);
                    }
                }
            }
        }
    }

    public void ChangeTowerTroopDisplayState(TagEnum action)
    {
        //try to update display
        int level = m_ec.GetLevel();
        TagEnum artset = m_ec.GetArtset();

        TagEnum direction = m_ec.display.GetCurrentDirectionName();

        const bool usesTeamColor = true;
        // Tower troops use the barracks-troop config with team colour; they have no die branch,
        // and an attack restarts from frame zero on every call.
        SpriteConfig spriteConfig = ConfigMgr.GetBarracksTroopSpriteConfig(m_ec, action);
        UpdateCurrentBodyDisplay(spriteConfig, artset, level, usesTeamColor);

        //change the actual sprite
        if (m_lastAction != action || m_lastDirection != direction || action == TagEnum.attack)
        {
            PlayAction(spriteConfig, action, direction, action == TagEnum.attack);
        }
    }

    public TagEnum GetLastAction()
    {
        // Returns the action last recorded by PlayAction or by the rotating-shooter and death
        // paths.
        return m_lastAction;
    }

    public void ChangeTroopDisplayState(TagEnum action)
    {
        // Death hides the body if there is one and plays the same effects as for defenders, but
        // only the shadow is hidden and a missing body is not logged.
        if (action == TagEnum.die)
        {
            if (m_currentBodyDisplay != null)
            {
                m_currentBodyDisplay.SetActive(false);
            }

            TagEnum effect = (m_ec.GetTagComponent().HasTag(TagEnum.general)) ? TagEnum.general_death : TagEnum.death_big;
            ParticleEffectsMgr.instance.Play(effect, m_ec);    
			m_ec.display.HideShadow(); 
        }
        else
        {
            // A body hidden by an earlier death is reactivated, with its shadow, on any non-die
            // action.
            if (m_currentBodyDisplay != null && m_currentBodyDisplay.activeSelf == false)
            {
                m_currentBodyDisplay.SetActive(true);
				m_ec.display.ShowShadow();
            }

            //try to update display
            int level = m_ec.GetLevel();
            TagEnum artset = m_ec.GetArtset();
            TagEnum direction = m_ec.display.GetCurrentDirectionName();

            const bool usesTeamColor = true;

            SpriteConfig spriteConfig = null;

            // Checked in this order, so a troop matching several kinds uses the first match; if
            // none match, spriteConfig stays null and is passed on as is.
            if (m_ec.GetTroopHelper().IsBarracksTroop())
            {
                spriteConfig = ConfigMgr.GetBarracksTroopSpriteConfig(m_ec, action);
            }
            else if (m_ec.GetTroopHelper().IsMercenary())
            {
                spriteConfig = ConfigMgr.GetMercenarySpriteConfig(m_ec, action);
            }
            else if (m_ec.GetTroopHelper().IsGeneral())
            {
                spriteConfig = ConfigMgr.GetGeneralSpriteConfig(m_ec, action);
            }            

            UpdateCurrentBodyDisplay(spriteConfig, artset, level, usesTeamColor);

            //change the actual sprite
            if (m_lastAction != action || m_lastDirection != direction || action == TagEnum.attack)
            {
                PlayAction(spriteConfig, action, direction, action == TagEnum.attack);
            }
            
        }

    }

    private void PlayAction(SpriteConfig spriteConfig, TagEnum action, TagEnum direction)
    {
        // Resumes the new clip from the next frame rather than restarting it.
        PlayAction(spriteConfig, action, direction, false);
    }

    private void PlayAction(SpriteConfig spriteConfig, TagEnum action, TagEnum direction, bool playFromFrameZero)
    {
        m_lastAction = action;
        m_lastDirection = direction;
        // Read before the clip is switched; for example, if previousFrame is 3, a resumed clip
        // starts at frame 4.
        int lastFrame = m_cachedAnimation.previousFrame;

        if (spriteConfig.ShouldFlipHorizontal)
        {       
            // The mesh is set flipped or unflipped on every call, so a direction change always
            // corrects the mirroring.
            m_cachedAnimation.SetMeshFlipped(true, 1f);
        }
        else
        {
            m_cachedAnimation.SetMeshFlipped(false, 1f);
        }

        // Play the new clip, starting where the old clip left off to help keep clips running in sync when heroes both mirrored and dont mirror
        if (playFromFrameZero)
        {
            m_cachedAnimation.PlayFromFrame(spriteConfig.Animation, 0);
        }
        else
        {
            m_cachedAnimation.PlayFromFrame(spriteConfig.Animation, lastFrame + 1);
        }        
    }

    public void FadeIn(System.Action OnComplete, float time = 1f)
    {
        if (m_currentBodyDisplay != null)
        {
            // With no body, the callback runs at once, so callers get completion either way.
            Util.FadeIn(m_currentBodyDisplay, time, () => OnComplete());
        }
        else
        {
            OnComplete();
        }
    }

    public void FadeOut(System.Action OnComplete)
    {
        if (m_currentBodyDisplay != null)
        {
            // Fades over a fixed one second; with no body, OnComplete runs immediately.
            Util.FadeOut(m_currentBodyDisplay, 1f, () => OnComplete());
        }
        else
        {
            OnComplete();
        }
    }
}
