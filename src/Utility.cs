/*
 * Static helpers shared across the game, most of them reaching the running game through
 * Main.GetInstance(). Timing helpers store start and end samples in static dictionaries, and
 * ShowStopWatchData later pairs and reports them. Placement searches walk the square ring of grid
 * cells around a point or entity, widening the ring until a spot passes a check. Other helpers
 * load resources with a bundle fallback, move the camera and fade sprites or UI with HOTween, and
 * merge XML configs from Resources. The requirement lookups add up delta amounts across town hall
 * upgrades or techs and return the first level or tech where the total exceeds the current count.
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using tk2dRuntime.TileMap;
using Holoville.HOTween;
using Ionic.Zlib;

public static partial class Util
{
    /// <summary>
    /// Records one timestamp, in seconds since the game-init stopwatch started, under eventName. A
    /// startEnd of 0 stores a start and any other value stores an end. A repeated call overwrites
    /// the earlier value, so only the last start/end pair per event is reported.
    /// </summary>
    public static void StopWatchLog(string eventName, int startEnd)
    {
        if (startEnd == 0)
           m_stopwatchStartTimes[eventName] = GlobalVars.gameInitStopwatch.Elapsed.TotalSeconds;
        else
            m_stopwatchEndTimes[eventName] = GlobalVars.gameInitStopwatch.Elapsed.TotalSeconds;
    }

    /// <summary>
    /// Like StopWatchLog, but it appends each sample to a list so a repeated event can be measured
    /// many times. Starts and ends are later paired by index, so each start should be matched by
    /// one end in the same order.
    /// </summary>
    public static void StopWatchLogDelta(string eventName, int startEnd)
    {
        if (startEnd == 0)
        {
            // Creates the list on the first sample for this event so the Add below always has a
            // target.
            if (!m_stopwatchDeltaStartTimes.ContainsKey(eventName))
                m_stopwatchDeltaStartTimes[eventName] = new List<double>();
            m_stopwatchDeltaStartTimes[eventName].Add(GlobalVars.gameInitStopwatch.Elapsed.TotalSeconds);
        }
        else
        {
            if (!m_stopwatchDeltaEndTimes.ContainsKey(eventName))
                m_stopwatchDeltaEndTimes[eventName] = new List<double>();
            m_stopwatchDeltaEndTimes[eventName].Add(GlobalVars.gameInitStopwatch.Elapsed.TotalSeconds);
        }
    }

    /// <summary>
    /// Builds one text report from both timing tables and logs it as a warning. Events that have a
    /// start but no end are warned about and left out.
    /// </summary>
    public static void ShowStopWatchData()
    {
        string message = string.Empty;

        foreach (KeyValuePair<string, double> pair in m_stopwatchStartTimes)
        {
            if (!m_stopwatchEndTimes.ContainsKey(pair.Key))
            {
                DBG.Log("Missing end stopwatch key: " + pair.Key, DBG.LogSeverity.WARN);
                continue;
            }

            // The difference is in seconds and is scaled to milliseconds only for display. For
            // example, start 1.2 and end 1.45 gives the row "1.200 1.450 250".
            double deltaMS = m_stopwatchEndTimes[pair.Key] - pair.Value;
            message += pair.Key + "\t" + pair.Value.ToString("0.000") + "\t" +
                       m_stopwatchEndTimes[pair.Key].ToString("0.000") + "\t" + (1000*deltaMS).ToString("0");

            message += "\n";
        }

        message += "\nDelta times\n";

        foreach (KeyValuePair<string, List<double>> pair in m_stopwatchDeltaStartTimes)
        {
            if (!m_stopwatchDeltaEndTimes.ContainsKey(pair.Key))
            {
                DBG.Log("Missing end stopwatch delta key: " + pair.Key, DBG.LogSeverity.WARN);
                continue;
            }

            // The sum stays in seconds and is printed with two decimals. For example, starts [1.0,
            // 2.0] and ends [1.5, 2.25] give 0.5 + 0.25 = 0.75.
            double deltaTotalMS = 0.0;
            for (int i = 0; i < pair.Value.Count; i++)
            {
                // If there are fewer end samples than start samples, summing stops at the first
                // unmatched start, though the count in parentheses still shows all starts.
                if (m_stopwatchDeltaEndTimes[pair.Key].Count <= i)
                {
                    DBG.Log("Missing end stopwatch delta value: " + pair.Key + " i: " + i, DBG.LogSeverity.WARN);
                    break;
                }
                deltaTotalMS += m_stopwatchDeltaEndTimes[pair.Key][i] - pair.Value[i];
            }

            // The number in parentheses is the count of recorded starts for the event.
            message += "(" + pair.Value.Count + ")" + pair.Key + "\t" + deltaTotalMS.ToString("0.00");

            message += "\n";
        }

        // The embedded quotes lay the output out as name="value" pairs after the leading label,
        // with the current simulation object count included.
        DBG.Log("timing info\" objectCount=\"" + Main.GetInstance().GetObjectsInSimulation().Count +
            "\"  data=\"" + message, DBG.LogSeverity.WARN);
    }

    /// <summary>
    /// Looks the asset up in Resources first and then, unless asset bundles are disabled on Main,
    /// through AssetBundleLoader. extension is used only for the failure message and the .wav
    /// check, not for the lookup path. Returns null when both sources fail.
    /// </summary>
    public static T LoadResource<T>(string pathToFile, string extension) where T : UnityEngine.Object
    {
        T loadedObject = null;

        if (loadedObject == null)
            loadedObject = Resources.Load(pathToFile, typeof (T)) as T;

        if (loadedObject == null && !Main.GetInstance().DisableAssetBundles)
            loadedObject = AssetBundleLoader.Load<T>(pathToFile);

        // A failed .wav load is returned as null without logging. Ship builds log a short message
        // at default severity, and other builds log the branch details at SEVERE.
        if (loadedObject == null  &&  extension != ".wav")
        {
            if (GlobalVars.isShipBuild)
                DBG.Log(string.Format("Failed to load resource: {0}{1}.",
                                       pathToFile, extension));
            else
                DBG.Log(string.Format("Failed to load resource: {0}{1} from Asset Bundles or Resources.  Config from {2} might be out of sync " +
                    "with Asset Bundles from {3}.  Please re-build bundles and/or config, or e-mail programmers@gamestudio.example to resolve this issue.",
                    pathToFile, extension, Main.GetInstance().buildVersion.Branch, Main.GetInstance().buildVersion.AssetBundlesBranch), 
                    DBG.LogSeverity.SEVERE);
        }

        return loadedObject;
    }

    /// <summary>
    /// Extension method that reparents child under parent and stacks it slightly toward the front
    /// by how many children the parent already has.
    /// </summary>
    public static void Parent(this GameObject child, GameObject parent)
    {
        child.transform.parent = parent.transform;
        // After reparenting, position still reads the old world position. Copying it into
        // localPosition makes the child's offset from the parent equal its former world
        // coordinates, and rotation is copied the same way.
        child.transform.localPosition = child.transform.position;
        child.transform.localScale = Vector3.one;
        child.transform.localRotation = child.transform.rotation;
        // childCount already includes this child, so the third child moves -0.003 along its
        // forward axis. Each later child sits a little further along, which keeps overlapping
        // sprites in a stable order.
        child.transform.Translate(Vector3.forward * (float)parent.transform.childCount * -.001f);
    }

    /// <summary>
    /// Runs the follow coroutine on Main, so it keeps running regardless of which object asked for
    /// it.
    /// </summary>
    public static void CameraFollowEntity(EntityController ec, float time, System.Action OnComplete)
    {
        Main.GetInstance().StartCoroutine(_CameraFollowEntity(ec, time, OnComplete));
    }

    /// <summary>
    /// During home defense, or with no play state, the attacker is shown in the bad-guy color. In a
    /// replay the colors follow whether the local player was the defender, and in any other state
    /// the attacker is shown in the good-guy color.
    /// </summary>
    public static Color GetAttackerColor()
    {
        if (Main.GetInstance().GetCurrentPlayState() == Main.GamePlayState.Home_Defense ||
             Main.GetInstance().GetCurrentPlayState() == Main.GamePlayState.None)
            return GlobalVars.BadGuyColor;
        // Compares the replay defender's id with the local player's id, so a replay of the
        // player's own base shows the attacker as the enemy.
        if (Main.GetInstance().IsInReplay())
        {
            if (Main.GetInstance().battleMgr.GetDefenderModel().id.id == Main.GetInstance().pm.id.id)
                return GlobalVars.BadGuyColor;
            else
                return GlobalVars.GoodGuyColor;
        }
        return GlobalVars.GoodGuyColor;
    }

    /// <summary>
    /// Mirror of GetAttackerColor: in every branch the defender gets the opposite of the attacker's
    /// color.
    /// </summary>
    public static Color GetDefenderColor()
    {
        if (Main.GetInstance().GetCurrentPlayState() == Main.GamePlayState.Home_Defense ||
             Main.GetInstance().GetCurrentPlayState() == Main.GamePlayState.None)
            return GlobalVars.GoodGuyColor;
        if (Main.GetInstance().IsInReplay())
        {
            if (Main.GetInstance().battleMgr.GetDefenderModel().id.id == Main.GetInstance().pm.id.id)
                return GlobalVars.GoodGuyColor;
            else
                return GlobalVars.BadGuyColor;
        }
        return GlobalVars.BadGuyColor;
    }

    /// <summary>
    /// Tries rings of distance 1 to 19 around defaultPos, and then the same rings around the world
    /// origin. Returns the first spot accepted by the per-ring overload, or false with result set
    /// to zero.
    /// </summary>
    public static bool FindCanPlaceSpot(EntityController ec, out Vector3 result, Vector3 defaultPos)
    {
        bool success = false;
        for (int distance = 1; distance < 20; distance++)
        {
            success = FindCanPlaceSpot(ec, distance, out result, defaultPos);
            if (success)
                return true;
        }
        for (int distance = 1; distance < 20; distance++)
        {
            success = FindCanPlaceSpot(ec, distance, out result, Vector3.zero);
            if (success)
                return true;
        }
        result = Vector3.zero;
        return false;
    }

    /// <summary>
    /// Snaps a position to the grid according to footprint parity. An odd footprint such as 3 goes
    /// through ClampV3 with step 1. An even footprint such as 2 is floored and then offset by half
    /// a cell, so (3.7, 2.2) becomes (3.5, 2.5).
    /// </summary>
    public static Vector3 EntityClamp(EntityController ec, Vector3 src)
    {
        Vector3 clamped = Vector3.zero;
        if (Mathf.Round((float)ec.GetFootprintSize()) % 2f == 1f)
            clamped = ClampV3(src, 1f);
        else
            clamped = FloorV3(src) + new Vector3(0.5f, 0.5f, 0f);
        
        
        return clamped;
    }

    /// <summary>
    /// Walks only the border cells of a (distance+2) by (distance+2) square centered on defaultPos
    /// and returns the first cell that passes the placement check. For example, distance 1 gives
    /// length 2 and i, j in 0..2, which is the 8 cells at offsets -1, 0 and 1 around the center.
    /// </summary>
    public static bool FindCanPlaceSpot(EntityController ec, int distance, out Vector3 result, Vector3 defaultPos)
    {
        float length = distance + 1;
        for (int i = 0; i < length + 1; i++)
        {
            for (int j = 0; j < length + 1; j++)
            {     
                // Interior cells are skipped because smaller distances already covered them, so
                // each call tests only one ring.
                if (i != 0 && i != length && j != 0 && j != length)
                    continue;

                Vector3 possibleSpot = new Vector3(i - length / 2, j - length / 2, 0) + defaultPos;

                possibleSpot = EntityClamp(ec, possibleSpot);

                // Caravans are tested by position alone. Any other entity is physically moved to
                // each candidate and then checked, so after a failed search it stays at the last
                // spot tried.
                if (ec.HasTag(TagEnum.caravan))
                {
                    if (IsPlacementAllowed(possibleSpot))
                    {
                        result = possibleSpot;
                        return true;
                    }
                }
                else
                {
                    ec.SetPosition(possibleSpot, true);
                    if (BuildingPlacementAllowed(ec))
                    {
                        result = possibleSpot;
                        return true;
                    }
                }
            }
        }
        // On failure result falls back to defaultPos, but the caller ignores it and keeps
        // searching.
        result = defaultPos;
        return false;
    }

    /// <summary>
    /// Builds a replay log line from the player's hero level and age plus the attack record's ids,
    /// names and replay url, id and version. The line uses the same name="value" quoting as the
    /// timing report.
    /// </summary>
    public static string CreateReplayLog(AttackHistoryData ahd)
    {
        int level = Main.GetInstance().pm.GetLevel();
        int age = Main.GetInstance().pm.GetAge();

        StringBuilder sb = new StringBuilder();
        sb.AppendFormat("replayData\" heroLevel=\"{0}\" heroAge=\"{1}\" attackerId=\"{2}\" " +
                        "attackerName=\"{3}\" attackeeId=\"{4}\" attackeeName=\"{5}\" " +
                        "replayUrl=\"{6}\" replayId=\"{7}\" replayVer=\"{8}",
                        level, age, ahd.attacker.id, ahd.attacker.name, ahd.attackee.id, ahd.attackee.name,
                        ahd.replayUrl, ahd.replayId, ahd.replayVer);
        return sb.ToString();
    }

    /// <summary>
    /// Tries ring distances 1 to 4 around the entity's bounds and stops at the first distance that
    /// yields any spot.
    /// </summary>
    public static bool FindSpotAround(EntityController ec, out Vector3 result, List<TagEnum> filterOuts, List<TagEnum> filterIns)
    {
        bool success = false;
        result = Vector3.zero;
        if(!success)
            success = FindSpotAround(ec, 1, out result, filterOuts, filterIns);
        if (!success)
            success = FindSpotAround(ec, 2, out result, filterOuts, filterIns);
        if (!success)
            success = FindSpotAround(ec, 3, out result, filterOuts, filterIns);
        if (!success)
            success = FindSpotAround(ec, 4, out result, filterOuts, filterIns);
        return success;
    }

    /// <summary>
    /// Collects every cell on one ring around the entity's bounds that passes CheckPositionByTags,
    /// then returns one of them chosen by RandomRange. For example, bounds 2 wide with distance 1
    /// give length 3, i and j in 0..3, and 12 border cells at offsets -1.5 to 1.5 from the center.
    /// </summary>
    public static bool FindSpotAround(EntityController ec, int distance, out Vector3 result, List<TagEnum> filterOuts, List<TagEnum> filterIns)
    {
        Bounds bounds = ec.GetBounds();
        float length = bounds.size.x + distance;
        List<Vector3> keepers = new List<Vector3>();
        for (int i = 0; i < length + 1; i++)
        {
            for (int j = 0; j < length + 1; j++)
            {
                if (i != 0 && i != length && j != 0 && j != length)
                    continue;

                Vector3 possibleSpot = new Vector3(i - length / 2 + bounds.center.x, j - length / 2 + bounds.center.y, 0);

                possibleSpot = ClampV3(possibleSpot, 1);
                if (CheckPositionByTags(possibleSpot, filterOuts, filterIns))
                    keepers.Add(possibleSpot);
            }
        }
        if (keepers.Count > 0)
        {
            result = keepers[RandomRange(0, keepers.Count)];
            return true;
        }
        result = Vector3.zero;
        return false;
    }

    /// <summary>
    /// Returns false if any filterOuts tag has a building at pos, or if any filterIns tag has none
    /// there. With both lists empty every position passes.
    /// </summary>
    public static bool CheckPositionByTags(Vector3 pos, List<TagEnum> filterOuts, List<TagEnum> filterIns)
    {
        foreach (TagEnum filterOut in filterOuts)
        {
            List<EntityController> oldEnt = GetBuildsByTagByLocation(filterOut, pos);
            if (oldEnt.Count > 0)
                return false;
        }
        foreach (TagEnum filterIn in filterIns)
        {
            List<EntityController> newEnt = GetBuildsByTagByLocation(filterIn, pos);
            if (newEnt.Count == 0)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Same widening search as FindSpotAround with distances 1 to 4, but it accepts only completely
    /// open grid squares.
    /// </summary>
    public static bool FindVacantAround(EntityController ec, out Vector3 result)
    {
        bool success = false;
        result = Vector3.zero;
        if (!success)
            success = FindVacantAround(ec, 1, out result);
        if (!success)
            success = FindVacantAround(ec, 2, out result);
        if (!success)
            success = FindVacantAround(ec, 3, out result);
        if (!success)
            success = FindVacantAround(ec, 4, out result);
        return success;
    }

    /// <summary>
    /// Same ring walk as the tag-filtered overload, keeping only cells for which
    /// IsCompletelyOpenGridSquare is true and picking one of them at random.
    /// </summary>
    public static bool FindVacantAround(EntityController ec, int distance, out Vector3 result)
    {
        Bounds bounds = ec.GetBounds();
        float length = bounds.size.x + distance;
        List<Vector3> keepers = new List<Vector3>();
        for (int i = 0; i < length + 1; i++)
        {
            for (int j = 0; j < length + 1; j++)
            {
                if (i != 0 && i != length && j != 0 && j != length)
                    continue;

                Vector3 possibleSpot = new Vector3(i - length / 2 + bounds.center.x, j - length / 2 + bounds.center.y, 0);

                possibleSpot = ClampV3(possibleSpot, 1);
                if (IsCompletelyOpenGridSquare(possibleSpot))
                    keepers.Add(possibleSpot);
            }
        }
        if (keepers.Count > 0)
        {
            result = keepers[RandomRange(0, keepers.Count)];
            return true;
        }
        result = Vector3.zero;
        return false;
    }

    /// <summary>
    /// Blocks input, then recenters the camera on the entity every frame until the timer fires. The
    /// timer callback restores input, ends the loop and calls OnComplete, so OnComplete runs once,
    /// after time seconds.
    /// </summary>
    public static IEnumerator _CameraFollowEntity(EntityController ec, float time, System.Action OnComplete)
    {
        Main.GetInstance().GameInput.DisableInput();
        bool follow = true;
        Util.WaitSeconds(time, () =>
        {
            Main.GetInstance().GameInput.EnableInput();
            follow = false;
            OnComplete();
        });
        while (follow)
        {
            // Each frame starts a new half-second camera tween toward the entity's current iso
            // position, so a moving entity stays tracked.
            Util.CenterCameraOnIsoPosition(ec.isobody.position, () => { });
            yield return 0;
        }
    }

    /// <summary>
    /// Moves the entity to the iso grid point under the screen center rather than moving the
    /// camera. Entities without an IsoBody are left untouched.
    /// </summary>
    public static void CenterEntityOnScreen(EntityController ec)
    {
        IsoBody isoBody = ec.isobody;
        if (!isoBody) return;

        Vector3 screenCenter = new Vector3(Screen.width / 2, Screen.height / 2, 0);
        float halfOffset;
        // An odd box width such as 3 snaps with offset 1, and an even width such as 2 snaps with
        // offset 0.5, so the footprint lines up with grid cells.
        if ((Mathf.Round(isoBody.box.x) % 2f == 1f))
            halfOffset = 1f;
        else
            halfOffset = 0.5f;
        isoBody.position = ClampV3(IsoTransform.getInstance().screenToIso(Camera.main.ScreenToWorldPoint(screenCenter)), halfOffset);
    }

    /// <summary>
    /// Creates the range_radius sprite, adds it to the entity's overlay and returns it so the
    /// caller can show, hide or remove it.
    /// </summary>
    public static GameObject AttachRangeRadiusToGameObject(EntityController go)
    {
        GameObject rangeRadius = GameObjectFactory.createSpriteByConfig("range_radius");
        go.GetOverlayComponent().addOverlay(rangeRadius);
        return rangeRadius;
    }

    /// <summary>
    /// Creates a guitar pick for the entity, registers its GameObject on the overlay and returns
    /// that object's controller.
    /// </summary>
    public static GuitarPickController AttachGuitarpickToGameObject(EntityController entityController, GuitarPick.Icon icon)
    {
        GuitarPick guitarpick = GuitarPick.InstantiateGuitarPick(entityController, icon);
        entityController.GetOverlayComponent().addGuitarPick(guitarpick.GameObject);
        return guitarpick.GameObject.GetComponent<GuitarPickController>();
    }

    /// <summary>
    /// Tweens the camera over 0.5 seconds to the screen position of isoPosition and calls
    /// OnComplete when the tween ends.
    /// </summary>
    public static void CenterCameraOnIsoPosition(Vector3 isoPosition, System.Action OnComplete)
    {
        HOTween.To(Camera.main.transform, .5f, new TweenParms()
            .Prop("position", IsoTransform.iso2Screen(isoPosition))
            .OnComplete((p_callbackData) =>
            {
                OnComplete();
            }));
    }

    /// <summary>
    /// Shows a confirm popup whose button text is the localized popup_ok string. Both callbacks may
    /// be null.
    /// </summary>
    public static void GenericPopup(string title, string message, System.Action okCallback = null, System.Action closeCallback = null)
    {
        WinMgr.GetInstance().ShowConfirmPopup(title, message, okCallback, Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_ok"), closeCallback);
    }

    // check if id exists
    // if id exists return the dif
    public static float GetTimePassed(string id)
    {
        // Uses Time.realtimeSinceStartup, so time scaling does not affect the result. An id that
        // was never started returns 0.
        if (m_startTimes.ContainsKey(id))
            return Time.realtimeSinceStartup - m_startTimes[id];
        else
            return 0;
    }

    // set time stamp with id
    public static void StartRecordTime(string id)
    {
        // Calling again with the same id restarts its timer.
        m_startTimes[id] = Time.realtimeSinceStartup;
    }

    //This method is used to assemble the configs directory of xml
    public static XmlDocument assembleXML(string xmlAssemblyConfig)
    {
        //Get the xmlAssemblyConfig File from the Resource folder. This file defines the layout/structure of the 
        //Combone XML Config
        TextAsset textAsset = Resources.Load(xmlAssemblyConfig) as TextAsset;
        // The XmlResolver is set to null so loading does not resolve external entities or DTDs.
        XmlDocument assemblyXml = new XmlDocument();
        assemblyXml.XmlResolver = null;
        assemblyXml.LoadXml(textAsset.ToString());

        //Create the Combine XML Config to be returned
        XmlDocument combinedXml = new XmlDocument();
        // Every imported fragment ends up under this single config root, which the method returns.
        XmlNode config = combinedXml.CreateElement("config");
        combinedXml.AppendChild(config);

        //For each Node in the xmlAssemblyConfig process the node info to create the Combined XML Config
        foreach (XmlNode assemblyXmlNode in assemblyXml.DocumentElement.ChildNodes)
        {
            //Skip Commented Nodes
            if (assemblyXmlNode.NodeType == XmlNodeType.Comment)
                continue;

            //Get the Type
            string assemblyXmlNodeType = assemblyXmlNode.Attributes["type"].Value; 

            //Get the Path
            string assemblyXmlNodePath = assemblyXmlNode.Attributes["path"].Value; 

            //This is the node object which will contain the import XML node...we set it below 
            XmlElement assemblyXmlNodeParentNode = null;

            //If the assemblyXmlNodeType is parent then this node will be the root for the Combined XML Config
            //If the assemblyXmlNodeType is child then the node knows which parent node it belongs in within
            //the the Combored XML Config
            switch (assemblyXmlNodeType)
            {
                // A parent entry imports its file directly under config.
                case "parent":
                    assemblyXmlNodeParentNode = combinedXml.DocumentElement;
                    break;

                // For a child entry, parentNode is an XPath evaluated against config. When nothing
                // matches, an element with that string as its name is created, so the string must
                // also be a valid element name. More than one match throws.
                case "child":
                    //Get the parentNode for this node
                    string assemblyXmlNodeParentNodeString = assemblyXmlNode.Attributes["parentNode"].Value; 
                    //Parent node should always be set
                    XmlNodeList foundParentNodes = config.SelectNodes(assemblyXmlNodeParentNodeString);

                    //If the Parent Node is not yet in the Combined XML Config then we add it to the combined XML feed
                    if (foundParentNodes.Count == 0)
                    {
                        config.AppendChild(combinedXml.CreateElement(assemblyXmlNodeParentNodeString));
                        foundParentNodes = config.SelectNodes(assemblyXmlNodeParentNodeString);
                    }
                    else if (foundParentNodes.Count > 1)
                        throw new Exception(" > 1 parent");

                    // refer to new or existing subchild to import xml as child
                    assemblyXmlNodeParentNode = foundParentNodes[0] as XmlElement;

                    break;

            }
            // Attempt to load the xml 
            string filePlusExtension = assemblyXmlNodePath.Split('.')[0];

            // Everything from the first dot on is dropped, because Resources paths have no
            // extension. For example, configs/units.xml loads configs/units.
            TextAsset t = Resources.Load(filePlusExtension) as TextAsset;
            XmlDocument importXml = new XmlDocument();
            importXml.XmlResolver = null;
            if (t == null)
                DBG.Log("Missing child path when assembling xml: " + filePlusExtension, DBG.LogSeverity.ERROR);
            // A missing resource is logged before this line, and the load is then attempted
            // anyway.
            importXml.LoadXml(t.ToString());

            //When asssembling xml for the off world json file i use a parent node as a container node withn no
            //name or attributes...so we handle that here by adding in all of the child nodes of the parentContainer
            //node rather than the parentContainer node itself
            if (importXml.DocumentElement.Name == "parentContainer")
            {
                // A parentContainer root only wraps content: its children are imported one by one
                // and the wrapper itself is discarded.
                XmlNodeList importXmlChildren = importXml.DocumentElement.ChildNodes;
                foreach (XmlNode xmlNode in importXmlChildren)
                {
                    XmlNode newXmlNode = combinedXml.ImportNode(xmlNode, true);
                    assemblyXmlNodeParentNode.AppendChild(newXmlNode);
                }
            }
            else
            {
                // ImportNode with deep=true copies the fragment into combinedXml, because nodes
                // from another XmlDocument cannot be appended directly.
                XmlNode m_newNode = combinedXml.ImportNode(importXml.DocumentElement, true);
                assemblyXmlNodeParentNode.AppendChild(m_newNode);
            }
        }
        return combinedXml;
    }
    public static bool IsMac()
    {
        // True for any macOS player or editor platform, including the dashboard and web players.
        return Application.platform == RuntimePlatform.OSXDashboardPlayer || Application.platform == RuntimePlatform.OSXPlayer
                || Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXWebPlayer;
    }

    /// <summary>
    /// Coroutine body shared by both WaitSeconds overloads: it waits using scaled game time and
    /// then calls OnComplete.
    /// </summary>
    static IEnumerator _WaitSeconds(float time, System.Action OnComplete)
    {
        yield return new WaitForSeconds(time);
        OnComplete();
    }

    public static void StartCoroutine(Coroutine coroutine)
    {
        Main.GetInstance().StartCoroutine(coroutine);
    }

    /// <summary>
    /// Runs the delay on Main, so the callback does not depend on the lifetime of the object that
    /// asked for it.
    /// </summary>
    public static void WaitSeconds(float time, System.Action OnComplete)
    {
        Main.GetInstance().StartCoroutine(_WaitSeconds(time, OnComplete));
    }

    public static void SendWelcomeInboxMail()
    {
    }
    
    /// <summary>
    /// Runs the delay on mb instead. Unity stops a MonoBehaviour's coroutines when its GameObject
    /// is deactivated or destroyed, and OnComplete then never runs.
    /// </summary>
    public static void WaitSeconds(MonoBehaviour mb, float time, System.Action OnComplete)
    {
        mb.StartCoroutine(_WaitSeconds(time, OnComplete));
    }

    public static bool IsMobileDevice()
    {
        // Also true when Main's mobileDebug flag is set, which lets desktop builds take mobile
        // code paths. IsReallyMobileDevice ignores that flag.
        return (Main.GetInstance().mobileDebug || Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer); 
    }

    public static bool IsReallyMobileDevice()
    {
        return Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer;
    }

    public static string GetLineBreak()
    {
        // Picks the line ending by platform: macOS gets "\n" and every other platform gets "\r\n".
        return IsMac() ? "\n" : "\r\n";
    }

    /// <summary>
    /// Formats a duration as its largest nonzero unit plus the next smaller one, truncating the
    /// rest. For example, 90061 gives "1d 1h", 125 gives "2m 5s", 3600 gives "1h" and 45 gives
    /// "45s".
    /// </summary>
    public static string GetTimeString(double seconds)
    {
        string outputString = "";
        int denominator = (int)(seconds / 604800f);
        if (denominator > 0)
        {
            int nominator = (int)((seconds % 604800f) / 86400f);
            if (nominator > 0)
                outputString = denominator + "w" + " " + nominator + "d";
            else
                outputString = denominator + "w";
            return outputString;
        }
        denominator = (int)(seconds / 86400f);
        if (denominator > 0)
        {
            int nominator = (int)((seconds % 86400f) / 3600f);
            if (nominator > 0)
                outputString = denominator + "d" + " " + nominator + "h";
            else
                outputString = denominator + "d";
            return outputString;
        }
        denominator = (int)(seconds / 3600f);
        if (denominator > 0)
        {
            int nominator = (int)((seconds % 3600f) / 60f);
            if (nominator > 0)
                outputString = denominator + "h" + " " + nominator + "m";
            else
                outputString = denominator + "h";
            return outputString;
        }
        denominator = (int)(seconds / 60f);
        if (denominator > 0)
        {
            // seconds is reused to hold the leftover seconds within the minute.
            seconds = (int)(seconds % 60f);
            if (seconds > 0)
                outputString = denominator + "m" + " " + (int)seconds + "s";
            else
                outputString = denominator + "m";
            return outputString;
        }
        else
            outputString = (int)seconds + "s";
        return outputString;
    }

    /// <summary>
    /// Normalizes a path to forward slashes with a trailing slash and no leading slash. For
    /// example, "\a\b" becomes "a/b/", and both "" and "//" become the empty string.
    /// </summary>
    public static string EnsureSubdirFormat(string subdir)
    {
        subdir = subdir.Replace('\\', '/');
        if (!subdir.EndsWith("/"))
            subdir = subdir + '/';
        if (subdir.StartsWith("/"))
            subdir = subdir.Remove(0, 1);
        if (subdir.Equals("/"))
            subdir = string.Empty;
        return subdir;
    }

    /// <summary>
    /// Converts the value attribute of each element child node to a TagEnum through XmlTagEnum, in
    /// document order.
    /// </summary>
    public static List<TagEnum> Xml2StatList(XmlNode xml)
    {
        List<TagEnum> stats = new List<TagEnum>();

        foreach (var statBlock in xml.SelectNodes("element"))
        {
            stats.Add(XmlTagEnum(( XmlNode)statBlock, "value"));
        }

        return stats;
    }

    /// <summary>
    /// Reads the value attribute of each element child node, in document order.
    /// </summary>
    public static List<string> Xml2StringList(XmlNode xml)
    {
        List<string> stats = new List<string>();

        foreach (var statBlock in xml.SelectNodes("element"))
        {
            stats.Add(((XmlNode)statBlock).Attributes["value"].Value);
        }

        return stats;
    }

    /// <summary>
    /// True when the GameObject has at least one component of type t.
    /// </summary>
    public static bool HasType(GameObject gameObject, System.Type t)
    {
        Component[] testForType = gameObject.GetComponents(t);
        return testForType.Length > 0;
    }

    public static void FadeOut(tk2dSprite spr, float time, System.Action OnFadeComplete)
    {
        // Any running tween on the sprite is killed first so that two tweens never drive its color
        // at once. Only alpha goes to 0, and the RGB channels keep their current values.
        HOTween.Kill(spr);
        Color color = spr.color;
        color.a = 0f;
        HOTween.To(spr, time, new TweenParms().Prop("color", color).OnComplete((p_callbackData) =>
        {
            OnFadeComplete();
        }));
    }

    /// <summary>
    /// Tweens the animated sprite's alpha to 0 while keeping its RGB channels.
    /// </summary>
    public static void FadeOut(tk2dAnimatedSprite spr, float time, System.Action OnFadeComplete)
    {
        Color color = spr.color;
        color.a = 0;
        HOTween.To(spr, time, new TweenParms().Prop("color", color).OnComplete((p_callbackData) =>
        {
            OnFadeComplete();
        }));
    }

    public static void FadeOut(tk2dSprite spr, float time)
    {
        FadeOut(spr, time, () => { });
    }

    /// <summary>
    /// Snaps alpha to 0 and then tweens it to 1, 0.25 seconds by default, after killing any earlier
    /// tween on the widget.
    /// </summary>
    public static void FadeIn(this UIWidget widget, float time = 0.25f)
    {
        widget.alpha = 0;
        HOTween.Kill(widget);
        HOTween.To(widget, time, new TweenParms().Prop("alpha", 1));
    }

    /// <summary>
    /// Like FadeIn, but the alpha ends at measure instead of 1.
    /// </summary>
    public static void FadeInSpecific(this UIWidget widget, float measure, float time)
    {
        widget.alpha = 0;
        HOTween.Kill(widget);
        HOTween.To(widget, time, new TweenParms().Prop("alpha", measure));
    }

    /// <summary>
    /// Kills earlier tweens on the widget and tweens alpha to 0, then calls OnComplete.
    /// </summary>
    public static void FadeOut(this UIWidget widget, float time, System.Action OnComplete)
    {
        HOTween.Kill(widget);
        HOTween.To(widget, time, new TweenParms().Prop("alpha", 0).OnComplete(() =>
        {
            OnComplete();
        }));
    }

    /// <summary>
    /// UIPanel version of FadeIn: alpha snaps to 0 and then tweens to 1.
    /// </summary>
    public static void FadeIn(UIPanel widget, float time = 0.25f)
    {
        widget.alpha = 0;
        HOTween.Kill(widget);
        HOTween.To(widget, time, new TweenParms().Prop("alpha", 1));
    }

    public static void FadeInSpecific(UIPanel widget, float measure, float time)
    {
        widget.alpha = 0;
        HOTween.Kill(widget);
        HOTween.To(widget, time, new TweenParms().Prop("alpha", measure));
    }

    /// <summary>
    /// UIPanel version of the fade-out: alpha tweens to 0 and OnComplete runs at the end.
    /// </summary>
    public static void FadeOut(UIPanel widget, float time, System.Action OnComplete)
    {
        HOTween.Kill(widget);
        HOTween.To(widget, time, new TweenParms().Prop("alpha", 0).OnComplete(() =>
        {
            OnComplete();
        }));
    }

    /// <summary>
    /// Works only on a tk2dSprite. If the object has none, nothing fades and OnComplete is not
    /// called.
    /// </summary>
    public static void FadeOut(GameObject go, float time, System.Action OnComplete)
    {
        tk2dSprite spr = go.GetComponent<tk2dSprite>();
        if (spr != null)
            FadeOut(spr, time, OnComplete);
    }

    public static void FadeIn(GameObject go, float time)
    {
        FadeIn(go, time, ()=>{});
    }

    /// <summary>
    /// Works only on a tk2dSprite. Without one, nothing happens and OnComplete is not called.
    /// </summary>
    public static void FadeIn(GameObject go, float time, System.Action OnComplete)
    {
        tk2dSprite spr = go.GetComponent<tk2dSprite>();
        if (spr != null)
            FadeIn(spr, time, OnComplete);
    }

    public static void FadeIn(tk2dSprite spr, float time)
    {
        FadeIn(spr, time, () => { });
    }

    /// <summary>
    /// Sets alpha to 0 right away so the fade starts from fully transparent, then tweens it to 1
    /// with RGB unchanged.
    /// </summary>
    public static void FadeIn(tk2dSprite spr, float time, System.Action OnComplete)
    {
        HOTween.Kill(spr);
        Color color = spr.color;
        color.a = 0f;
        spr.color = color;
        color.a = 1f;
        HOTween.To(spr, time, new TweenParms().Prop("color", color).OnComplete(()=>
        {
            OnComplete();
        }));
    }

    /// <summary>
    /// Scales relative to 264 dpi. A display at 528 dpi gives 0.5, and a Screen.dpi of 0, meaning
    /// unknown, gives 1.
    /// </summary>
    public static float DpiFactor()
    {
        float dpi = Screen.dpi == 0 ? 264f : Screen.dpi;

        return 264f / dpi;
    }

    // find out which age unlocks a build at maximum of certain amount
    public static int GetAgeRequirement(TagEnum objectName, int modifier = 0, bool unique = false)
    {
        TagEnum statName = objectName;
        // The current count of this object, plus modifier, is the amount the cumulative cap must
        // exceed. A modifier of 1, for example, asks which age allows one more than the player
        // owns.
        int objectCount = Main.GetInstance().tagQuery.Get(objectName).Count + modifier;
        int calculatedNum = 0;
        EntityConfig configHall = EntityConfig.Get(TagEnum.town_hall);
        List<UpgradeConfig> upgradeConfigs = configHall.upgradeHelperConfig.upgradeConfigs;
        // Walks the town hall upgrades in list order, summing every matching max-player delta. It
        // returns the first age whose running total is strictly greater than the count, or -1 if
        // none is. For example, count 1 with +1 at age 1 and +1 at age 3 returns 3. With unique
        // set, the first age that has any matching delta is returned.
        foreach (UpgradeConfig config in upgradeConfigs)
        {
            int age = config.level;
            List<DeltaConfig> deltaConfigs = config.nonPersistentMaxPlayerDeltas;
            if (deltaConfigs != null)
            {
                foreach (DeltaConfig delta in deltaConfigs)
                {
                    if (delta.tag == statName)
                    {
                        if (unique)
                            return age;
                        calculatedNum += delta.GetAmount();
                    }
                }
                if (calculatedNum > objectCount)
                    return age;
            }
        }
        return -1;
    }

    public static string GetTechRequirement(TagEnum objectName, int modifier = 0)
    {
        TagEnum statName = objectName;
        int objectCount = Main.GetInstance().tagQuery.Get(objectName).Count + modifier;
        var townHall = Main.GetInstance().tagQuery.GetOne(TagEnum.town_hall);
        // The total starts from what the current town hall level already grants, or from 0 when
        // there is no town hall.
        int calculatedNum = townHall == null ? 0 : townHall.GetCurrentLevelAmount(statName);

        var library = Main.GetInstance().tagQuery.GetOne(TagEnum.library);

        // Adds the amounts from techs not yet researched, in the dictionary's enumeration order,
        // and returns the display name of the first tech that pushes the total above the count.
        // Returns an empty string if none does. Without a library, no tech is treated as
        // researched.
        foreach (var tech in Main.gameConfig.techs.Values)
        {
            if (library != null && library.HasResearchedTech(tech))
                continue;

            List<DeltaConfig> deltaConfigs = tech.nonPersistentDeltas;
            if (deltaConfigs != null)
            {
                foreach (DeltaConfig delta in deltaConfigs)
                {
                    if (delta.tag == statName)
                    {
                        calculatedNum += delta.GetAmount();
                    }
                }
                if (calculatedNum > objectCount)
                    return tech.GetDisplayName();
            }
        }

        return string.Empty;
    }

    // find out which age unlocks a build if you want to level up a building once
    public static int GetAgeRequirementForNextLevel(EntityController ec)
    {
        // The stat tag is built from the entity id, so an id of tower looks up LEVEL_TOWER.
        TagEnum statName = Tag.GetTagFromString("LEVEL_" + Tag.GetStringFromTag(ec.entityId).ToUpper());
        int level = ec.GetLevel();
        int calculatedNum = 0;
        EntityConfig configHall = EntityConfig.Get(TagEnum.town_hall);
        List<UpgradeConfig> upgradeConfigs = configHall.upgradeHelperConfig.upgradeConfigs;
        foreach (UpgradeConfig config in upgradeConfigs)
        {
            int age = config.level;
            List<DeltaConfig> deltaConfigs = config.nonPersistentMaxPlayerDeltas;
            if (deltaConfigs != null)
            {
                foreach (DeltaConfig delta in deltaConfigs)
                {
                    // Only max-type deltas count toward the level cap. For example, at level 2
                    // with +2 at age 1 and +1 at age 2, the totals are 2 and then 3, so the result
                    // is age 2.
                    if (delta.tag == statName && delta.isMax)
                    {
                        calculatedNum += delta.GetAmount();
                    }
                }
                if (calculatedNum > level)
                    return age;
            }
        }
        return -1;
    }

    public static int GetTroopFactoryRequirement(string troopName, EntityController tf)
    {
        int age = 0;
        // The unlock tag is UNLOCK_ followed by the upper-cased troop name.
        TagEnum unlockName = Tag.GetTagFromString("UNLOCK_" + troopName.ToUpper());
        EntityConfig config = EntityConfig.Get(tf.entityId);
        List<UpgradeConfig> upgradeConfigs = config.upgradeHelperConfig.upgradeConfigs;
        // The break ends only the scan of one upgrade's deltas, so age ends as the level of the
        // last upgrade that lists the unlock tag, or 0 if none does.
        foreach (UpgradeConfig upgradeConfig in upgradeConfigs)
        {
            int level = upgradeConfig.level;
            List<DeltaConfig> deltaConfigs = upgradeConfig.nonPersistentItemDeltas;
            foreach (DeltaConfig deltaConfig in deltaConfigs)
            {
                if (deltaConfig.tag == unlockName)
                {
                    age = level;
                    break;
                }
            }
        }
        return age;
    }
}
