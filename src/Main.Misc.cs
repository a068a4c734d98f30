/*
 * Part of the Main component that runs two endless per-frame coroutines, one advancing the debug
 * layer, the world and the HUD and one watching for a requested restart. It also gathers player,
 * campaign, achievement, quest and entity state into a save dictionary, wraps particle effects and
 * switches main-camera rendering by swapping its culling mask. Other helpers briefly disable
 * camera dampening, or force garbage collection and then queue an unused-asset unload through
 * MainThreadQueue.
 */
using JsonFx.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public partial class Main : MonoBehaviour
{
    private IEnumerator MiscTick()
    {
        while (true)
        {
            DBG.Update();
            if (m_world != null)
            {
                m_world.Update();
            }

            // The HUD is refreshed only once the window manager and configs are initialized, a
            // player manager exists and the world has finished populating; before that, updateHud
            // is skipped for the frame.
            if(initWinMgrComplete && Main.GetInstance().pm!=null && initConfigsComplete && GlobalVars.isWorldFinishedPopulating)
            {
                updateHud(Main.GetInstance().pm);
            }

            yield return 0;
        }
    }

    /// <summary>
    /// Polls m_restartFlag once per frame; a restart begins only when none is in progress, and
    /// m_isRestarting blocks a second one until it is cleared.
    /// </summary>
    private IEnumerator RestartDetectionTick()
    {
        while (true)
        {
            if (m_restartFlag && !m_isRestarting)
            {
                // Pending entity additions are dropped and the request flag is consumed in the
                // same frame, so the next pass of the loop does not start the restart again.
                m_entitiesToAddQueue.Clear();
                m_restartFlag = false;
                m_isRestarting = true;
                if (!IsAtPeacefulHome() && m_currentPlayState != GamePlayState.None)
                {
                    // From a battle or other non-home state, the restart flags are released only
                    // when the trip home completes. Before any world was loaded there is no home
                    // to go back to, so the login is simply made again.
                    GoHomeFromBattle(
                        delegate
                        {
                            m_isRestarting = false;
                            GlobalVars.isResetting = false;
                        }
                    );
                }
                else
                {
                    SingleLogin();
                }
            }
            yield return 0;
        }
    }

    public bool IsLoggedIn()
    {
        return m_isPlayerLoaded;
    }

    /// <summary>
    /// Builds a new list with the same entries in the same order; adding or removing entries in
    /// m_entitiesInSimulation afterwards leaves the returned list unchanged.
    /// </summary>
    private List<EntityController> GetSimEntitiesCopy()
    {
        List<EntityController> simEntitiesCopy = new List<EntityController>();
        foreach (EntityController ec in m_entitiesInSimulation)
        {
            simEntitiesCopy.Add(ec);
        }
        return simEntitiesCopy;
    }

    /// <summary>
    /// Builds the save dictionary synchronously and hands it to OnComplete before returning; only
    /// entities picked by GetPersistentObjectsFromList are written under entities.
    /// </summary>
    public void GetSaveData(Action<object> OnComplete)
    {
        Dictionary<string, object> saveData = new Dictionary<string, object>();
        saveData["version"] = "2";
        saveData["player"] = pm.GetSaveData();
        saveData["campaign"] = campaignMgr.GetSaveObject();
        saveData["achievements"] = AchievementMgr.instance.GetSaveObject();

        ICollection<EntityController> saveEntities = GetPersistentObjectsFromList(m_entitiesInSimulation);
        Dictionary<string, object>[] entityData = new Dictionary<string, object>[saveEntities.Count];
        // The quest data key is the full runtime type name of QuestMgr.instance, so renaming that
        // class or its namespace changes the key under which quests are saved.
        saveData[QuestMgr.instance.GetType().ToString()] = QuestMgr.instance.GetSaveData();

        int index = 0;
        foreach (EntityController ec in saveEntities)
        {
            entityData[index] = Util.GameObjectToDictionary(ec);
            index++;
        }
        saveData["entities"] = entityData;

        if (Util.IsMobileDevice())
        {
            OnComplete(saveData);
        }
        else
        {
            OnComplete(saveData);
        }
    }

    private void InternalSaveDataCallback(ServerTransportData data)
    {
        if (!data.Success)
        {
            DBG.Log("Failed to save blob", DBG.LogSeverity.WARN, DBG.Category.Server);
        }
    }

    /// <summary>
    /// Serializes only entities tagged play_area or fixed_background, in simulation order; the
    /// result holds no version or player data.
    /// </summary>
    public object GetPlayAreaSaveData()
    {
        Dictionary<string, object> saveData = new Dictionary<string, object>();
        Dictionary<string, object>[] entityData = new Dictionary<string, object>[m_entitiesInSimulation.Count];
        saveData["entities"] = entityData;

        int index = 0;
        foreach (EntityController ec in m_entitiesInSimulation)
        {
            if (Tag.HasTag(ec, TagEnum.play_area) || Tag.HasTag(ec, TagEnum.fixed_background))
            {
                entityData[index] = Util.GameObjectToDictionary(ec);
                index++;
            }
        }
        return saveData;
    }

    /// <summary>
    /// The float radius is truncated to an int before it reaches the effects manager, so 2.9
    /// becomes 2 and anything below 1 becomes 0.
    /// </summary>
    public void ParticleVirus(Vector3 location, float radius)
    {
        ParticleEffectsMgr.instance.Play(TagEnum.heal, location, (int)radius, -1, null);
    }

    public void ParticleLightwell(Vector3 location, float radius)
    {
        ParticleEffectsMgr.instance.Play(TagEnum.heal, location, (int)radius, -1, null);
    }

    public void ParticleAttackTap(Vector3 location, float radius)
    {
        ParticleEffectsMgr.instance.Play(TagEnum.attackTap, location, (int)radius, -1, null);
    }

    public void ParticleGroundExplosion(Vector3 location, float radius)
    {
        ParticleEffectsMgr.instance.Play(TagEnum.groundExplosion, location, (int)radius, -1, null);
    }

    public void ParticleDestruction(Vector3 location, float radius)
    {
        ParticleEffectsMgr.instance.Play(TagEnum.destruction, location, (int)radius, -1, null);
    }

    public void RefreshNationSpecificDisplays()
    {
        m_needsNationDisplayRefresh = true;
    }

    /// <summary>
    /// Returns the whole file as one string, or string.Empty when nothing exists at that path, so
    /// an empty result means either a missing or an empty file.
    /// </summary>
    public string GetDownloadedTextContents(string assetname, string subdir)
    {
        string filepath = Application.persistentDataPath + "/" + Util.EnsureSubdirFormat(subdir) + assetname;
        if (!System.IO.File.Exists(filepath))
        {
            return string.Empty;
        }
        System.IO.StreamReader sr = new System.IO.StreamReader(filepath);
        string data = sr.ReadToEnd();
        return data;
    }

    /// <summary>
    /// Disabling stores the current culling mask and sets it to 0; enabling writes the stored mask
    /// back. disabledCullingMask makes a repeat of the same request a no-op, so disable, disable,
    /// enable still restores the original mask. Without a main camera nothing happens.
    /// </summary>
    public void SetMainCameraRender(bool enable)
    {
        Camera camera = Camera.main;
        if (camera == null)
        {
            return;
        }
        if (!enable && disabledCullingMask)
            return;

        if (enable && !disabledCullingMask)
            return;

        if (!enable)
        {
            previousCullingMask = camera.cullingMask;
            disabledCullingMask = true;
            camera.cullingMask = 0;
        }
        else
        {
            camera.cullingMask = previousCullingMask;
            disabledCullingMask = false;
        }
    }

    public void ShowMainCameraRender()
    {
        SetMainCameraRender(true);
    }

    /// <summary>
    /// Plain shares the value of Home (1), so the two compare equal and cannot both appear as
    /// switch cases.
    /// </summary>
    public enum GamePlayState
    {
        None,
        Home,
        Attack_Multi_Player,
        Attack_Single_Player,
        Home_Defense,
        Visit,
        Replay,
        Plain = Home
    }

    public void JoinRandomClan(Player player)
    {
    }

    public void PauseCameraDampening(float seconds)
    {
        StartCoroutine(PauseCameraDampeningInternal(seconds));
    }

    /// <summary>
    /// Runs only while the simulation is running and no pause is active; a call during a pause is
    /// dropped, so pausing for 2 s and then for 5 s one second later re-enables dampening after 2
    /// s.
    /// </summary>
    private IEnumerator PauseCameraDampeningInternal(float seconds)
    {
        if (IsSimulationRunning() && !m_isCameraPaused)
        {
            m_isCameraPaused = true;
            m_inputArbitrator.DisableCameraDampening();

            yield return new WaitForSeconds(seconds);

            m_inputArbitrator.EnableCameraDampening();
            m_isCameraPaused = false;
        }
    }

    /// <summary>
    /// Skipped when its GlobalVars switch is set; otherwise collects five times, then queues
    /// Resources.UnloadUnusedAssets so it runs in MainThreadQueue's next Update, or at once if the
    /// queue was never initialized. The three GC methods below follow the same steps, each behind
    /// its own switch.
    /// </summary>
    public static void GCForLowMemory()
    {
        if (GlobalVars.DisableGCForLowMemory)
            return;

        for (int i = 0; i < 5; ++i)
        {
            System.GC.Collect();
        }
        MainThreadQueue.Enqueue(
            delegate
            {
                Resources.UnloadUnusedAssets();
            }
        );
    }

    public static void GCForAssets()
    {
        if (GlobalVars.DisableGCForAssets)
            return;

        for (int i = 0; i < 5; ++i)
        {
            System.GC.Collect();
        }
        MainThreadQueue.Enqueue(
            delegate
            {
                Resources.UnloadUnusedAssets();
            }
        );
    }

    public static void GCForAllLoadScreens()
    {
        if (GlobalVars.DisableGCForAllLoadScreens)
            return;

        for (int i = 0; i < 5; ++i)
        {
            System.GC.Collect();
        }

        MainThreadQueue.Enqueue(
            delegate
            {
                Resources.UnloadUnusedAssets();
            }
        );
    }

    public static void GCForFtueBattleLoadScreen()
    {
        if (GlobalVars.DisableGCForFtueBattleLoadScreen)
            return;

        for (int i = 0; i < 5; ++i)
        {
            System.GC.Collect();
        }

        MainThreadQueue.Enqueue(
            delegate
            {
                Resources.UnloadUnusedAssets();
            }
        );
    }

    public static void SetLoadingScreenRetryText()
    {
        WinMgr.GetInstance().ShowFakeLoadingBar(
            120f,
            delegate
            {
            }
        );
        WinMgr.GetInstance().loadingWin.SetTooltip(GetInstance().miscMessagesMgr.GetWithLoc("error_retrying_server"));
    }

}
