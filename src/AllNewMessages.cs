using System.Collections.Generic;

/// <summary>
/// One chat poll result: the new messages, oldest first, and the raw fulfilment arrays (this
/// player's fulfilments, updates and deletions). Missing arrays become empty ones, so callers can
/// loop over them.
/// </summary>
public class AllNewMessages
{
	public List<IMessage> messages;
	public object[] myFulfillments;
	public object[] fulfillmentUpdates;
	public object[] fulfillmentDeletions;

	public AllNewMessages(List<IMessage> messages, object[] myFulfillments, object[] fulfillmentUpdates, object[] fulfillmentDeletions)
	{
		this.messages = messages != null ? messages : new List<IMessage>();
		this.myFulfillments = myFulfillments != null ? myFulfillments : new object[0];
		this.fulfillmentUpdates = fulfillmentUpdates != null ? fulfillmentUpdates : new object[0];
		this.fulfillmentDeletions = fulfillmentDeletions != null ? fulfillmentDeletions : new object[0];
	}
}
