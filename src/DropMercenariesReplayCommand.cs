/*
 * Replay command that, when executed, creates a mercenary army marker for the player model given
 * by SetPlayerModel at the recorded position. It adds the marker to the simulation and starts the
 * battle if none is raging. It saves a type tag with x and y only, so a loaded z is zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class DropMercenariesReplayCommand : IReplayCommand
{
	public const string TYPE = "DropMercenariesReplayCommand";
	
	private Vector3 m_pos;
	private PlayerModel m_pm;
	
	public DropMercenariesReplayCommand(Vector3 pos)
	{
		this.m_pos = pos;
	}
	
	public DropMercenariesReplayCommand()
	{
	}
	
	public void SetPlayerModel(PlayerModel pm)
	{
		this.m_pm = pm;
	}
	
	public void Execute()
	{
		EntityController ec = GameObjectFactory.CreateEntityByConfig (TagEnum.mercenary_army_marker, m_pm);
		ec.SetPosition (m_pos);

		Main.GetInstance().AddToSimulation (ec);
		if (!Main.GetInstance().battleMgr.IsBattleRaging())
		{
			Main.GetInstance().battleMgr.SignalBattleStart();
		}
	}
	
	public object GetSaveObject()
	{
		Dictionary<string, object> data = new Dictionary<string, object>();
		data["type"] = TYPE;
		data["posX"] = this.m_pos.x.ToString(CultureInfo.InvariantCulture);
		data["posY"] = this.m_pos.y.ToString(CultureInfo.InvariantCulture);
		return data;
	}
	
	public void LoadObject(object obj)
	{
		Dictionary<string, object> data = obj as Dictionary<string, object>;
		//get back a Vector3 start position
		this.m_pos = new Vector3();
		this.m_pos.x = ParseFloat(data["posX"] as string);
		this.m_pos.y = ParseFloat(data["posY"] as string);
	}
	
	// Positions are written with the invariant culture; older saves written in the current
	// culture are still read.
	private static float ParseFloat(string s)
	{
		double value;
		if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
			return (float)value;
		return (float)Convert.ToDouble(s);
	}
}
