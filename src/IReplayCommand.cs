using UnityEngine;

/* each command needs the save, load, and execute to function as expected. */
public interface IReplayCommand
{
    /// <summary>
    /// The save object has to load back through LoadObject into the same state.
    /// </summary>
    object GetSaveObject();
    void LoadObject(object data);
    void Execute();
    /// <summary>
    /// Set the player model before Execute.
    /// </summary>
    void SetPlayerModel(PlayerModel pm);
}

/// <summary>
/// TROOP_REQUEST is zero, so it is the default.
/// </summary>
public enum ReplayCommandType
{
    TROOP_REQUEST,
    TROOP_SPELL
}
