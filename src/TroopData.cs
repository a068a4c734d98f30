/*
 * Records a troop type and count for saving and loading. The count is held in a FuzzedInt encoded
 * with static coefficients shared by every instance, and Population looks up the queue cost for
 * the type at the player's current troop level. GetSaveObject writes type and count as strings,
 * and LoadObject reads them back.
 */
using System.Collections.Generic;
using System;

[System.Serializable]
public class TroopData {

	// Fuzzing coefficients
	const int FAKE_RANDOM = 123456789;
	const uint DELTA_XOR1 = 0xA2E5C3A4;
	const uint DELTA_XOR2 = 0xE1A9E4D4;
	/// <summary>
	/// Shared by reference; Get and Set on every instance's count go through it.
	/// </summary>
	public static FuzzingCoefficients troopDataCoefficients = new FuzzingCoefficients()
	{
		random = TroopData.FAKE_RANDOM, xor1 = TroopData.DELTA_XOR1, xor2 = TroopData.DELTA_XOR2
	};

	private FuzzedInt fuzzedCount;
	public int Count
	{
		get

		{
			return fuzzedCount.Get(ref TroopData.troopDataCoefficients);
		}
		set
		{
			fuzzedCount.Set(ref TroopData.troopDataCoefficients, value);
		}
	}
	public TagEnum Type { get; set; }

	public int Population
	{
		get
		{
			// Computed on each read, so it follows the current troop level.
			return TroopConfig.GetQueueCost( Type, Main.GetInstance().pm.GetTroopLevel(Type) );
		}
	}

	public TroopData()
	{
		// Starts at zero in encoded form.
		fuzzedCount = FuzzedInt.Create(ref troopDataCoefficients, 0);
	}

	public object GetSaveObject()
	{
		var destination = new Dictionary<string, string>();
		destination["type"] = Tag.GetStringFromTag(Type);
		destination["count"] = Count.ToString();


		return destination;
	}

	public void LoadObject(object obj)
	{
		// A source that is not a Dictionary<string, object> leaves the object unchanged.
		var source = obj as Dictionary<string, object>;
		if (source == null)
		{
			return;
		}
		
		Type = Tag.GetTagFromString(source["type"] as string);
		// A missing key or a null or non-numeric count string throws here.
		Count = Int32.Parse(source["count"] as string);
	}
}
