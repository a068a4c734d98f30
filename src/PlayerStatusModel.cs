/*
 * Holds one player's attack and shield status, converts it to and from a string-keyed dictionary
 * and JSON through JsonFx, and schedules a local notification before the shield ends. ToJSON goes
 * through ToSerializable and FromJSON goes through FromSerializable, so the two dictionary methods
 * define the wire keys. The reader accepts more keys than the writer emits: rating, ELO and
 * LossELO are read but never written.
 */
using System;
using System.Collections.Generic;
using JsonFx.Json;
public class PlayerStatusModel
{
	public PlayerID playerId;
	public PlayerID attackerId;
	public double lastTimePlayed;
	public double shieldEndTime;
	public double rating;
	public double currentAttackerTime;
	public bool isActuallyUnderAttack;
	public int loss_rating_delta;
	public int[]rating_delta = new int[GlobalVars.MAX_VICTORY_STARS];
	public Dictionary<TagEnum,  int> pendingTroopDonationsByType;
	public Dictionary<Int32, int> pendingTroopDonationsByUser;
	public Dictionary<Int32, int> pendingTroopDonationsByUserAsPop;

	/// <summary>
	/// Creates every reference field up front so FromSerializable can assign attackerId.name and id
	/// without a null check.
	/// </summary>
	public PlayerStatusModel()
	{
		playerId = new PlayerID();
		attackerId = new PlayerID();
		pendingTroopDonationsByType = new Dictionary<TagEnum,  int>();
		pendingTroopDonationsByUser = new Dictionary<Int32, int>();
		pendingTroopDonationsByUserAsPop = new Dictionary<Int32, int>();
	}

	public string currentAttackerName{get{ return attackerId.name;}}
	
	public object ToSerializable()
	{
		var dict = new Dictionary<string, object>();
        dict.Add("attacker_name", attackerId.name);            
        dict.Add("attacker_id", attackerId.id);
		dict.Add("last_time_played", lastTimePlayed);
		dict.Add("shield_end_time", shieldEndTime);
		dict.Add("current_attacker_time", currentAttackerTime);
		dict.Add("is_actually_under_attack", isActuallyUnderAttack);
		return dict;
	}

	public void FromSerializable(Dictionary<string, object> dict)
	{
		// These four keys are required, because the dictionary indexer throws KeyNotFoundException
		// when any of them is absent. The keys checked with ContainsKey below are optional and
		// keep their current values when missing.
		attackerId.name = Convert.ToString(dict["attacker_name"]);
		attackerId.id = Convert.ToInt32(dict["attacker_id"]);
		lastTimePlayed = Convert.ToDouble(dict["last_time_played"]);
		shieldEndTime = Convert.ToDouble(dict["shield_end_time"]);
		if ( dict.ContainsKey( "is_actually_under_attack" ) ) {
			isActuallyUnderAttack = Convert.ToBoolean(dict["is_actually_under_attack"]);
		}
		if (dict.ContainsKey("current_attacker_time")) {
			Object obj = dict["current_attacker_time"];
			// A value of any other boxed type, such as an Int32, is ignored and the previous time
			// stays.
			if( obj is System.Double) {
				currentAttackerTime = Convert.ToDouble(dict["current_attacker_time"]);
			}
		}
		
		if (dict.ContainsKey("rating"))
		{
			Object obj = dict["rating"];
			DBG.Log("Found rating object: " + obj.ToString());
			// A JSON number may arrive boxed as a double or an int, so both are unboxed
			// explicitly; any other type leaves rating unchanged.
			if( obj is System.Double )
			{
				rating = (double)obj;	
			}
			else if( obj is System.Int32 )
			{
				rating = (Int32)obj;				
			}				
			DBG.Log("Rating is now " + rating.ToString());
		}

		if( dict.ContainsKey("ELO") )
		{
            DBG.Log("ELO FOUND");
			int[] elo_delta = dict["ELO"] as int[];
			rating_delta = elo_delta;
		}

		if (dict.ContainsKey("LossELO"))
		{
			// Unboxing needs a boxed Int32; a box of another numeric type throws
			// InvalidCastException.
			int tLossELO = (int)dict["LossELO"];
			loss_rating_delta = tLossELO;
		}
	}

	public string ToJSON()
	{
		return JsonWriter.Serialize(ToSerializable());
	}

	public void FromJSON(string jsonBlob)
	{
		Dictionary<string, object> dict = JsonReader.Deserialize(jsonBlob) as Dictionary<string, object>;
		FromSerializable(dict);
	}

	public LocalNotification GetPeaceTreatyLocalNotification()
	{
		if( Main.GetInstance().IsAtPeacefulHome() )
		{
			// The notification fires leadTime before the shield ends. With 3600 left, firetime is
			// 3600 - 900 = 2700. With 600 left, firetime is negative and null is returned, as it
			// also is when the player is not at the peaceful home.
			double duration = shieldEndTime - Main.getUnwarpedTime();
			double leadTime = 15 * 60;
			double firetime = duration - leadTime;
			if( duration > 0 && firetime > 0 )
			{
                return LocalNotificationFactory.Instance.CreateNotification(
                                Main.GetInstance().miscMessagesMgr.GetWithLoc("notification_peace_treaty_title"),
                                Main.GetInstance().miscMessagesMgr.GetWithLoc("notification_peace_treaty__body"),
                                firetime );
			}
		}
		return null;
	}

}
