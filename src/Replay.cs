/*
 * Holds one battle replay. Its metadata is saved and loaded as a dictionary tagged with
 * REPLAY_VERSION, and its command data is fetched separately from the server by LoadDataBlob.
 * StartPlayback takes the command list and their fixed-update times. Tick is then called with the
 * current fixed-update count: it runs each command scheduled for exactly that count and ends the
 * replay once the count passes the last command time.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

public class Replay
{
  /// <summary>
  /// Written as VER on save. LoadObject reads player ids only when VER is above 1 and the replay
  /// URL only when it is above 2, so a record with VER 2 loads ids but not the URL.
  /// </summary>
  public static int REPLAY_VERSION = 4;

  private int m_version = REPLAY_VERSION - 1;
  private int m_replayId = 0; //m_replayId generated dynamically from user names and time created

  public double timeCreated;
  public PlayerID attacker;
  public PlayerID defender;
  public int startingRandomSeed;

  public ReplaySummary summary;
  public ReplayData data;

  public string m_replayUrl;

  private List<int> m_playbackCommandTimes;
  private List<IReplayCommand> m_playbackCommands;
  private Action<IReplayCommand> m_ExecuteCommand;

  private bool m_isInPlayback;
  private int m_lastIdx;
  private bool m_hasAttackStarted;
  private int m_lastCommandTime;
  private bool m_battleHasNoCommands;

  public Replay()
  {
    this.summary = new ReplaySummary();
    this.data = new ReplayData();
    this.m_lastIdx = 0;
    this.attacker = new PlayerID();
    this.defender = new PlayerID();
    this.m_hasAttackStarted = false;
  }

  public void InitializeForPlayback(Action OnComplete)
  {
    this.LoadDataBlob(
      () =>
      {
        OnComplete.Invoke();
      }
    );
  }

  public void LoadObject(Dictionary<string, object> data)
  {
    this.m_replayId = (int)data["m_replayId"];
    this.attacker.name = data["attackerName"] as string;
    this.defender.name = data["defenderName"] as string;
    this.timeCreated = (double)data["timeCreated"];

    if (data.ContainsKey("startingRandomSeed"))
    {
      // Converted rather than cast, so any numeric type stored for the seed is accepted; without
      // the key, the seed keeps its previous value.
      this.startingRandomSeed = Convert.ToInt32(data["startingRandomSeed"]);
    }

    this.summary.LoadObject(data["summary"] as Dictionary<string, object>);

    if (data.ContainsKey("VER"))
    {
      this.m_version = (int)data["VER"];

      if (this.m_version > 1)
      {
        this.attacker.id = (int)data["attackerId"];
        this.defender.id = (int)data["defenderId"];
      }

      if (this.m_version > 2)
      {
        this.m_replayUrl = (string)data["replayUrl"];
      }
    }
  }

  public object GetSaveObject()
  {
    Dictionary<string, object> obj = new Dictionary<string, object>();

    obj["m_replayId"] = this.m_replayId;
    obj["attackerName"] = this.attacker.name;
    obj["defenderName"] = this.defender.name;
    obj["timeCreated"] = this.timeCreated;
    obj["summary"] = this.summary.GetSaveObject();
    obj["VER"] = REPLAY_VERSION;
    obj["attackerId"] = this.attacker.id;
    obj["defenderId"] = this.defender.id;
    obj["replayUrl"] = this.m_replayUrl;
    obj["startingRandomSeed"] = this.startingRandomSeed;

    return obj;
  }

  public void LoadDataBlob(Action OnComplete)
  {
    Main.GetInstance().GetServer().GetReplayDataBlob(this, (ReplayData dataBlob) =>
    {
      this.data = dataBlob;
      OnComplete.Invoke();
    });
  }

  public void CreateUniqueId()
  {
    string combinedString = this.attacker.name + this.defender.name + this.timeCreated.ToString() + Util.RandomFloatBetween(0, 1).ToString();
    this.m_replayId = combinedString.GetHashCode();
  }

  public int GetUniqueId()
  {
    // Zero marks an id that neither CreateUniqueId nor LoadObject has set.
    if (this.m_replayId == 0)
    {
      throw new Exception("Trying to get before create or load");
    }
    else
    {
      return this.m_replayId;
    }
  }

  public bool HasAttackStarted()
  {
    return this.m_hasAttackStarted;
  }

  public void StartPlayback()
  {
    this.m_playbackCommands = this.data.GetCommands();
    this.m_playbackCommandTimes = this.data.GetCommandTimes();
    this.m_isInPlayback = true;
    // With no command times, the last command time is 0.
    this.m_lastCommandTime = this.m_playbackCommandTimes.Count > 0 ? this.m_playbackCommandTimes[this.m_playbackCommandTimes.Count - 1] : 0;
    this.m_lastIdx = 0;

    double time = this.data.GetReplayStartTime();

    Main.GetInstance().SetReplayStartTime(time);

    // Caused by client in battle when the server is not. Defending client will have 0 command for the replay
    if (this.m_playbackCommands.Count <= 1)
    {
      this.m_battleHasNoCommands = true;
    }
  }

  public void Tick(int fixedUpdateCount)
  {
    bool wasCommandExecuted = false;

    if (this.m_isInPlayback)
    {
      // Scans from m_lastIdx and stops at the first later time, so command times are read in
      // ascending order, and a time already behind the count is passed over rather than run. With
      // times 5, 5, 9: at count 5 both commands run and m_lastIdx becomes 2; at 9 the third runs;
      // at 10 nothing runs and 10 exceeds 9, so the replay ends.
      for (int i = this.m_lastIdx; i < this.m_playbackCommandTimes.Count; ++i)
      {
        if (this.m_playbackCommandTimes[i] > fixedUpdateCount)
        {
          this.m_lastIdx = i;
          break;
        }
        else if (this.m_playbackCommandTimes[i] == fixedUpdateCount)
        {
          this.m_playbackCommands[i].Execute();
          this.m_hasAttackStarted = true;
          wasCommandExecuted = true;
        }
      }
    }

    if (this.m_battleHasNoCommands)
    {
      Main.GetInstance().GoHomeFromBattle();
    }

    if (!wasCommandExecuted && fixedUpdateCount > this.m_lastCommandTime)
    {
      this.m_isInPlayback = false;
      Main.GetInstance().battleMgr.EndReplay();
    }
  }
}
