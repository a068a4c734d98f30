/*
 * Holds a replay command's type; GetSaveObjectList turns a list of commands into their save
 * objects, keeping their order.
 */
using System.Collections.Generic;
using UnityEngine;

public class ReplayCommand
{
  public ReplayCommandType type;

  public ReplayCommand()
  {
  }

  public object GetSaveObject()
  {
    return this;
  }

  public static List<object> GetSaveObjectList(List<IReplayCommand> commands)
  {
    List<object> objList = new List<object>();

    foreach (IReplayCommand command in commands)
    {
      objList.Add(command.GetSaveObject());
    }

    return objList;
  }
}
