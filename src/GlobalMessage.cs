/*
 * A static on-screen message stack and age-up banner, built on NGUI labels and HOTween sequences.
 * Add puts a message in a queue of up to five distinct lines and joins them into one text. It then
 * either restarts the running fade with the new text or starts one. The fade shows the text for
 * showTime, fades the label's alpha, and then ClearAll hides the label and empties the queue.
 * AgeUp clears the messages and shows the banner with its own timings. While the banner shows, Add
 * only queues, and ClearAging plays the queued text once the banner ends.
 */
using System.Collections.Generic;
using UnityEngine;
using Holoville.HOTween;

public class GlobalMessage 
{
	class MessageData
	{ 
		public string msg;
		/// <summary>
		/// Times are in seconds.
		/// </summary>
		public float showTime = 2.5f;
		public float transitionTime = 0.33f;
		public float ageShowTime = 6.0f;
		public float ageTransitionTime = 0.33f;
	}

	/// <summary>
	/// When the queue grows past this, the oldest line is dropped.
	/// </summary>
	const int MAX_MESSAGES = 5;
	
	static MessageData m_message = null;
	static MessageData m_age_message;
	
	static bool m_aging;
	/// <summary>
	/// True from Play until ClearAll, so Show is not started a second time while a fade runs.
	/// </summary>
	static bool m_isPlaying;

	static Sequence m_sequence;

	static List<string> m_messageQueue;
	
	public static void Add(string message)
	{
		// Error messages play the error sound and stop the UI click sound.
		if (message.Contains(UIMarkup.errorColor))
		{

			AudioMgr.Play(TagEnum.global_message_error);
			AudioMgr.Stop(TagEnum.ui_click);
		}
		if (m_messageQueue == null)
		{
			m_messageQueue = new List<string>();
		}
		if (m_message == null)
		{
			m_message = new MessageData();
		}
		// "[-]" ends the colour markup so one line's colour does not run into the next, and the
		// newline stacks the lines.
		string msg = message + "[-]\n";
		// A line identical to one already queued is not added again.
		if (m_messageQueue.Count < 1 || !m_messageQueue.Contains(msg))
		{
			m_messageQueue.Add(msg);	
		}
		// For example, adding a sixth distinct message removes the first one, leaving five.
		if (m_messageQueue.Count > MAX_MESSAGES)
		{
			m_messageQueue.RemoveAt(0);
		}
		m_message.msg = string.Empty;
		foreach (string s in m_messageQueue)
		{
			m_message.msg += s;
		}
		// While a fade is running, restarting it gives the combined text the full showTime again.
		if (m_sequence != null && m_isPlaying)
		{
			m_sequence.Restart();
			GameObject go = WinMgr.GetInstance().globalMessageWin;
			UILabel label = go.GetComponent<UILabel>();
			label.text = m_message.msg;
		}
		// While the age banner is up, the message is only queued; ClearAging plays it afterwards.
		if(!m_aging)
		{
			Play();		
		}
	}
	
	static void Play()
	{
		if (!m_isPlaying)
		{
			m_isPlaying = true;
			Show(m_message);
		}
	}
	
	static void Show(MessageData message)
	{
		GameObject go = WinMgr.GetInstance().globalMessageWin;
		NGUITools.SetActive(go, true);
		
		UILabel label = go.GetComponent<UILabel>();
		label.text = message.msg;
		label.color = Color.white;
		
		// ClearAll runs when the fade finishes.
		m_sequence = new Sequence(new SequenceParms().OnComplete(ClearAll));
		m_sequence.AppendInterval(m_message.showTime);
		m_sequence.Append(HOTween.To(go.GetComponent<TweenHandles>(), message.transitionTime, new TweenParms().Prop(TweenHandles.ALPHA_UILABEL, 0.0f)));
		m_sequence.Play();
	}
	
	public static void ClearAll()
	{
		GameObject go = WinMgr.GetInstance().globalMessageWin;
		if (go != null)
		{
			HOTween.Kill(go.GetComponent<TweenHandles>());
			NGUITools.SetActive(go, false);
		}
		m_isPlaying = false;
		m_sequence = null;
		if (m_message != null)
		{
			m_message.msg = string.Empty;
			m_messageQueue.Clear();
		}
	}
	
	public static void AgeUp(int age)
	{
		// Ages of 1 or lower show no banner.
		if (age <= 1){ return; }
		// Any message on screen is cleared first and its tween killed, and m_sequence is then
		// replaced by the banner's sequence.
		ClearAll();
		GameObject go = WinMgr.GetInstance().ageUpWin;
		NGUITools.SetActive(go, true);
		
		if (m_age_message == null)
		{
			m_age_message = new MessageData();
		}
		m_age_message.msg = Age.GetAgeName(Main.GetInstance().pm.GetAge());
		m_aging = true;
		
		UILabel label = go.GetComponent<UILabel>();
		label.text = m_age_message.msg;
		label.color = Color.white;
		
		m_sequence = new Sequence(new SequenceParms().OnComplete(ClearAging));
		m_sequence.AppendInterval(m_age_message.ageShowTime);
		m_sequence.Append(HOTween.To(go.GetComponent<TweenHandles>(), m_age_message.ageTransitionTime, new TweenParms().Prop(TweenHandles.ALPHA_UILABEL, 0.0f)));
		m_sequence.Play();
	}
	
	public static void ClearAging()
	{
		GameObject go = WinMgr.GetInstance().ageUpWin;
		if (go != null)
		{
			HOTween.Kill(go.GetComponent<TweenHandles>());
			NGUITools.SetActive(go, false);
		}
		m_aging = false;
		m_age_message.msg = string.Empty;
		// Messages added while the banner was up are shown now.
		if (m_message != null && m_message.msg != string.Empty)
		{
			Play();
		}
	}
}
