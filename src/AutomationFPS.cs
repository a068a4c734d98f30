/*
 * Measures frame pacing while a replay battle plays, writes the results to log files, then quits
 * the application. Start reads the two required test parameters and quits at once if either is
 * empty. It then deletes the old log, sets a fourfold time scale and a 30 fps target, and starts
 * the replay once its data blob has loaded. Update runs a wall-clock watchdog and ignores frames
 * until the replay's attack begins. During battle it sums frame overshoot and counts dropped
 * frames, and once the battle flag clears it writes three logs and quits.
 */
using UnityEngine;
using System.IO;
using System.Collections.Generic;
using System;

public class AutomationFPS : MonoBehaviour {

	/// <summary>
	/// Compared against DateTime.Now, so the limit is wall-clock time and the fourfold time scale
	/// does not shorten it.
	/// </summary>
	const int TIMEOUTMS = 5*60*1000; //milliseconds
	private Dictionary<string, string> m_paramsMap;
	Replay m_replay;

	float m_fpsDelta;
	int m_totalFrames;
	int m_droppedFrames;
	DateTime m_startTime;

	//Required params of test
	private enum RequiredParams {
		fpslogfile,
		replaytouse
	}

	// Use this for initialization
	void Start () {
		InitRequiredParams();
		if(!CheckParams()){
			Application.Quit ();
			return;
		}

		RemoveOldLog();
		
		m_fpsDelta = 0;

		DBG.Log("FPS automation rolling");
		Time.timeScale = 4;
		Application.targetFrameRate = 30;
		QualitySettings.vSyncCount = 0;

		m_replay = new Replay();
		m_replay.m_replayUrl = m_paramsMap[RequiredParams.replaytouse.ToString()];
		m_replay.LoadDataBlob(()=>{
			Main.GetInstance().StartReplay(m_replay, null);
		});
		m_startTime = DateTime.Now;
	}

	void Update(){
		//overall test watchdog, checked while loading too
		if((DateTime.Now - m_startTime).TotalMilliseconds > TIMEOUTMS){
			AutomationMaster.LogLine("Timedout perf automation", DBG.LogSeverity.INFO);
			Application.Quit ();
		}
		// Nothing is recorded until the replay attack starts.
		if(GlobalVars.isLoadingPlayer || !m_replay.HasAttackStarted()) {
			return;
		}

		//Record frames only in battles
		if(Main.GetInstance().IsInReplay() && GlobalVars.isInBattle){
			// Overshoot past the 1/30 s frame budget. A 0.05 s frame adds about 0.0167, and faster
			// frames subtract, so the sum is a net drift rather than a total of slow frames.
			float deltaChange = Time.deltaTime - 1f/Application.targetFrameRate;
			m_fpsDelta+=deltaChange;
			// A frame counts as dropped only when it overshoots by more than half a budget, 1/60
			// s. A 0.06 s frame overshoots by about 0.027 and counts.
			if(deltaChange > 1f/(Application.targetFrameRate*2)){
				m_droppedFrames++;
			}
			m_totalFrames++;
		}
		if(!GlobalVars.isInBattle){
			WriteLog();
			Application.Quit();
		}
	}

	void WriteLog(){
		StreamWriter writer = new StreamWriter(m_paramsMap[RequiredParams.fpslogfile.ToString()]);
		writer.WriteLine("YVALUE=" + m_fpsDelta);
		writer.Close();
		
		writer = new StreamWriter("totalframes_" + m_paramsMap[RequiredParams.fpslogfile.ToString()]);
		writer.WriteLine("YVALUE=" + m_totalFrames);
		writer.Close();
		
		writer = new StreamWriter("droppedframes_" + m_paramsMap[RequiredParams.fpslogfile.ToString()]);
		writer.WriteLine("YVALUE=" + m_droppedFrames);
		writer.Close();
	}
	private void RemoveOldLog(){
		string filePath = m_paramsMap[RequiredParams.fpslogfile.ToString()];
		if(File.Exists(filePath)){
			File.Delete(filePath);
		}
	}

	private void InitRequiredParams(){
		m_paramsMap = new Dictionary<string, string>();
		foreach(string p in Enum.GetNames(typeof(RequiredParams))){
			m_paramsMap.Add(p, string.Empty);
		}
	}

	private bool CheckParams(){
		bool allParamsPresent = true;
		foreach(string p in Enum.GetNames(typeof(RequiredParams))){
			string paramVal = AutomationMaster.GetParamValue(p);
			DBG.Log("Param value: " + paramVal);
			m_paramsMap[p] = paramVal;
			if(paramVal == string.Empty){
				allParamsPresent = false;
			}
		}
		return allParamsPresent;
	}


}
