/*
 * Replay command that stores a move target for the selected object and, on Execute, passes it to
 * the input handler's MoveSelected. Only x and y are saved, and loading rebuilds z as 0.
 */
using System.Collections.Generic;
using UnityEngine;

public class SelectedObjectMoveReplayCommand : IReplayCommand
{
    public const string TYPE = "SelectedObjectMoveReplayCommand";
    public Vector3 movePosition;
    
    public SelectedObjectMoveReplayCommand()
    {
    }
    
    public void SetPlayerModel(PlayerModel pm)
    {
    }

    public void Execute()
    {
        Main.GetInstance().inputHandler.MoveSelected(movePosition);
    }

    public object GetSaveObject()
    {
        Dictionary<string, object> dict = new Dictionary<string, object>();
        dict["movePositionX"] = movePosition.x;
        dict["movePositionY"] = movePosition.y;
        dict["type"] = TYPE;
        return dict;
    }

    public void LoadObject(object _data)
    {
        Dictionary<string, object> data = _data as Dictionary<string, object>;
        // Unboxes to double and then narrows to float, so the saved values must arrive as boxed
        // doubles; a boxed float throws InvalidCastException here.
        movePosition = new Vector3((float)(double)data["movePositionX"], (float)(double)data["movePositionY"], 0);
    }
}
