/*
 * Replay command that ends the replay through the battle manager. It carries no data, so only its
 * type tag is saved and loading reads nothing.
 */
using System.Collections.Generic;
using UnityEngine;

public class EndBattleCommand : IReplayCommand
{
	public const string TYPE = "EndBattleCommand";

	public EndBattleCommand()
	{
	}

	public void SetPlayerModel(PlayerModel pm)
	{
	}

	public void Execute()
	{
		Main.GetInstance().battleMgr.EndReplay();
	}

	public object GetSaveObject()
	{
		Dictionary<string, object> data = new Dictionary<string, object>();
		data["type"] = EndBattleCommand.TYPE;
		return data;
	}

	public void LoadObject(object obj)
	{
		//no data
	}
}
