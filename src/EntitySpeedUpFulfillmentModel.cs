/*
 * Record of a speed-up fulfillment whose fields default to zero or null. Update and Save hand the
 * record, with the caller's callback, to the server object from Main.
 */
using System;
using System.Collections.Generic;

public class EntitySpeedUpFulfillmentModel
{
	public string requestModelId = null;
	public int requesterId = 0;
	public double requesterTime = 0.0f;
	public int entity = 0;
	public int fulfillerId = 0;
	public double time = 0.0d;
	public int processed = 0;
	public string fulfillerName = null;

	public EntitySpeedUpFulfillmentModel()
	{
	}
	
	public void Update(Action OnComplete)
	{
		Main.GetInstance().GetServer().EntitySpeedUpFulfillmentUpdate(this, OnComplete);
	}
	
	public void Save(PlayerModel pm, Action<Dictionary<string, object>> OnComplete)
	{
		Main.GetInstance().GetServer().EntitySpeedUpFulfillmentSave(this, pm, OnComplete);
	}
}
