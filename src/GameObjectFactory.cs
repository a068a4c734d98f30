/*
 * Hands out pooled game objects of three kinds: entities keyed by TagEnum, sprites keyed by an
 * image id or a sprite config path, and UI progress bars keyed by bar type. Each Create or Get
 * call first takes an idle instance from the matching pool. When that pool is empty, it allocates
 * one new instance into the pool and takes it back out. New sprites and entities are clones of a
 * lazily built template: one template per sprite key in m_spriteCache, and one shared entity
 * prototype. Returning an object deactivates it and files it under its key again; entities are
 * reused last-in first-out, sprites and bars first-in first-out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class GameObjectFactory {

    /// <summary>
    /// Idle progress bars per bar type; the queue for a type is created the first time
    /// GetFromProgressBarPool looks it up.
    /// </summary>
    private static Dictionary <TagEnum, Queue <GameObject>>  m_availableProgressBarPool  = new Dictionary<TagEnum, Queue<GameObject>> (TagEnumComparer.Instance);
    /// <summary>
    /// Idle entities per entity tag, reused most-recently-returned first; AddToEntityPool refuses
    /// to push an instance that is already in its stack.
    /// </summary>
    private static Dictionary <TagEnum, Stack<EntityController>>    m_availableEntityPool       = new Dictionary <TagEnum, Stack <EntityController>> (TagEnumComparer.Instance);
    private static Dictionary <string, Queue <GameObject>>  m_availableSpritePool       = new Dictionary <string, Queue <GameObject>> ();
    /// <summary>
    /// One template per sprite key, parented under m_spriteCachParent; templates are only cloned,
    /// never handed out or pooled themselves.
    /// </summary>
    private static Dictionary <string, GameObject>          m_spriteCache               = new Dictionary <string, GameObject> ();
    /// <summary>
    /// Shared template that CreateNewEntity clones for every entity; it is built on first use while
    /// still null.
    /// </summary>
    public  static EntityController                         m_entityPrototype           = null;
    /// <summary>
    /// Inactive holder that keeps sprite templates out of the active scene; created by whichever
    /// sprite creator runs first.
    /// </summary>
    private static GameObject                               m_spriteCachParent          = null;

    #region - Public Functions -
    public static int count = 0;
    /// <summary>
    /// Deactivates and destroys every idle entity, then drops all keys. Entities currently handed
    /// out are not in the pool, so they stay alive.
    /// </summary>
    public static void FlushEntityPool() {
        foreach(KeyValuePair<TagEnum, Stack<EntityController>> pair in m_availableEntityPool) {
            while (pair.Value.Count > 0){
                EntityController entityController = pair.Value.Pop();
                entityController.gameObject.SetActive(false);
                GameObject.Destroy(entityController.gameObject);
			}
		}
		m_availableEntityPool.Clear();
    }
	
	/// <summary>
	/// Returns a new object named "empty", already disabled through Util.DisableGameObject; it is
	/// not pooled.
	/// </summary>
	public static GameObject createEmpty() {
		GameObject empty = new GameObject("empty");
		Util.DisableGameObject(empty);
		return empty;
	}
	
	/// <summary>
	/// Runs an entity through the full CreateEntityByConfig setup with no persistence data and puts
	/// it straight back into the pool, so the pooled instance has already been reset and registered
	/// with pm. Any exception is logged with the tag and swallowed.
	/// </summary>
	public static void Wakeup(TagEnum entityId, PlayerModel pm) {
		try {
			EntityController entityController = CreateEntityByConfig(entityId, pm);
			AddToEntityPool(entityId, entityController);
		}
		catch (Exception e) { DBG.Log("Failed creating go: "+entityId.ToString()+" : "+e.ToString(), DBG.LogSeverity.ERROR);
		}
	}

	/// <summary>
	/// Same as FlushEntityPool, except the entities are destroyed without being deactivated first.
	/// </summary>
	public static void EmptyEntityPool() {
		foreach ( Stack<EntityController> goStack in m_availableEntityPool.Values) { //for each key
			while ( goStack.Count > 0 ) { // clear all of the entities by that key
				EntityController entityController = goStack.Pop();
				GameObject.Destroy(entityController.gameObject);
				
			}
		}
		m_availableEntityPool.Clear();
	}
	
	/// <summary>
	/// Destroys every idle sprite but keeps the keys with their now empty queues and leaves the
	/// templates in m_spriteCache, so later requests still clone the cached template instead of
	/// rebuilding it.
	/// </summary>
	public static void EmptySpritePool() {
		foreach ( Queue<GameObject> goQueue in m_availableSpritePool.Values) { //for each key
			while (goQueue.Count > 0) { // clear all of the entities by that key
				GameObject go = goQueue.Dequeue();
				GameObject.Destroy(go);

			}
		}
	}
    #endregion - Public Functions -
	
    #region - Retrieve Functions -
	/// <summary>
	/// Builds a fresh, unpooled cell: the component is added by type name, and its display object
	/// is parented under the new object.
	/// </summary>
	public static GameObject CreateNoTroopsZoneCell() {
		GameObject go = new GameObject("no troops zone cell");
		go.AddComponent("NoTroopsZoneCell");
		Util.Parent(go.GetComponent<NoTroopsZoneCell>().display, go);
		return go;
	}

    // entity
    private static EntityController GetFromEntityPool(TagEnum entityId) {
		EntityController entityController = null;
		
        // Creating the empty stack here leaves the key present after a first lookup, which
        // AllocateEntityPool then treats as an existing pool holding zero.
        if (!m_availableEntityPool.ContainsKey(entityId)) {
            m_availableEntityPool[entityId] = new Stack <EntityController> ();
        }
        // Returns null on an empty stack; GetOrCreateFromEntityPool relies on that null to decide
        // when to allocate.
        if (m_availableEntityPool[entityId].Count > 0) {
			entityController = m_availableEntityPool[entityId].Pop();
        }

        return entityController;
	}
	
    // sprite
    private static GameObject GetFromSpritePool(string imageId) {
        GameObject go = null;

        if (!m_availableSpritePool.ContainsKey(imageId)) {
            m_availableSpritePool[imageId] = new Queue <GameObject> ();
        }
        if (m_availableSpritePool[imageId].Count > 0) {
            go = m_availableSpritePool[imageId].Dequeue();
        }

        return go;
    }

	private static GameObject GetFromProgressBarPool(TagEnum type) {
        GameObject go = null;
        
        if (!m_availableProgressBarPool.ContainsKey(type)) {
            m_availableProgressBarPool[type] = new Queue <GameObject> ();
        }
        if (m_availableProgressBarPool[type].Count > 0) {
            go = m_availableProgressBarPool[type].Dequeue();
        }
        
        return go;
    }
    /// <summary>
    /// Each creation has its own try block, so one failure is logged and the loop goes on; asking
    /// for 3 where the second throws leaves 2 new entities in the pool.
    /// </summary>
    public static void AllocateNewEntitiesToPool (int amount, TagEnum entityId) {
		for (int i = 0; i < amount; i++) {
			try {
				AddToEntityPool (entityId, CreateNewEntity (entityId));
			} catch (Exception e) {
				DBG.Log ("Unable to create entity " + entityId.ToString () + " " + e.Message, DBG.LogSeverity.ERROR);
			}
        }
    }
    public static void AddToEntityPool (TagEnum entityId, EntityController go) {
        // Breaks the instance's group links before pooling, marking it as no longer a child and
        // releasing any children it holds.
        go.GetGroupChild().isChild = false;
        go.ReleaseGroupChildren();
        if (!m_availableEntityPool.ContainsKey(entityId)) {
            m_availableEntityPool[entityId] = new Stack <EntityController> ();
			m_availableEntityPool[entityId].Push(go);
        } else if (m_availableEntityPool[entityId].Contains(go)) {
			Debug.LogWarning( string.Format("Logic Mistake: GameObjectFactory tried re-pooling {0}.", go.name) );
        } else {
        	m_availableEntityPool[entityId].Push(go);
        }
		// Runs on every path, including the duplicate one, so a returned entity is always
		// inactive.
		go.gameObject.SetActive(false);
	}

    /// <summary>
    /// Keys by the given id. Callers pass the object's name, which the allocators set to that same
    /// id, so the sprite goes back to the queue it came from.
    /// </summary>
    public static void AddToSpritePool (string imageId, GameObject go) {
        if (!m_availableSpritePool.ContainsKey(imageId)) {
            m_availableSpritePool[imageId] = new Queue <GameObject> ();
        }
        m_availableSpritePool[imageId].Enqueue(go);
        go.SetActive(false);
	}
	
	/// <summary>
	/// Tops the idle stack up to the target instead of adding that many. With 5 wanted and 3 idle,
	/// 2 are created; with 3 wanted and 5 idle, the difference is -2 and the loop adds nothing.
	/// Handed-out entities are not counted.
	/// </summary>
	public static void AllocateEntityPool(TagEnum goType, int desiredAmountToAllocate) {
		int amountToAdd;
		if (!m_availableEntityPool.ContainsKey(goType)) { 
            amountToAdd = desiredAmountToAllocate;
        } else {
            amountToAdd = desiredAmountToAllocate - m_availableEntityPool[goType].Count;
        }
        for (int i = 0; i < amountToAdd; i++) { 
            AllocateNewEntitiesToPool(1, goType); 
        }
    }

	/// <summary>
    /// Allocates a new gameobject with sprite of the confg specified
    /// </summary>
    public static void AllocateSpritePool(SpriteConfig spriteConfig, int desiredAmountToAllocate) {
		int amountToAdd;
        // The config path serves as the pool key, the template key and the name of each clone,
        // which is how AddToSpritePool(go.name, go) files the clone in the right queue.
        if (!m_availableSpritePool.ContainsKey(spriteConfig.Path)) {
            amountToAdd = desiredAmountToAllocate;
        } else {
            amountToAdd = desiredAmountToAllocate - m_availableSpritePool[spriteConfig.Path].Count;
        }
        for (int i = 0; i < amountToAdd; i = ++i) {
            GameObject go = CreateNewSpriteByImageConfig(spriteConfig);
            go.name = spriteConfig.Path;
            AddToSpritePool(go.name, go);
        }
	}
	
	/// <summary>
	/// Same top-up rule as the config overload, but the key is an image id that CreateNewSprite
	/// resolves through ImageConfig.
	/// </summary>
	public static void AllocateSpritePool(string imageId, int desiredAmountToAllocate) {
		int amountToAdd;
		if ( !m_availableSpritePool.ContainsKey(imageId) ) { 
            amountToAdd = desiredAmountToAllocate;
        } else {
            amountToAdd = desiredAmountToAllocate - m_availableSpritePool[imageId].Count;
        }
		for (int i = 0; i < amountToAdd; i = ++i) {
			GameObject go = CreateNewSprite(imageId);
			go.name = imageId;
			AddToSpritePool(imageId, go);
		}
	}

	/// <summary>
	/// The bar comes back still inactive, because AddToProgressBarPool deactivated it on the way
	/// in.
	/// </summary>
	public static GameObject CreateProgressBar(TagEnum type) {
		GameObject progressBar_ = GetFromProgressBarPool(type);
		if (progressBar_ == null) {
			AllocateProgressBarPool(type, 1);
       		progressBar_ = GetFromProgressBarPool(type);
		}
		return progressBar_;
	}
	
	/// <summary>
	/// Tops the queue for type up to the desired count and picks the prefab by tag;
	/// progress_bar_default and any tag without its own case both use the plain progressBar prefab.
	/// The queue for type must already exist, since AddToProgressBarPool indexes it directly;
	/// CreateProgressBar ensures this by looking the type up first.
	/// </summary>
	public static void AllocateProgressBarPool(TagEnum type, int desiredAmountToAllocate) {
        int amountToAdd;
        if (!m_availableProgressBarPool.ContainsKey(type)) {
            amountToAdd = desiredAmountToAllocate;
        } else {
            amountToAdd = desiredAmountToAllocate - m_availableProgressBarPool[type].Count;
        }
        for (int i = 0; i < amountToAdd; i = ++i) {
        	GameObject progressBar;
        	
        	switch (type) {
				case TagEnum.progress_bar_cooldown:
					progressBar = GameObject.Instantiate(WinMgr.uiPrefabFactory.progressBarCooldown) as GameObject;
					break;
				case TagEnum.progress_bar_research:
					progressBar = GameObject.Instantiate(WinMgr.uiPrefabFactory.progressBarResearch) as GameObject;
					break;
					case TagEnum.progress_bar_wonder:
					progressBar = GameObject.Instantiate(WinMgr.uiPrefabFactory.progressBarWonder) as GameObject;
					break;
				case TagEnum.progress_bar_troop:
					progressBar = GameObject.Instantiate(WinMgr.uiPrefabFactory.progressBarTroops) as GameObject;
					break;
				case TagEnum.progress_bar_defender:
					progressBar = GameObject.Instantiate(WinMgr.uiPrefabFactory.progressBarDefenders) as GameObject;
					break;
				case TagEnum.progress_bar_hire:
					progressBar = GameObject.Instantiate(WinMgr.uiPrefabFactory.progressBarHire) as GameObject;
					break;
				case TagEnum.progress_bar_default:
				default:
					progressBar = GameObject.Instantiate(WinMgr.uiPrefabFactory.progressBar) as GameObject;
					break;
			}
			
            AddToProgressBarPool(type, progressBar);
        }
	}
	
    /// <summary>
    /// Indexes the pool without a key check, so type must already have a queue; each bar is
    /// deactivated as it enters.
    /// </summary>
    public static void AddToProgressBarPool(TagEnum type, GameObject progressBar) {
        m_availableProgressBarPool[type].Enqueue(progressBar);
		progressBar.SetActive(false);
	}



    /// <summary>
    /// Takes an entity of this tag, activates it, and applies pm, the level, a downward facing and
    /// the idle display state. It then returns the entity to the pool at once, so the instance goes
    /// back inactive after that setup has run on it.
    /// </summary>
    public static void HintOnUseSprite(TagEnum entityId, PlayerModel pm, int level) {
		EntityController entityController = GetOrCreateFromEntityPool(entityId); 
		entityController.gameObject.SetActive(true);
		entityController.pm = pm;
		entityController.SetLevel(level);
		entityController.ForceDirection(Vector3.down);
		entityController.ChangeDisplayState(TagEnum.idle, TagEnum.n);
        AddToEntityPool(entityId, entityController);
	}
	 
	/// <summary>
	/// Takes or builds a sprite for imageId, briefly activates it and returns it to the pool under
	/// its name, leaving one idle instance cloned from the cached template.
	/// </summary>
	public static void HintOnUseSprite (string imageId) {
        GameObject go = createSpriteByConfig(imageId);
		go.SetActive(true);
		AddToSpritePool(go.name, go.gameObject);
	}

    /// <summary>
    /// When the stack is empty, one entity is allocated and popped right back out; if that creation
    /// failed, the second lookup also returns null.
    /// </summary>
    private static EntityController GetOrCreateFromEntityPool(TagEnum entityId) {
        EntityController go = GetFromEntityPool(entityId);
		if (go == null) {
			AllocateNewEntitiesToPool(1, entityId);
       		go = GetFromEntityPool(entityId);
		}
        return go;
    }
    public static EntityController CreateEntityByConfig (TagEnum entityId, PlayerModel pm) {
        return CreateEntityByConfig(entityId, pm, null, true);
    }
    public static EntityController CreateEntityByConfig (TagEnum entityId, PlayerModel pm, object jsonEntity) {
        return CreateEntityByConfig(entityId, pm, jsonEntity, true);
    }

    /// <summary>
    /// The entity is registered with pm before Reset, persistence data is loaded onto the freshly
    /// reset state, and FinalFactoryCall runs last. jsonEntity is null and initializeAssets is true
    /// unless the caller passes them.
    /// </summary>
    public static EntityController CreateEntityByConfig (TagEnum entityId, PlayerModel pm, object jsonEntity, bool initializeAssets) {
        EntityController entityController = GetOrCreateFromEntityPool(entityId);

		pm.RegisterObject(entityController);
		
        entityController.Reset( initializeAssets );
        entityController.LoadPersistenceData( jsonEntity );
		entityController.FinalFactoryCall();
		
        return entityController;
    }

	public static EntityController CreateEntityByConfig(TagEnum entityId, PlayerModel pm, bool initializeAssets) {
		return CreateEntityByConfig(entityId, pm, null, initializeAssets);
	}



	private static bool IsPooled(string entityId) {
		return false;
	}

	private static EntityController CreateNewEntity (TagEnum entityId) {
		EntityController entityController;
		// The prototype is built once with the entity component set and then deactivated, so every
		// clone made from it starts inactive.
		if (m_entityPrototype == null) {
			GameObject go = new GameObject();

			entityController = go.AddComponent<EntityController>();
			go.AddComponent<Display>();
			go.AddComponent<IsoBody>();
			go.AddComponent<TweenHandles>();
			go.AddComponent<Overlay>();

			m_entityPrototype = entityController;
			go.SetActive(false);
		}
		// Every entity, including the first, is a clone, and the prototype object itself is never
		// handed out. InitOnceOnCreateNew runs once per clone with its tag.
		entityController = (GameObject.Instantiate(m_entityPrototype.gameObject) as GameObject).GetComponent<EntityController>();

		entityController.InitOnceOnCreateNew( entityId );
		// pull go from PrototypeEntity
		return entityController;
	}

	/// <summary>
	/// Brightness is set to 1 on every handout, whether the object came from the queue or was just
	/// cloned.
	/// </summary>
	public static GameObject createSpriteByConfig(string imageId) {
		GameObject go = GetFromSpritePool(imageId);
		if (go == null) {
			AllocateSpritePool(imageId, 1);
       		go = GetFromSpritePool(imageId);
		}
		Util.ChangeBrightness(go, 1f);
		return go;
    }

    /// <summary>
    /// Config-based twin of createSpriteByConfig, keyed by spriteConfig.Path.
    /// </summary>
    public static GameObject CreateSpriteByImageConfig(SpriteConfig spriteConfig) {
        GameObject go = GetFromSpritePool(spriteConfig.Path);
        if (go == null) {
            AllocateSpritePool(spriteConfig, 1);
            go = GetFromSpritePool(spriteConfig.Path);
        }
        Util.ChangeBrightness(go, 1f);
        return go;
    }

    #endregion - Retrieve Functions -

    #region - Create Functions -

    private static GameObject CreateNewSpriteByImageConfig(SpriteConfig spriteConfig) {
		// The holder is deactivated once, so templates parented under it are not active in the
		// scene.
		if (m_spriteCachParent == null) {
			m_spriteCachParent = new GameObject("spriteCache");
			m_spriteCachParent.SetActive(false);
		}
		GameObject go = null;
		
		// Only the first request for a path builds the template, as static or animated by
		// spriteConfig.Type; later requests only clone it.
		if (!m_spriteCache.ContainsKey(spriteConfig.Path)) {
			if (spriteConfig.Type == SpriteType.Static) {
                go = Util.CreateSprite(spriteConfig.Path, spriteConfig.Animation, null);
			}
			if (spriteConfig.Type == SpriteType.Animated) {
                go = Util.CreateAnimatedSprite(spriteConfig.Path, spriteConfig.Animation, null);
			}
            m_spriteCache[spriteConfig.Path] = go;
			
			Util.Parent(go, m_spriteCachParent);
            // The template's MeshCollider is left with no shared mesh, and clones copy that state.
            MeshCollider meshCollider = go.GetComponent<MeshCollider>();
            if (meshCollider != null) {
				meshCollider.sharedMesh = null; 
			}
		}
        // Each clone is named by path so AddToSpritePool can file it by name.
        GameObject goClone = GameObject.Instantiate(m_spriteCache[spriteConfig.Path]) as GameObject;
		goClone.name = spriteConfig.Path;
		return goClone;
	}

	private static GameObject CreateNewSprite(string imageId) {
		if (m_spriteCachParent == null) {
			m_spriteCachParent = new GameObject("spriteCache");
			m_spriteCachParent.SetActive(false);
		}
		GameObject go = null;
		
		if (!m_spriteCache.ContainsKey(imageId)) {
			// ImageConfig supplies the type, plus the collection and collectionId the sprite is
			// built from.
			ImageConfig iconf = ImageConfig.Get(imageId);
			if (iconf == null) {
				DBG.Log(string.Format("COULD NOT FIND {0} in config/images/image", imageId), DBG.LogSeverity.SEVERE);
			}

			switch (iconf.type) {
				case TagEnum.static_prefab: {
                    string collection       = iconf.collection;
					string subsection       = iconf.collectionId;
					// For collection "a" and collectionId "b", the prefab is loaded from "a/b"
					// with the extension ".prefab".
					string path             = collection +"/"+ subsection;
					GameObject prefab       = Util.LoadResource<GameObject>(path, ".prefab");
					if (prefab == null) {
						DBG.Log("Failed to load prefab "+ path +".prefab", DBG.LogSeverity.ERROR);
					}
					go = (GameObject) GameObject.Instantiate(prefab);
                break; }
				case TagEnum.static_image: {
					go = Util.CreateSprite(iconf.collection, iconf.collectionId, null);
				break; }
				
				case TagEnum.animation: {
					go = Util.CreateAnimatedSprite(iconf.collection, iconf.collectionId, null);
				break; }
			}

			m_spriteCache[imageId] = go;
			
			Util.Parent(go, m_spriteCachParent);
			MeshCollider meshCollider = go.GetComponent<MeshCollider>();
            if (meshCollider != null) {
				meshCollider.sharedMesh = null; 
			}
		}
        // Each clone is named by imageId so it returns to the right queue, and a clone carrying a
        // ParticleSystem starts playing right away.
        GameObject goClone = GameObject.Instantiate(m_spriteCache[imageId]) as GameObject;
		goClone.name = imageId;
		if (goClone.GetComponent<ParticleSystem>() != null) {
			goClone.GetComponent<ParticleSystem>().Play();
		}
		return goClone;
	}
	
    #endregion - Create Functions -
}
