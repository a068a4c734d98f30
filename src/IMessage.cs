/*
 * Contract for chat messages, covering a display check, binding to a slot through Init with a
 * completion callback, reading and updating the message string, and teardown. Equality is over any
 * object, paired with a hash code.
 */
using System;
using UnityEngine;

public interface IMessage : IEquatable<object>
{
	bool ShouldBeShown();
	CoreMessage GetMessage();
	void Init(GameObject slotContainer, ChatSlotController slotController, Action<IMessage> OnComplete);
	void UpdateCompleteLabel();
	void UpdateMessageString(string message);
	string GetMessageString();
	void Destroy();
	void ReleaseSlotController();
	ChatSlotController GetSlotController();
	int GetHashCode();
}
