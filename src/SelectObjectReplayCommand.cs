/*
 * Replay command that records which deployed troop was selected, by its deployment count, and on
 * Execute selects that troop again through the input handler. GetSaveObject and LoadObject
 * round-trip the count through a dictionary tagged with TYPE.
 */
using System.Collections.Generic;

public class SelectObjectReplayCommand : IReplayCommand
{
    public const string TYPE = "SelectObjectReplayCommand";
    public int deployedTroopCount;
    
    public SelectObjectReplayCommand()
    {
    }
    
    public void SetPlayerModel(PlayerModel pm)
    {
    }

    public void Execute()
    {
        Main.GetInstance().inputHandler.DoSelect(Main.GetInstance().battleMgr.GetDeployedTroopByCount(deployedTroopCount), false);
    }

    public object GetSaveObject()
    {
        Dictionary<string, object> dict = new Dictionary<string, object>();
        dict["deployedTroopCount"] = deployedTroopCount;
        // The type tag sits beside the data so a saved command can be matched back to this class
        // by TYPE.
        dict["type"] = TYPE;
        return dict;
    }

    public void LoadObject(object _data)
    {
        Dictionary<string, object> data = _data as Dictionary<string, object>;
        // The value must be a boxed int; a long or double throws InvalidCastException on unboxing,
        // and null data throws NullReferenceException.
        deployedTroopCount = (int)data["deployedTroopCount"];
    }
}
