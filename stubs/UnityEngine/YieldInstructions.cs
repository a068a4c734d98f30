// Stand-in for the engine's yield instructions and Coroutine handle. Contract: the coroutine runner keeps a
// coroutine waiting while the yielded instruction's internal virtual keepWaiting is true (WWW, AsyncOperation override it).
using System.Collections;

namespace UnityEngine
{
	public class YieldInstruction
	{
		internal virtual bool keepWaiting { get { return false; } }
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal float m_Seconds;
		public WaitForSeconds(float seconds) { m_Seconds = seconds; }
	}

	public sealed class WaitForEndOfFrame : YieldInstruction { }

	public sealed class WaitForFixedUpdate : YieldInstruction { }

	public sealed class Coroutine : YieldInstruction
	{
		internal IEnumerator m_Routine;
		internal MonoBehaviour m_Owner;
		internal string m_Name;       // set when started by method name, for StopCoroutine(string)
		internal int m_Pass;          // Engine pass of the last step, for WaitForFixedUpdate/WaitForEndOfFrame
		internal bool m_Done;
		internal object m_Wait;       // what the routine last yielded
		internal float m_WaitUntil;   // Time.time to resume at, for WaitForSeconds
		internal int m_Frame;         // frame of the last step, so a routine steps at most once a phase per frame
		internal Coroutine(IEnumerator routine, MonoBehaviour owner) { m_Routine = routine; m_Owner = owner; }
		internal override bool keepWaiting { get { return !m_Done; } }
	}

	public class AsyncOperation : YieldInstruction
	{
		internal bool m_Done = true;
		internal override bool keepWaiting { get { return !m_Done; } }
	}
}
