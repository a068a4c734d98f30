/*
 * Builds the chat message records that the IMessage wrappers carry. Each static factory creates a
 * fresh CoreMessage header for the sending player and fills in the wrapper's display fields. All
 * three factories set the header's id, sender, room, time and type the same way; only the type tag
 * and the wrapper-specific fields differ.
 */
using UnityEngine;

public class CoreMessage
{
    public enum Type
    {
        STANDARD,
        TROOP_REQUEST,
        REPLAY,
        SPEED_UP_REQUEST,

        JOIN_REQUEST,
        JOIN_MESSAGE,
        LEFT_MESSAGE,
        KICKED_MESSAGE,
        PROMOTE_MESSAGE,
        DEMOTE_MESSAGE,
        JOIN_ACCEPTED,
        NONE

    }

    /// <summary>
    /// The wrappers hash and compare on this value. The factories build it from the sender's player
    /// id followed by the time, each in default string formatting, so player 42 at time 1500.5
    /// gives "421500.5".
    /// </summary>
    public string id;
    public Type type;

    //roomID
    public int roomId;
    public double time;

    /// <summary>
    /// Sender's player id. The request wrappers compare it with the local player's id to hide the
    /// donate button on the sender's own requests.
    /// </summary>
    public int messangerId;

    public string language;

    public static StandardMessage CreateStandardMessage(PlayerModel pm, double time, string message)
    {
        StandardMessage newMsg = new StandardMessage();
        newMsg.message = new CoreMessage();
        newMsg.message.id = pm.id.id.ToString() + time.ToString();
        newMsg.message.messangerId = pm.id.id;
        newMsg.message.roomId = pm.GetClanId();
        newMsg.message.time = time;
        newMsg.message.type = CoreMessage.Type.STANDARD;
        newMsg.messageString = message;
        // The display name is the league icon string, a space, then the player's name.
        newMsg.messangerName = pm.GetLeagueIcon() + " " + pm.id.name;
        return newMsg;
    }

    public static TroopRequestMessage CreateTroopRequestMessage(PlayerModel pm, double time, int capacity)
    {
        TroopRequestMessage newMsg = new TroopRequestMessage();
        newMsg.message = new CoreMessage();
        newMsg.message.id = pm.id.id.ToString() + time.ToString();
        newMsg.message.messangerId = pm.id.id;
        newMsg.message.roomId = pm.GetClanId();
        newMsg.message.time = time;
        newMsg.message.type = CoreMessage.Type.TROOP_REQUEST;
        newMsg.capacity = capacity;
        // Fixed English text, which TroopRequestMessage.Init later replaces with a localized
        // string.
        newMsg.messageString = "Send me some troops!";
        newMsg.messangerName = pm.GetLeagueIcon() + " " + pm.id.name;
        return newMsg;
    }

    public static SpeedUpRequestMessage CreateSpeedUpRequestMessage(PlayerModel pm, double time, EntityController ec, int capacity)
    {
        SpeedUpRequestMessage newMsg = new SpeedUpRequestMessage();
        newMsg.message = new CoreMessage();
        newMsg.message.id = pm.id.id.ToString() + time.ToString();
        newMsg.message.messangerId = pm.id.id;
        newMsg.message.roomId = pm.GetClanId();
        newMsg.message.time = time;
        newMsg.message.type = CoreMessage.Type.SPEED_UP_REQUEST;
        newMsg.capacity = capacity;
        newMsg.uniqueEntityId = ec.uniqueId;
        string msg = "Help me upgrade my " + ec.GetDisplayName();
        // The wonder tag is tested first, so an entity tagged both wonder and expansion gets the
        // "work on" text. Any other entity keeps the "upgrade" text.
        if (ec.GetTagComponent().HasTag(TagEnum.wonder))
        {
            msg = "Help me work on my " + ec.GetDisplayName();
        }
        else if (ec.GetTagComponent().HasTag(TagEnum.expansion))
        {
            msg = "Help me clear a " + ec.GetDisplayName();
        }
        newMsg.messageString = msg;
        newMsg.messangerName = pm.GetLeagueIcon() + " " + pm.id.name;
        return newMsg;
    }
}
