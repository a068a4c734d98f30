/// <summary>
/// Node pairing an int priority and a uint key with an untyped payload.
/// </summary>
public struct PriorityTreeNode {
	public int priority;
	public uint key;
	public object data;
}
