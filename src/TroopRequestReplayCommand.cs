/*
 * Replay command that spawns one troop at a saved position. Execute builds the entity from the
 * stored player model and tags it as a player troop in attack mode. It then records the troop as
 * spent and passes it to the battle manager and the simulation. SetPlayerModel should be called
 * before Execute, because a null model is only logged.
 */
using UnityEngine;
using System.Collections.Generic;

public class TroopRequestReplayCommand : IReplayCommand 
{
	public const string TYPE = "TroopRequestReplayCommand";
	
	public TroopModel troopModel;
	public Vector3 position;

    private PlayerModel m_playerModel;

	public TroopRequestReplayCommand() 
	{
	}

    public void SetPlayerModel(PlayerModel pm) {
        m_playerModel = pm;
    }
	
	public void Execute() 
	{
        if (m_playerModel == null) {
            DBG.Log("Null pm: ", DBG.LogSeverity.SEVERE);
        }
        EntityController entity = GameObjectFactory.CreateEntityByConfig(troopModel.troopType, m_playerModel);
		entity.SetLevel(troopModel.level);
		entity.SetPosition(position);
		entity.SetAttackMode(true); // Note that this does NOT lower attack cooldown
        entity.GetTagComponent().AddTag(TagEnum.player_troop);

		// Raises only the spent count, so the replay does not lower the manager's troop counts.
		Main.GetInstance().troopMgr.LogSpentTroop(troopModel);
        Main.GetInstance().battleMgr.OnTroopDeployed(entity, false, TagEnum.NULL);
        Main.GetInstance().AddToSimulation(entity);
	}
	
	public object GetSaveObject() 
	{
		Dictionary<string, object> obj = new Dictionary<string, object>();
		
		obj["troopModel"] = troopModel;
		obj["posX"] = position.x;
		obj["posY"] = position.y;
		
		obj["type"] = TYPE;
		
		return obj;
	}
	
	public void LoadObject(object _data) 
	{
		Dictionary<string, object> data = _data as Dictionary<string, object>;
		
		troopModel = new TroopModel();
		// Needs the troopModel entry to be a dictionary here, even though GetSaveObject stores the
		// TroopModel object itself.
		troopModel.LoadObject(data["troopModel"] as Dictionary<string, object>);

		position = new Vector3();
		// Unboxing needs each value to be a boxed double, so a boxed float like the one stored by
		// GetSaveObject would throw InvalidCastException.
		position.x = (float)(double)data["posX"];
		position.y = (float)(double)data["posY"];
	}
}
