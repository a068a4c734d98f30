using UnityEngine;

/// <summary>
/// A step script for -testscript AutomationTrainTroops: the steps of a player who trains troops, run one after
/// another by AutomationStateMachine and pressed through AutomationGUI's buttons. At home it selects a barracks,
/// opens its train window, queues the troop named by -troop (soldier when absent), finishes the training, closes the
/// window, plays the troop's attack sound and opens the battle window. Each step is written to the automation log;
/// a step that is not possible yet is tried again a while, and the game quits after the last step or a failed one.
/// </summary>
public class AutomationTrainTroops : AutomationStateMachine
{
	// Tries of one step before it counts as failed; with the frame skips below about ten seconds.
	private const int MAX_TRIES = 60;
	private const int FRAME_SKIPS = 10;

	private enum Step
	{
		WaitForHome,
		SelectBarracks,
		OpenTrainWin,
		QueueTroop,
		FinishTraining,
		CloseTrainWin,
		PlayTroopSound,
		OpenBattleWin,
		Done
	}

	private string m_troop;
	private int m_tries;
	private CanDoDelegate m_isAtHome = delegate() { return Main.GetInstance().IsAtPeacefulHome() && !GlobalVars.isLoadingPlayer; };

	public override void InitializeStates()
	{
		m_troop = AutomationMaster.GetParamValue("troop");
		if (m_troop == string.Empty)
		{
			m_troop = "soldier";
		}

		AddState((int)Step.WaitForHome, new delStateEvent(() => Result(m_isAtHome())));
		AddState((int)Step.SelectBarracks, new delStateEvent(() => Result(AutomationGUI.SelectABarracks())));
		AddState((int)Step.OpenTrainWin, new delStateEvent(() => Result(AutomationGUI.OpenTroopTrainingWin())));
		AddState((int)Step.QueueTroop, new delStateEvent(() => Result(AutomationGUI.QueueTroopType(m_troop) >= 0)));
		AddState((int)Step.FinishTraining, new delStateEvent(() => Result(AutomationGUI.FinishTroopTraining())));
		AddState((int)Step.CloseTrainWin, new delStateEvent(() =>
		{
			AutomationGUI.CloseTrainWin();
			return Result(!IsOpen("TrainTroopsWin"));
		}));
		AddState((int)Step.PlayTroopSound, new delStateEvent(() =>
		{
			AudioTester.TestAudioClip(Tag.GetTagFromString(m_troop), 1, AudioClipAction.Attack, 3);
			return Result(true);
		}));
		AddState((int)Step.OpenBattleWin, new delStateEvent(() => Result(AutomationGUI.OpenBattleWin())));

		SetState((int)Step.WaitForHome);
		FrameSkips = FRAME_SKIPS;
	}

	private void Start()
	{
		AutomationMaster.LogLine("AutomationTrainTroops started, troop " + m_troop, DBG.LogSeverity.INFO);
	}

	private void Awake()
	{
		InitializeStates();
	}

	private void Update()
	{
		StateExecuteResult result = UpdateAutomation();
		if (!result.m_wasExecuted)
		{
			return;
		}

		Step step = (Step)LastState;
		if (result.m_success)
		{
			AutomationMaster.LogLine("Step " + step + " done, " + StepCounter + " to go", DBG.LogSeverity.INFO);
			Step next = step + 1;
			if (next == Step.Done)
			{
				AutomationMaster.LogLine("AutomationTrainTroops passed", DBG.LogSeverity.INFO);
				Application.Quit();
				enabled = false;
				return;
			}
			SetState((int)next);
		}
		else if (!RepeatLastState())
		{
			AutomationMaster.LogLine("Step " + step + " failed after " + MAX_TRIES + " tries", DBG.LogSeverity.ERROR);
			Application.Quit();
			enabled = false;
		}
	}

	// A step that is not possible yet asks to be repeated until it has had its tries.
	private StateExecuteResult Result(bool success)
	{
		StateExecuteResult result = new StateExecuteResult();
		result.m_success = success;
		result.m_bailOnFail = true;
		result.m_stepsRemaining = (int)Step.Done - CurrentState - 1;
		if (success)
		{
			m_tries = 0;
		}
		else
		{
			m_tries++;
			result.m_shouldRepeatStep = m_tries < MAX_TRIES;
			result.m_maxRetries = 1;
		}
		return result;
	}

	private static bool IsOpen(string windowName)
	{
		GameObject window = GameObject.Find(windowName);
		return window != null && window.activeInHierarchy;
	}
}
