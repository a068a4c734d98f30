/*
 * Fires pooled projectiles along a ballistic arc computed in isometric space and draws them at the
 * matching screen position. Fire gets an object from a per-tag list through GetFreeProjectile,
 * which builds a new one with an image child and an optional smoke child when the list is empty.
 * Reset clears it, and Go works out the flight time and launch velocity. Update moves it each
 * frame once its delay has passed. FixedUpdate separately counts down a time-to-live, invokes the
 * completion callback, waits 1.5 seconds for the smoke, then returns the object to its list.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class Projectile : MonoBehaviour {
    /// <summary>
    /// Records the tag each object was last handed out under, so RepoolProjectile can find the list
    /// it belongs to.
    /// </summary>
    static Dictionary<GameObject, TagEnum> m_tagLookups = new Dictionary<GameObject, TagEnum>();
    /// <summary>
    /// Idle, deactivated projectile objects, one list per tag.
    /// </summary>
    static Dictionary<TagEnum, List<GameObject>> m_projectilePool = new Dictionary<TagEnum, List<GameObject>>();
    private ProjectileConfig m_config;
    private Vector3 m_isoSrcPos;
    private Vector3 m_isoDestPos;
    public System.Action OnComplete;
    private EntityController m_target;
    private float m_totalTime;
    private float m_timeElapsed;
    private bool m_enabled;
    private float m_delayTime;
    private bool m_visible;
    public GameObject image;
    public GameObject smoke;
    private float m_angle;
    private Vector3 m_velocity;
    private bool m_once;
    /// <summary>
    /// Set to true at the end of every moved frame, so the first frame after the projectile becomes
    /// visible only places it. The direction used for rotation then comes from a real previous
    /// position.
    /// </summary>
    private bool m_skipFirst;
    private float m_srcPositionZOffset;

    private Action m_onProjectileExpire;
    private bool m_isAlive;
    private bool m_readyForRepooling;
    /// <summary>
    /// Counts down delay plus flight time in FixedUpdate, separately from the per-frame flight
    /// clock in Update.
    /// </summary>
    private float m_TTL;
    /// <summary>
    /// Grace period after expiry that lets smoke finish before the object is repooled.
    /// </summary>
    private float m_TTLSmoke;

    /// <summary>
    /// Returns the object to an idle, hidden, active state. The image is activated first so its
    /// renderer can be turned off, then the image is deactivated again if it carries a particle
    /// system.
    /// </summary>
    public void Reset()
    {
        m_isAlive = false;
        m_enabled = false;
        m_delayTime = 0;
        m_visible = false;
        this.image.SetActive(true);
        this.image.renderer.enabled = false;
		if (image.GetComponent<ParticleSystem>())
		{
			this.image.gameObject.SetActive(false);
			this.image.GetComponent<ParticleSystem>().Stop();
		}
		if (smoke)
		{
			this.smoke.renderer.enabled = false;
			if (this.smoke.GetComponent<ParticleSystem>())
			{
				this.smoke.GetComponent<ParticleSystem>().Stop();
			}	
		}

        m_target = null;
        gameObject.SetActive(true);
    }

    /// <summary>
    /// Resets and destroys only the objects sitting in the pool lists, then empties both lookups.
    /// </summary>
    public static void FlushPool()
    {
        foreach (var a in m_projectilePool.Values)
        {
            foreach (var g in a)
            {
                g.GetComponent<Projectile>().Reset();
                Destroy(g);
            }
        }
        m_projectilePool.Clear();
        m_tagLookups.Clear();
    }

    public void Config(ProjectileConfig config)
    {
        this.m_config = config;
    }

    /// <summary>
    /// Must be called after Config, because every timing and arc value here reads m_config.
    /// </summary>
    public void Go(Vector3 isoSrcPos, Vector3 isoDestPos, Action OnComplete)
    {
        this.m_isoSrcPos = isoSrcPos;
        this.m_isoDestPos = isoDestPos;
        this.transform.position = IsoTransform.iso2Screen(isoSrcPos);
        m_srcPositionZOffset = -isoSrcPos.z;
        this.m_enabled = true;
        // Flight time falls with the square of speed: a speed of 10 gives 70 / 100 = 0.7 seconds.
        this.m_totalTime = 70 / Mathf.Pow(m_config.speed, 2);
        this.m_timeElapsed = 0;
        this.m_delayTime = this.m_config.delay;
        this.m_once = false;
        this.m_visible = false;
        this.image.renderer.enabled = false;
        if(this.smoke)
        {
            this.smoke.renderer.enabled = false;
        }
        // The launch angle in degrees is clamped to at least 0.01, which keeps the sine in the
        // vertical velocity denominator from being zero.
        this.m_angle = Mathf.Max(0.01f, m_config.archHeight / 10 * 90);
        // Dividing by cos(angle)·T means the horizontal position, velocity·cos(angle)·t, reaches
        // the full source-to-destination offset exactly at t = T.
        this.m_velocity = (this.m_isoDestPos - this.m_isoSrcPos) / (Mathf.Cos(this.m_angle * Mathf.Deg2Rad) * this.m_totalTime);
        // The numerator cancels the 4.9·t² term of the height formula at t = T. The final height
        // then works out to src.z − heightOffset − src.z + heightOffset = 0, so the arc lands at
        // iso height 0.
        this.m_velocity.z = (-this.m_config.heightOffset + m_srcPositionZOffset + -4.9f * this.m_totalTime * this.m_totalTime) / (Mathf.Sin(Mathf.Deg2Rad * this.m_angle) * this.m_totalTime);
        m_isAlive = true;
        m_readyForRepooling = false;
        m_TTL = m_totalTime + m_delayTime;
        // The callback is invoked from FixedUpdate when the time-to-live runs out, not when Update
        // finishes the flight.
        m_onProjectileExpire = OnComplete;
    }

    private void FixedUpdate()
    {   
        if(m_isAlive)
        {
            m_TTL -= Time.fixedDeltaTime;
            if(m_TTL <= 0)
            {
                m_onProjectileExpire();
                image.SetActive(false);
                m_isAlive = false;
                m_readyForRepooling = true;
                // Setting this flag stops Update from moving the object while the smoke plays out.
                m_TTLSmoke = 1.5f;
            }
        }
        if(m_readyForRepooling)
        {
            m_TTLSmoke -= Time.fixedDeltaTime;
            if(m_TTLSmoke <= 0)
            {
                RepoolProjectile(this.gameObject);
                m_readyForRepooling = false;
            }
        }
    }

    /// <summary>
    /// Aims at the target's position at firing time. Heat-seeking configs keep re-aiming in Update
    /// while this target is set.
    /// </summary>
    public void Go(Vector3 isoSrcPos, EntityController target, Action OnComplete)
    {
        this.m_target = target;
        this.Go(isoSrcPos, target.isobody.position, OnComplete);
    }

    void Update()
    {
        if(m_readyForRepooling)
        {
            return;
        }
        if (this.m_enabled)
        {
            // While the delay counts down the projectile stays hidden. It becomes visible on the
            // frame after the delay reaches zero or below.
            if (this.m_delayTime > 0)
            {
                this.m_delayTime -= Time.deltaTime;
            }
            else if (!this.m_visible)
            {   
                m_skipFirst = false;
                this.m_visible = true;
            }
                

            if (this.m_visible)
            {
                if (this.m_timeElapsed < this.m_totalTime)
                {
                    this.m_timeElapsed += Time.deltaTime;

                    // Recomputes the destination and velocity each frame from the target's current
                    // position, keeping the original source and total time, so the arc bends
                    // toward a moving target.
                    if (this.m_config.heatSeeking && this.m_target != null)
                    {
                        this.m_isoDestPos = this.m_target.isobody.position;
                        this.m_velocity = (this.m_isoDestPos - this.m_isoSrcPos) / (Mathf.Cos(this.m_angle * Mathf.Deg2Rad) * this.m_totalTime);
                        this.m_velocity.z = (-this.m_config.heightOffset + m_srcPositionZOffset + -4.9f * this.m_totalTime * this.m_totalTime) / (Mathf.Sin(Mathf.Deg2Rad * this.m_angle) * this.m_totalTime);
                    }

                    Vector3 isoPosition;
                    isoPosition.x = this.m_velocity.x * Mathf.Cos(this.m_angle * Mathf.Deg2Rad) * this.m_timeElapsed;
                    isoPosition.y = this.m_velocity.y * Mathf.Cos(this.m_angle * Mathf.Deg2Rad) * this.m_timeElapsed;
                    // Subtracting −4.9·t² adds the quadratic term that the vertical velocity from
                    // Go cancels at the end of the flight.
                    isoPosition.z = this.m_velocity.z * Mathf.Sin(this.m_angle * Mathf.Deg2Rad) * this.m_timeElapsed - -4.9f * Mathf.Pow(this.m_timeElapsed, 2);
                    // heightOffset is added back here after being subtracted inside the vertical
                    // velocity.
                    isoPosition = this.m_isoSrcPos + isoPosition + new Vector3(0, 0, this.m_config.heightOffset);
                    Vector3 screenPosition = IsoTransform.iso2Screen(isoPosition);

                    // Movement direction on screen, taken before the transform is updated.
                    Vector3 direction = screenPosition - this.transform.position;
                    this.transform.position = screenPosition;

                    // The image, particles and smoke are started once, on the second moved frame.
                    if (m_skipFirst)
                    {
                        if (!this.m_once)
                        {
                            this.m_once = true;
                            tk2dAnimatedSprite s = this.image.transform.gameObject.GetComponent<tk2dAnimatedSprite>();
                            if (s != null)
                            {
                                s.PlayFromFrame(0);
                            }
                            this.image.renderer.enabled = true;
							if (image.GetComponent<ParticleSystem>())
							{
								image.gameObject.SetActive(true);
	
								image.GetComponent<ParticleSystem>().Clear();
								image.GetComponent<ParticleSystem>().Play();
							}
                            if(this.smoke != null)
                            {
                                this.smoke.GetComponent<ParticleSystem>().Simulate(.0005f, true);
                                image.GetComponent<ParticleSystem>().Clear();
                                this.smoke.GetComponent<ParticleSystem>().Play();
                            }
                        }


                        if (this.m_config.pointsAtTarget)
                        {
                            // Subtracting 90 degrees turns the sprite's local up axis toward the
                            // screen direction of travel.
                            this.transform.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(direction.y, direction.x) * (180 / Mathf.PI) - 90);
                        }
                    }
                    m_skipFirst = true;
                    
                }
                else
                {
                    // Reached once elapsed time passes the total time. The visuals stop here, but
                    // the object waits for FixedUpdate to repool it.
                    this.m_enabled = false;
                    image.renderer.enabled = false;
					if (image.GetComponent<ParticleSystem>())
					{
						image.GetComponent<ParticleSystem>().Stop();
						image.gameObject.SetActive(false);
					}	
					
					if(this.smoke != null && this.smoke.GetComponent<ParticleSystem>())
					{
                        this.smoke.GetComponent<ParticleSystem>().Stop();
					}	
                }
            }

        }

    }

    // Preloads assets needed for projectile firing
    public static void PreloadAnimation(TagEnum animationName)
    {
        ProjectileConfig p = ProjectileConfig.Get(animationName);
        GameObjectFactory.AllocateSpritePool(p.imageId, 1);
    }

    /// <summary>
    /// Wraps the caller's callback in a delegate that is invoked when the projectile's time-to-live
    /// expires.
    /// </summary>
    public static void Fire(TagEnum animationName, Vector3 isoSrcLoc, Vector3 isoDestLoc, System.Action OnComplete)
    {
        Projectile projectile = GetFreeProjectile(animationName);
        projectile.Go(isoSrcLoc, isoDestLoc, delegate {
            OnComplete();
        });
    }

    public static void HintOnUseSprite(TagEnum animationName)
    {
        ProjectileConfig p = ProjectileConfig.Get(animationName);
        GameObjectFactory.HintOnUseSprite(p.imageId);
    }

    /// <summary>
    /// The object must have come from GetFreeProjectile, or its tag won't be in m_tagLookups.
    /// </summary>
    public static void RepoolProjectile(GameObject gameObject)
    {
        gameObject.SetActive(false);
        m_projectilePool[m_tagLookups[gameObject]].Add(gameObject);
    }

    /// <summary>
    /// The config is fetched on every call but applied only when a new object is built. Reused
    /// objects keep the config they were built with under the same tag.
    /// </summary>
    private static Projectile GetFreeProjectile(TagEnum animationName)
    {
        Projectile projectile;

        ProjectileConfig p = ProjectileConfig.Get(animationName);

        if(!m_projectilePool.ContainsKey(animationName))
        {
            m_projectilePool[animationName] = new List<GameObject>();
        }

        GameObject projectileGameObject;

        if (m_projectilePool[animationName].Count == 0)
        {
            projectileGameObject = new GameObject();
            projectileGameObject.name = animationName.ToString();
            projectile = projectileGameObject.AddComponent<Projectile>();
            // config our container based on config
            projectile.Config(p);
            GameObject projectileGameObjectDisplay = GameObjectFactory.createSpriteByConfig(p.imageId);
            projectileGameObjectDisplay.SetActive(true);
            projectileGameObjectDisplay.transform.parent = projectileGameObject.transform;
            projectile.image = projectileGameObjectDisplay;

            if (!string.IsNullOrEmpty(p.smokeImageId))
            {
                GameObject projectileGameObjectSmokeEffect = GameObjectFactory.createSpriteByConfig(p.smokeImageId);
                projectileGameObjectSmokeEffect.SetActive(true);
                projectileGameObjectSmokeEffect.transform.parent = projectileGameObject.transform;
                projectile.smoke = projectileGameObjectSmokeEffect;
            }
        }
        else
        {
            // Reuses the oldest idle object in the list.
            projectileGameObject = m_projectilePool[animationName][0];
            m_projectilePool[animationName].RemoveAt(0);
        }

        projectile = projectileGameObject.GetComponent<Projectile>();
        projectile.Reset();
        // Overwrites the tag mapping each time the object is handed out.
        m_tagLookups[projectile.gameObject] = animationName;
        return projectile;
    }

    /// <summary>
    /// Tracks a live target instead of a fixed destination point.
    /// </summary>
    public static void Fire(TagEnum animationName, Vector3 isoSrcLoc, EntityController target, System.Action OnComplete)
    {
        Projectile projectile = GetFreeProjectile(animationName);

        if(projectile == null)
        {
            return;
        }

        projectile.Go(isoSrcLoc, target, delegate { OnComplete(); });
    }
}
