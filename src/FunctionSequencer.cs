/*
 * Runs a list of Action callbacks one after another, wrapping back to the first when repeat is on.
 * Go calls the current action. With a positive minTimeBetweenCalls, a coroutine then advances the
 * index, waits that long, calls the next action and restarts itself. With zero, the caller must
 * call functionComplete after each action, and the next action runs after a zero-second wait.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

public class FunctionSequencer : MonoBehaviour
{
	private ArrayList m_actions = new ArrayList();
	private int m_currentActionIdx;
	
	private bool m_repeat = true;
	private bool m_enabled;
	private float m_minTimeBetweenCalls;

	public void init() {}
	
	public void init(bool repeat)
	{
		m_repeat = repeat;
	}
	
	public void init(bool repeat, bool waitForComplete, float minTimeBetweenCalls)
	{
		m_repeat = repeat;
		m_minTimeBetweenCalls = minTimeBetweenCalls;
	}
	
	void Update () {}
	
	public void addFunction(Action action)
	{
		m_actions.Add(action);
	}
	
	public void functionComplete()
	{
		StartCoroutine("functionCompleteCoroutine");
	}
	
	private IEnumerator functionCompleteCoroutine()
	{
		m_currentActionIdx++;
				
		// Past the last action the index wraps to 0. Without repeat the sequencer disables itself,
		// so the next Go starts again from the first action.
		if(m_currentActionIdx > m_actions.Count-1)
		{
				m_currentActionIdx = 0;
				
			if(!m_repeat)
			{
				m_enabled = false;
			}
		}
		
		if(m_enabled)
		{
			if(m_minTimeBetweenCalls > 0)
			{
				yield return new WaitForSeconds(m_minTimeBetweenCalls);
				(m_actions[m_currentActionIdx] as Action)();
				StartCoroutine("functionCompleteCoroutine");
			}
			else
			{
				yield return new WaitForSeconds(0); // wait until the end of the current frame to run again
				(m_actions[m_currentActionIdx] as Action)();
			}
		}
	}
	
	public void Go() 
	{
		// An empty list makes Go do nothing, and a sequencer that is already enabled is not
		// restarted.
		if(m_actions.Count <= m_currentActionIdx)
		{
			return;
		}
		
		if(!m_enabled)
		{
			m_enabled = true;
			(m_actions[m_currentActionIdx] as Action)();
			
			if(m_minTimeBetweenCalls > 0)
			{
				StartCoroutine("functionCompleteCoroutine");
			}
		}
	}
	
	public void Stop() 
	{
		m_enabled = false;
		StopCoroutine("functionCompleteCoroutine");
	}
}
