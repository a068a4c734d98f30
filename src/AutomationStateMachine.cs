using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs numbered step delegates, at most one per frame gap, tracking retries and the last step run.
/// </summary>
public abstract class AutomationStateMachine : MonoBehaviour
{
	//The States && State functions
	public delegate StateExecuteResult delStateEvent();

	/// <summary>
	/// m_wasExecuted is set by the machine, not the step; a default result means no step ran this
	/// call.
	/// </summary>
	public struct StateExecuteResult
	{
		public bool m_success;
		public bool m_wasExecuted;
		public bool m_shouldRepeatStep;
		public bool m_bailOnFail;
		public int m_maxRetries;
		public int m_stepsRemaining;
	}
	//END States

	protected int LastFrame
	{
		get
		{
			return m_lastFrame;
		}
	}

	protected int FrameSkips
	{
		set
		{
			m_inputFrameSkips = value;
		}
	}

	protected int CurrentState
	{
		get
		{
			return m_currentState;
		}
	}

	protected int StepCounter
	{
		get
		{
			return m_stepCounter;
		}
	}

	protected int LastState
	{
		get
		{
			return m_lastState;
		}
	}

	protected int RetriesLeft
	{
		get
		{
			return m_retriesRemaining;
		}
	}

	private int m_lastFrame;
	private int m_inputFrameSkips;
	private int m_currentState;
	private int m_stepCounter;
	private int m_lastState;
	private int m_retriesRemaining;

	public abstract void InitializeStates();

	//Dictionary of state delegates
	private Dictionary<int, System.Delegate> m_states = new Dictionary<int, System.Delegate>();

	public AutomationStateMachine()
	{
		m_states = new Dictionary<int, System.Delegate>();
		m_lastFrame = int.MinValue;
	}

	public void AddState(int state, System.Delegate func)
	{
		if (!m_states.ContainsKey(state))
		{
			m_states.Add(state, func);
		}
	}

	public void SetState(int state)
	{
		m_currentState = state;
	}

	public StateExecuteResult ExecuteCurrentState()
	{
		StateExecuteResult result = new StateExecuteResult();
		System.Delegate func;

		if (m_states != null)
		{
			//Execute the selected state and return the result
			if (m_states.TryGetValue(m_currentState, out func))
			{
				result = (StateExecuteResult)func.DynamicInvoke();
				result.m_wasExecuted = true;

				//If we succeeded, clear the retries and record the remaining steps
				//If we need to repeat, set the maximum retry count until we can assume that the state has failed
				if (result.m_success)
				{
					// Success clears retries and takes the step's reported remaining count as the
					// new step counter.
					m_retriesRemaining = 0;
					m_stepCounter = result.m_stepsRemaining;
				}
				else if (result.m_shouldRepeatStep)
				{
					// The retry budget is reset to m_maxRetries on each failed run that asks for a
					// repeat, so a step that always asks again is not bounded by it.
					m_retriesRemaining = result.m_maxRetries;
				}
			}
		}

		return result;
	}

	//Allows us to repeat the last state executed if automation so believes that would be a good idea
	public bool RepeatLastState()
	{
		bool wasRepeated = false;

		// Retries go back to m_lastState, which UpdateAutomation sets after each run, not to
		// whatever SetState chose since.
		if (m_retriesRemaining > 0)
		{
			m_currentState = m_lastState;
			m_retriesRemaining--;
			wasRepeated = true;
		}

		return wasRepeated;
	}

	public StateExecuteResult UpdateAutomation()
	{
		StateExecuteResult result = new StateExecuteResult();

		int currentFrame = Time.frameCount;
		if (m_lastFrame == int.MinValue)
		{
			m_lastFrame = currentFrame - 1;
		}
		// A step runs only when more than m_inputFrameSkips frames have passed since the last run;
		// with skips 0 it runs every frame.
		if (Time.frameCount > (m_inputFrameSkips + m_lastFrame))
		{
			//Do the actual work
			result = ExecuteCurrentState();
			m_lastState = m_currentState;
			m_lastFrame = currentFrame;
		}

		return result;
	}
}
