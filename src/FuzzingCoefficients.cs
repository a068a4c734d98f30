/// <summary>
/// Holds one signed int and two unsigned xor values as a set.
/// </summary>
public struct FuzzingCoefficients {
	public int random;
	public uint xor1;
	public uint xor2;
}
