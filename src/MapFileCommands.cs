using UnityEngine;
using System.Collections.Generic;
using JsonFx.Json;

// MapFileCommands
// Purpose: the terminal commands that the level builder sends to lay out its levels: loadfile NAME (a map file into
// the world shown), savefile NAME (the world shown into a map file, with the hash header that map loaders check) and
// setlevel TYPE LEVEL (every entity of a type to a level). A component of the terminal's window, beside TaskHelper.

public class MapFileCommands : MonoBehaviour
	{
	public void LoadFile(Terminal terminal, string[] args)
	{
		if (args.Length != 2)
		{
			terminal.AddString("Incorrect params passed to loadfile", "FF0000");
			return;
		}
		Main.GetInstance().LoadEntireGameStateByFile(args[1]);
		WinMgr.GetInstance().RefreshWorldEditor();
		terminal.AddString("Loaded " + args[1], string.Empty);
	}

	public void SaveFile(Terminal terminal, string[] args)
	{
		if (args.Length != 2)
		{
			terminal.AddString("Incorrect params passed to savefile", "FF0000");
			return;
		}
		Main.GetInstance().GetSaveData((object saveData) =>
			{
			Dictionary<string, object> gameState = saveData as Dictionary<string, object>;
			string entityHash;
			int entityHashSize;
			Util.GetHashForFile(gameState["entities"].ToString(), out entityHash, out entityHashSize);
			string playerHash;
			int playerHashSize;
			Util.GetHashForFile(gameState["player"].ToString(), out playerHash, out playerHashSize);
			gameState["a"] = entityHash;
			gameState["b"] = entityHashSize;
			gameState["c"] = playerHash;
			gameState["d"] = playerHashSize;
#pragma warning disable 618
			Util.saveToFile(JsonWriter.Serialize(gameState), args[1]);
#pragma warning restore 618
			});
		terminal.AddString("Saved " + args[1], string.Empty);
	}

	public void SetLevel(Terminal terminal, string[] args)
	{
		int level;
		TagEnum type = args.Length == 3 ? Tag.GetTagFromString(args[1]) : TagEnum.NULL;
		if (type == TagEnum.NULL || !int.TryParse(args[2], out level))
		{
			terminal.AddString("Incorrect params passed to setlevel", "FF0000");
			return;
		}
		List<EntityController> entities = Main.GetInstance().tagQuery.Get(type);
		foreach (EntityController entity in entities)
			entity.SetLevel(level);
		terminal.AddString("Set " + entities.Count + " " + args[1] + " to level " + level, string.Empty);
	}
	}
