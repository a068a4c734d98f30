/// <summary>
/// Load-funnel steps reported through LoadStepEvent.PassStep as "step_N". Main passes the other
/// steps as plain numbers: 1 at login detection, 4 after login, 5 when the simulation is ready.
/// </summary>
public enum LoadStep
{
	WinReady = 2,
}
