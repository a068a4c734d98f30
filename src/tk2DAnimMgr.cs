using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

// this is useful when determining actual meshes that need to be rendered outside of the sprite class
// we can save lots of garbage by caching and precalculating the meshes needed to be drawn
public class tk2DAnimMgr : MonoBehaviour
{
    private class AnimData
    {
        public bool valid;
        public tk2dAnimatedSprite sprite;
    }

    private Queue<int> m_availableIds;
    private List<AnimData> m_animData;

    // this handles caching and dynamic memory savings
    private Dictionary<int, Dictionary<int,tk2dBaseSprite.CachedMesh>> m_cachedMeshes;//[material id, sprite id]

    private Dictionary<int, int> m_materialLRUIndex;//[material id, LRU index]
    /// <summary>
    /// Counts the frames since a material was last used; -1 marks a free slot for reuse.
    /// </summary>
    private List<int> m_materialLRUTimes;// time which index has been unaccessed, if value is -1 its free
    private int m_numCacheEntries;
    private int m_maxCacheFrames;

    // so we dont leak any meshes
    private Dictionary<int, int> m_refcountedMeshes;//[mesh id, reference count]
    private Queue<Mesh> m_availableMeshes;

    // cache counters
    private static int[] m_cacheMisses;
    private static int[] m_cacheHits = null;

    private static int m_curframe;
    private static int m_lastframe;
    private static int cacheCount;

    void Start()
    {
        m_availableIds = new Queue<int>();
        m_animData = new List<AnimData>();
        m_cachedMeshes = new Dictionary<int, Dictionary<int,tk2dBaseSprite.CachedMesh>>();
        m_materialLRUIndex = new Dictionary<int, int>();
        m_materialLRUTimes = new List<int>();
        m_availableMeshes = new Queue<Mesh>();
        m_refcountedMeshes = new Dictionary<int, int>();
        m_cacheHits = new int[2];
        m_cacheMisses = new int[2];

        m_maxCacheFrames = GlobalVars.AnimMgrMaxCachedFrames;

        if (ScalabilityMgr.IsLowMem())
        {
            // Low-memory devices keep an eighth of the cache, for example 800 frames becomes 100.
            m_maxCacheFrames /= 8;
        }
    }

    public void InvalidateCache()
    {
        // dump all cached LRU meshes
        for (int i = 0; i < m_numCacheEntries; ++i)
            RemoveCacheEntry(-1);
        m_numCacheEntries = 0;

        // redo all cached sprites
        foreach (AnimData d in m_animData)
        {
            if(!d.valid) continue;
            d.sprite.RebuildForCacheChange();
        }
    }

    public void PrintCacheData()
    {
        // meshes
        Debug.Log("Available meshes = " + m_availableMeshes.Count);
        int totalsize = 0;
        int maxsize = 0;
        foreach (Mesh mesh in m_availableMeshes)
        {
            totalsize += mesh.vertices.Length;
            if (mesh.vertices.Length > maxsize)
                maxsize = mesh.vertices.Length;
        }
        Debug.Log("Total size = " + totalsize);
        Debug.Log("Max Size = " + maxsize);
        if (m_availableMeshes.Count > 0)
            Debug.Log("Average size = " + totalsize / m_availableMeshes.Count);

        // cached meshes
        Debug.Log("Active mesh materials = " + m_cachedMeshes.Count);
        int overalltotal = 0;
        foreach (KeyValuePair<int, Dictionary<int,tk2dBaseSprite.CachedMesh>> matDic in m_cachedMeshes)
        {
            totalsize = 0;
            maxsize = 0;
            foreach (KeyValuePair<int,tk2dBaseSprite.CachedMesh> spriteMesh in matDic.Value)
            {
                totalsize += spriteMesh.Value.mesh.vertices.Length;
                if (spriteMesh.Value.mesh.vertices.Length > maxsize)
                    maxsize = spriteMesh.Value.mesh.vertices.Length;
            }
            overalltotal += totalsize;
        }
        Debug.Log("Overall total = " + overalltotal);
        Debug.Log("Num cache entries = " + m_numCacheEntries);
    }

    public Mesh GetNewMesh()
    {
        Mesh newmesh = null;

        if (m_availableMeshes.Count > 0)
        {
            newmesh = m_availableMeshes.Dequeue();
        }
        else
        {
            newmesh = new Mesh();
        }

        // increase ref count, meshes will usually get cached anyway, this is only for usage outside of it
        int mid = newmesh.GetHashCode();
        if (!m_refcountedMeshes.ContainsKey(mid))
        {
            m_refcountedMeshes.Add(mid,1);
        }

        return newmesh;
    }

    public void ReleaseMesh(Mesh meshToRelease)
    {
        if (meshToRelease == null) return;

        int mid = meshToRelease.GetHashCode();
        // Throws if the mesh was never handed out by GetNewMesh.
        int refcount = --m_refcountedMeshes[mid];

        if (refcount == 0)
        {
            m_availableMeshes.Enqueue(meshToRelease);
            m_refcountedMeshes.Remove(mid);
        }
        else
            // hack for tracking caching, dont want to cache sprites that are only pushed into the cache and not used afterwards
            cacheCount++;
    }

    public void SubmitMeshForCaching(tk2dBaseSprite.CachedMesh cachemesh, Material material, int spriteId)
    {
        /* we need to know
         *      the sprite (there are many uses of the same material)
         *      the shd (both in the material, possibly users may alter shd programtically)
         *      number of color components (probably wont change, we can just save out all 4 anyway)
         *      where vertices are (animated sprites change sprites very quickly so this we should be able to save out memory)
         *      we need to recalc sizecuts. since we copy out the vertices we can send a copy of the original vertices through the memory usage screens
         */

        int mid = material.GetHashCode();
        int cmid = cachemesh.mesh.GetHashCode();

        if (m_cachedMeshes.ContainsKey(mid))
        {
            // refresh the material LRU time
            m_materialLRUTimes[m_materialLRUIndex[mid]] = 0;

            // we already have this sprite cached
            if (m_cachedMeshes[mid].ContainsKey(spriteId))
                return;

            // This is checked before adding, so a full cache evicts one entry and the total stays
            // at the limit.
            CheckCacheSize(mid);

            m_cachedMeshes[mid].Add(spriteId, cachemesh);
            // The cache holds its own reference, so the mesh is not recycled while it stays
            // cached.
            m_refcountedMeshes[cmid]++;
        }
        else
        {
            // material is not cached, cache it and all its sprites
            CheckCacheSize(mid);

            m_cachedMeshes.Add(mid, new Dictionary<int,tk2dBaseSprite.CachedMesh>());
            m_cachedMeshes[mid].Add(spriteId, cachemesh);

            int newIndex = -1;
            //check to reuse indices
            for (int i = 0; i < m_materialLRUTimes.Count; ++i)
            {
                if (m_materialLRUTimes[i] == -1)
                {
                    newIndex = i;
                    break;
                }
            }

            // no indices to reuse, add a new entry
            if (newIndex == -1)
            {
                m_materialLRUTimes.Add(0);
                newIndex = m_materialLRUTimes.Count-1;
            }
            m_materialLRUIndex.Add(mid, newIndex);
            m_refcountedMeshes[cmid]++;
        }
    }

    // we are releasing a mesh because we got a new one besides the cached one
    public void CheckCacheSize(int bucketCheckingFor)
    {
        // At the limit one entry is evicted in place of counting a new one, so the count never
        // exceeds the maximum.
        if (m_numCacheEntries == m_maxCacheFrames)
        {
            RemoveCacheEntry(bucketCheckingFor);
            // no need to increase count as we just removed one after increasing it
        }
        else
        {
            m_numCacheEntries += 1;
        }
    }

    //destroys the least recently used
    private void RemoveCacheEntry(int bucketCheckingFor)
    {
        int mostUnusedCount = 0;
        int matid = -1;
        bool enteredLoop = false;
        // find max LRU
        foreach (KeyValuePair<int, int> pair in m_materialLRUIndex)
        {
            // Uses >= so a tie goes to the later material and a 0 age still counts as a match.
            if (m_materialLRUTimes[pair.Value] >= mostUnusedCount)
            {
                mostUnusedCount = m_materialLRUTimes[pair.Value];
                matid = pair.Key;
                enteredLoop = true;
            }
        }

        //get the cache of lru mat
        if (!enteredLoop)
            return;
        Dictionary<int,tk2dBaseSprite.CachedMesh> dic = m_cachedMeshes[matid];

        // remove the mesh which bucket we are dropping out entirely. No need to decache a mesh just to recache it in AddSpriteVertices()
        int spriteId = 0;
        tk2dBaseSprite.CachedMesh cmesh = null;
        foreach (KeyValuePair<int, tk2dBaseSprite.CachedMesh> item in dic)
        {
            spriteId = item.Key;
            cmesh = item.Value;
            break;
        }

        dic.Remove(spriteId);
        ReleaseMesh(cmesh.mesh);
        // do not recache if we just cleaned it out, and we would like to cache it
        if (dic.Count == 0 && matid != bucketCheckingFor)
        {
            m_cachedMeshes.Remove(matid);
            m_materialLRUTimes[m_materialLRUIndex[matid]] = -1;
            m_materialLRUIndex.Remove(matid);
        }
    }

    public tk2dBaseSprite.CachedMesh GetCachedMesh(Material material, int spriteId)
    {
        int mid = material.GetHashCode();

        if (m_cachedMeshes.ContainsKey(mid))
        {
            if (m_cachedMeshes[mid].ContainsKey(spriteId))
            {
                m_cacheHits[m_curframe]++;
                m_materialLRUTimes[m_materialLRUIndex[mid]] = 0;

                tk2dBaseSprite.CachedMesh mesh = m_cachedMeshes[mid][spriteId];

                // Each hit adds a reference that the caller must give back through ReleaseMesh.
                m_refcountedMeshes[mesh.mesh.GetHashCode()]++;

                return mesh;
            }
        }
        m_cacheMisses[m_curframe]++;
        return null;
    }

    // animation Updating (standard)
    public int GetNewId(tk2dAnimatedSprite sprite)
    {
        // reuse an id
        if (m_availableIds.Count > 0)
        {
            int newid = m_availableIds.Dequeue();
            // Reused ids keep their AnimData object, so only the flag and sprite change.
            m_animData[newid].valid = true;
            m_animData[newid].sprite = sprite;
            return newid;
        }

        // need to add a new entry
        int id = m_animData.Count;
        m_animData.Add(new AnimData());
        m_animData[id].valid = true;
        m_animData[id].sprite = sprite;
        return id;
    }

    public void ReleaseId(int id)
    {
        // Out-of-range ids are ignored, but releasing an id twice queues it twice.
        if (id >= 0 && id < m_animData.Count)
        {
            m_availableIds.Enqueue(id);
            m_animData[id].valid = false;
        }
    }

    //for debug purposes, retreive the cache hits/misss from the last completed frame
    public static int GetCacheHits()
    {
        return m_cacheHits[m_lastframe];
    }

    public static int GetCacheMisses()
    {
        return m_cacheMisses[m_lastframe];
    }

    void LateUpdate()
    {
        ++m_curframe;
        // Counters flip between two slots, so the last finished frame stays readable while this
        // one counts.
        m_curframe &= 1;
        m_lastframe = (m_curframe + 1) & 1;
        // reset counter
        m_cacheHits[m_curframe] = 0;
        m_cacheMisses[m_curframe] = 0;

        // Counters still reset in edit mode, but animations and LRU ages only move in play mode.
        if (!Application.isPlaying)
            return;

        UpdateAllAnimations(Time.deltaTime);

        // advance timers
        int len = m_materialLRUTimes.Count;
        for (int i = 0; i < len; ++i)
        {
            if (m_materialLRUTimes[i] != -1)
                m_materialLRUTimes[i] += 1;
        }
    }

    private void UpdateAllAnimations(float deltaTime)
    {
        tk2dAnimatedSprite.State shdGlobalState = tk2dAnimatedSprite.globalState;
        foreach (AnimData data in m_animData)
        {
            if(!data.valid) continue;

            // A sprite plays only when its state combined with the global state is exactly
            // Playing.
            if ((data.sprite.state | shdGlobalState) == tk2dAnimatedSprite.State.Playing)
            {
                // clipTime counts frames, not seconds: for example 0.5 s at 12 fps adds 6.
                data.sprite.clipTime += deltaTime * data.sprite.ClipFps;
                switch (data.sprite.currentClip.wrapMode)
                {
                    case tk2dSpriteAnimationClip.WrapMode.Loop:
                    case tk2dSpriteAnimationClip.WrapMode.RandomLoop:
                        {
                            int numFrames = (int)data.sprite.clipTime % data.sprite.currentClip.frames.Length;
                            SetFrameInternal(data, numFrames);

                            break;
                        }
                    case tk2dSpriteAnimationClip.WrapMode.LoopSection:
                        {
                            int numFrames = (int)data.sprite.clipTime;
                            // For example, 8 frames with loopStart 3 at frame 10 gives 3 + (7 % 5)
                            // = 5.
                            int numFrames2 = data.sprite.currentClip.loopStart + ((numFrames - data.sprite.currentClip.loopStart) % (data.sprite.currentClip.frames.Length - data.sprite.currentClip.loopStart));

                            if (numFrames >= data.sprite.currentClip.loopStart)
                                SetFrameInternal(data, numFrames2);
                            else
                                SetFrameInternal(data, numFrames);

                            break;
                        }
                    case tk2dSpriteAnimationClip.WrapMode.PingPong:
                        {
                            // A bounce visits the end frames once: 5 frames give a cycle of 8, and
                            // 6 maps to 2.
                            int doublesize = data.sprite.currentClip.frames.Length + data.sprite.currentClip.frames.Length - 2;
                            int newframe = doublesize > 0 ? (int)data.sprite.clipTime % doublesize : 0;
                            if (newframe >= data.sprite.currentClip.frames.Length)
                                newframe = (2 * data.sprite.currentClip.frames.Length) - 2 - newframe;

                            SetFrameInternal(data, newframe);

                            break;
                        }
                    case tk2dSpriteAnimationClip.WrapMode.Once:
                        {
                            int numFrames = (int)data.sprite.clipTime;
                            if (numFrames >= data.sprite.currentClip.frames.Length)
                            {
                                SetFrameInternal(data, data.sprite.currentClip.frames.Length - 1);
                                // Ends playing
                                data.sprite.state &= ~tk2dAnimatedSprite.State.Playing;
                                // Setting -1 makes the next frame change update the sprite even
                                // for the same frame.
                                data.sprite.previousFrame = -1; // makes it update single sprite
                            }
                            else
                            {
                                SetFrameInternal(data, numFrames);
                            }
                            break;
                        }
                }
            }
        }
    }

    private void SetFrameInternal(AnimData data, int currFrame)
    {
        // Only perform update if the frames update
        if (data.sprite.previousFrame != currFrame)
        {
            data.sprite.SwitchCollectionAndSprite(data.sprite.currentClip.frames[currFrame].spriteCollection, data.sprite.currentClip.frames[currFrame].spriteId);
            data.sprite.previousFrame = currFrame;
        }
    }
}
