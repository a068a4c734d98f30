/*
 * Records and restores a battle replay: the starting world objects, the attacker and defender
 * model snapshots, a random seed, a start time and a list of commands, each paired with an integer
 * time. Recording goes through SetInitialWorldObjects, the snapshot and seed setters and
 * AddCommand. GetJson then writes a version-2 map through GetSaveObject. Loading goes the other
 * way through DeserializeJsonString, which picks the version-2 layout or the older layout with no
 * version key, and rebuilds the entities, player models and typed commands. The command and time
 * lists are parallel, so entry i of one belongs to entry i of the other.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ReplayData
{
    /// <summary>
    /// GetSaveObject writes this as the "v" key. DeserializeJsonString compares against the literal
    /// 2, so only a stored version equal to 2 takes the version-2 path.
    /// </summary>
    public const int VERSION = 2;

    private string blobId;

    /// <summary>
    /// Live entities of the replay. It is a HashSet, so adding the same controller twice keeps one
    /// entry. Each deserializer replaces it with a new set.
    /// </summary>
    private ICollection<EntityController> m_worldObjects;

    /// <summary>
    /// Save-form list of the starting objects. SetInitialWorldObjects fills it only when objects
    /// exist, and Deserialize_v0 fills it from the stored array.
    /// </summary>
    private List<object> m_savedWorldObjects;

    private List<IReplayCommand> m_commands;

    private double m_replayStartTime;

    /// <summary>
    /// Parallel to m_commands: the time at index i belongs to the command at index i.
    /// </summary>
    private List<int> m_commandTimes;

    private object m_serializableAttackerModel;

    private object m_serializableDefenderModel;

    private int m_startingRandomSeed;

    public PlayerModel attackerModel;

    public PlayerModel defenderModel;

    /// <summary>
    /// The starting objects as one JSON string. GetSaveObject stores it as a string value, so the
    /// saved JSON carries it encoded twice, and Deserialize_v2 has to parse it a second time.
    /// </summary>
    private string m_serializedInitialWorldObjects;

    private static Dictionary<string, int> ais;

    private static Dictionary<string, int> ait;

    public ReplayData()
    {
        this.m_worldObjects = new HashSet<EntityController>();
        this.m_commands = new List<IReplayCommand>();
        this.m_commandTimes = new List<int>();
        this.attackerModel = new PlayerModel();
        this.defenderModel = new PlayerModel();
    }

    public ICollection<EntityController> GetWorldObjects()
    {
        return this.m_worldObjects;
    }

    public double GetReplayStartTime()
    {
        return this.m_replayStartTime;
    }

    public List<IReplayCommand> GetCommands()
    {
        return this.m_commands;
    }

    public List<int> GetCommandTimes()
    {
        return this.m_commandTimes;
    }

    /// <summary>
    /// Returns null when the stored snapshot is not a string-keyed dictionary, for example before
    /// any snapshot was set.
    /// </summary>
    public Dictionary<string, object> GetAttackerModelSnapshot()
    {
        return this.m_serializableAttackerModel as Dictionary<string, object>;
    }

    public Dictionary<string, object> GetDefenderModelSnapshot()
    {
        return this.m_serializableDefenderModel as Dictionary<string, object>;
    }

    public void SetAttackerModelSnapshot(object serializableData)
    {
        this.m_serializableAttackerModel = serializableData;
    }

    public int GetStartingRandomSeed()
    {
        return this.m_startingRandomSeed;
    }

    public void SetStartingRandomSeed(int randomSeed)
    {
        this.m_startingRandomSeed = randomSeed;
    }

    public void SetDefenderModelSnapshot(object serializableData)
    {
        this.m_serializableDefenderModel = serializableData;
    }

    /// <summary>
    /// Merges the given objects into the existing set rather than replacing it, then builds the
    /// save form of the whole set and serializes it. With no objects at all the save list is not
    /// rebuilt, so the serialized value comes from whatever list the field already held. The start
    /// time is taken from Main.getTime only after serializing.
    /// </summary>
    public void SetInitialWorldObjects(ICollection<EntityController> worldObjects)
    {
        foreach (EntityController ec in worldObjects)
        {
            this.m_worldObjects.Add(ec);
        }
        if (this.m_worldObjects.Count > 0)
        {
            this.m_savedWorldObjects = EntityController.GetSaveObjectList(this.m_worldObjects);
        }
        this.m_serializedInitialWorldObjects = JsonFx.Json.JsonWriter.Serialize(this.m_savedWorldObjects);
        this.m_replayStartTime = Main.getTime();
    }

    /// <summary>
    /// Appends to both lists together, so index i of each stays paired.
    /// </summary>
    public void AddCommand(IReplayCommand replayCommand, int commandTime)
    {
        this.m_commands.Add(replayCommand);
        this.m_commandTimes.Add(commandTime);
    }

    /// <summary>
    /// A map whose "v" key is 2 loads through Deserialize_v2, a "v" of any other value loads
    /// nothing, and a map with no "v" key loads through Deserialize_v0. Both loaders append
    /// commands and times to the existing lists, so a reused instance keeps its earlier entries.
    /// </summary>
    public void DeserializeJsonString(string jsonString)
    {
        Dictionary<string, object> replayMap = JsonFx.Json.JsonReader.Deserialize(jsonString) as Dictionary<string, object>;
        if (replayMap.ContainsKey("v"))
        {
            int version = Convert.ToInt32(replayMap["v"]);
            if (version == 2)
            {
                this.Deserialize_v2(replayMap);
            }
        }
        else
        {
            this.Deserialize_v0(replayMap);
        }
    }

    private void Deserialize_v2(Dictionary<string, object> data)
    {
        // The defender model is loaded first because each rebuilt entity below is created against
        // it.
        this.m_serializableDefenderModel = data["m_serializableDefenderModel"];
        this.defenderModel.LoadData(this.m_serializableDefenderModel);
        this.m_replayStartTime = Convert.ToDouble(data["m_replayStartTime"]);
        // The attacker model is loaded before SpellMgr is reset with it and before the commands
        // are bound to it.
        this.m_serializableAttackerModel = data["m_serializableAttackerModel"];
        this.attackerModel.LoadData(this.m_serializableAttackerModel);
        SpellMgr.instance.Reset(this.attackerModel);
        this.m_worldObjects = new HashSet<EntityController>();
        // The objects arrive as a nested JSON string, so they are parsed again here. Each map's
        // "entityId" string gives the tag used to build its entity.
        foreach (Dictionary<string, object> objMap in JsonFx.Json.JsonReader.Deserialize(data["m_serializedInitialWorldObjects"] as string) as Dictionary<string, object>[])
        {
            EntityController ec = GameObjectFactory.CreateEntityByConfig(Tag.GetTagFromString(objMap["entityId"] as string), this.defenderModel, objMap);
            this.m_worldObjects.Add(ec);
        }
        IReplayCommand command = null;
        // A save without the seed key keeps the seed value the instance already holds.
        if (data.ContainsKey("m_startingRandomSeed"))
        {
            this.m_startingRandomSeed = Convert.ToInt32(data["m_startingRandomSeed"]);
        }
        if (data["commands"] != null && data["commandTimes"] != null)
        {
            object[] commands = data["commands"] as object[];
            // Times are read only when there is at least one command, so a save with times but an
            // empty command list loads neither.
            if (commands != null && commands.Length > 0)
            {
                foreach (Dictionary<string, object> itemMap in commands as Dictionary<string, object>[])
                {
                    string commandType = itemMap["type"] as string;
                    // The "type" string selects the command class. EndBattleCommand carries no
                    // data and skips LoadObject. Every command is then bound to the attacker
                    // model.
                    switch (commandType)
                    {
                    case "SpellCastReplayCommand":
                        command = new SpellCastReplayCommand();
                        command.LoadObject(itemMap);
                        break;
                    case "TroopRequestReplayCommand":
                        command = new TroopRequestReplayCommand();
                        command.LoadObject(itemMap);
                        break;
                    case "EndBattleCommand":
                        command = new EndBattleCommand();
                        break;
                    case "SelectObjectReplayCommand":
                        command = new SelectObjectReplayCommand();
                        command.LoadObject(itemMap);
                        break;
                    case "SelectedObjectMoveReplayCommand":
                        command = new SelectedObjectMoveReplayCommand();
                        command.LoadObject(itemMap);
                        break;
                    case "DropDonatedTroopsReplayCommand":
                        command = new DropDonatedTroopsReplayCommand();
                        command.LoadObject(itemMap);
                        break;
                    case "DropMercenariesReplayCommand":
                        command = new DropMercenariesReplayCommand();
                        command.LoadObject(itemMap);
                        break;
                    }
                    command.SetPlayerModel(this.attackerModel);
                    this.m_commands.Add(command);
                }
                foreach (int time in (data["commandTimes"] as int[]))
                {
                    this.m_commandTimes.Add(time);
                }
            }
        }
    }

    /// <summary>
    /// Reads the older layout, where the starting objects are a plain array under "worldObjects"
    /// instead of a nested string. It reads no start time or seed, so those keep their current
    /// values. Its command types are the version-2 set without the donated-troop and mercenary
    /// drops.
    /// </summary>
    private void Deserialize_v0(Dictionary<string, object> data)
    {
        this.m_serializableDefenderModel = data["m_serializableDefenderModel"];
        this.defenderModel.LoadData(this.m_serializableDefenderModel);
        this.m_serializableAttackerModel = data["m_serializableAttackerModel"];
        this.attackerModel.LoadData(this.m_serializableAttackerModel);
        SpellMgr.instance.Reset(this.attackerModel);
        this.m_worldObjects = new HashSet<EntityController>();
        object worldObjects = data["worldObjects"];
        // Keeps a save-form copy of the raw object array. A value that is not an object array
        // leaves this copy empty.
        this.m_savedWorldObjects = new List<object>();
        if (worldObjects is object[])
        {
            object[] array = worldObjects as object[];
            foreach (object item in array)
            {
                this.m_savedWorldObjects.Add(item);
            }
        }
        foreach (Dictionary<string, object> itemMap in data["worldObjects"] as Dictionary<string, object>[])
        {
            EntityController ec = GameObjectFactory.CreateEntityByConfig(Tag.GetTagFromString(itemMap["entityId"] as string), this.defenderModel, itemMap);
            this.m_worldObjects.Add(ec);
        }
        IReplayCommand command = null;
        if (data["commands"] != null && data["commandTimes"] != null)
        {
            object[] commands = data["commands"] as object[];
            if (commands != null && commands.Length > 0)
            {
                foreach (Dictionary<string, object> itemMap2 in commands as Dictionary<string, object>[])
                {
                    string commandType = itemMap2["type"] as string;
                    switch (commandType)
                    {
                    case "SpellCastReplayCommand":
                        command = new SpellCastReplayCommand();
                        command.LoadObject(itemMap2);
                        break;
                    case "TroopRequestReplayCommand":
                        command = new TroopRequestReplayCommand();
                        command.LoadObject(itemMap2);
                        break;
                    case "EndBattleCommand":
                        command = new EndBattleCommand();
                        break;
                    case "SelectObjectReplayCommand":
                        command = new SelectObjectReplayCommand();
                        command.LoadObject(itemMap2);
                        break;
                    case "SelectedObjectMoveReplayCommand":
                        command = new SelectedObjectMoveReplayCommand();
                        command.LoadObject(itemMap2);
                        break;
                    }
                    command.SetPlayerModel(this.attackerModel);
                    this.m_commands.Add(command);
                }
                foreach (int time in (data["commandTimes"] as int[]))
                {
                    this.m_commandTimes.Add(time);
                }
            }
        }
    }

    /// <summary>
    /// Always writes version 2. "worldObjects" is an empty list, and the real starting objects
    /// travel in the serialized string, which is the layout Deserialize_v2 reads back.
    /// </summary>
    public Dictionary<string, object> GetSaveObject()
    {
        Dictionary<string, object> retval = new Dictionary<string, object>();
        retval["v"] = 2;
        retval["worldObjects"] = new List<Dictionary<string, object>>();
        retval["m_serializedInitialWorldObjects"] = this.m_serializedInitialWorldObjects;
        retval["commands"] = ReplayCommand.GetSaveObjectList(this.m_commands);
        retval["commandTimes"] = this.m_commandTimes;
        retval["m_serializableAttackerModel"] = this.m_serializableAttackerModel;
        retval["m_serializableDefenderModel"] = this.m_serializableDefenderModel;
        retval["m_replayStartTime"] = this.m_replayStartTime;
        retval["m_startingRandomSeed"] = this.m_startingRandomSeed;
        return retval;
    }

    public string GetJson()
    {
        return JsonFx.Json.JsonWriter.Serialize(this.GetSaveObject());
    }
}
