/*
 * Pairs a name with an integer id that is kept in a FuzzedInt and accessed through the shared
 * static idCoefficients.
 */
using System;

public class PlayerID : object
{
	#region Constants
	private const int FAKE_RANDOM = 123456789;
	private const uint XOR1 = 0xB2A6D6C1U;
	private const uint XOR2 = 0xE3B2A2F1U;
	#endregion

	public static FuzzingCoefficients idCoefficients = new FuzzingCoefficients{ random = FAKE_RANDOM, xor1 = XOR1, xor2 = XOR2 };
	
	private FuzzedInt fuzzedID;
	public int id
	{
		get{ return fuzzedID.Get(ref idCoefficients);}
		set{ fuzzedID.Set(ref idCoefficients, value);}
	}

	public string name;

	public PlayerID()
	{
		// New instances start with id -1, which ServiceHeartbeat treats as no player.
		fuzzedID = FuzzedInt.Create(ref idCoefficients, -1);
		name = String.Empty;
	}
}
