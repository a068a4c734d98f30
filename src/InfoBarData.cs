using UnityEngine;

//these get passed to server (needs to be json)
public struct InfoBarData {
	public string title;
	public string subtitle;
	/// <summary>
	/// Flags are bytes rather than bools; zero stands for false.
	/// </summary>
	public byte negativeChange;
	public byte hideChange;
	public string changedAmount;
	public float max;
	public float current;
	public float next;
	public string spriteId;
}
