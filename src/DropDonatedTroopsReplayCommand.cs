/*
 * Replay command that, when executed, creates a donated-troops marker for the player model given
 * by SetPlayerModel at the recorded position. It adds the marker to the simulation and starts the
 * battle if none is raging. SetPlayerModel must come before Execute, because m_pm goes to the
 * factory. Only x and y are saved, so a loaded position has z zero.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class DropDonatedTroopsReplayCommand : IReplayCommand
{
	public const string TYPE = "DropDonatedTroopsReplayCommand";

	private Vector3 m_pos;
	private PlayerModel m_pm;
	
	public DropDonatedTroopsReplayCommand()
	{
	}
	
	public DropDonatedTroopsReplayCommand(Vector3 pos)
	{
		this.m_pos = pos;
	}
	
	public void SetPlayerModel(PlayerModel pm)
	{
		this.m_pm = pm;
	}
	
	public void Execute()
	{
		EntityController ec = GameObjectFactory.CreateEntityByConfig (TagEnum.donated_troops_marker, m_pm);
		ec.SetPosition (m_pos);

		Main.GetInstance().AddToSimulation(ec);
		if (!Main.GetInstance().battleMgr.IsBattleRaging())
		{
			Main.GetInstance().battleMgr.SignalBattleStart();
		}
	}
	
	public object GetSaveObject()
	{
		Dictionary<string, object> data = new Dictionary<string, object>();
		data["type"] = TYPE;
		// Written with the invariant culture; LoadObject also accepts older saves written in the
		// current culture.
		data["posX"] = this.m_pos.x.ToString(CultureInfo.InvariantCulture);
		data["posY"] = this.m_pos.y.ToString(CultureInfo.InvariantCulture);
		return data;
	}
	
	public void LoadObject(object obj)
	{
		Dictionary<string, object> data = obj as Dictionary<string, object>;
		//get back a Vector3 start position
		this.m_pos = new Vector3();
		// A missing key throws, and so does an obj that is not a string-object dictionary, since
		// data is then null.
		this.m_pos.x = Util.ParseSavedFloat(data["posX"] as string);
		this.m_pos.y = Util.ParseSavedFloat(data["posY"] as string);
	}
}
