/*
 * Shows queued debug text one message at a time on the shared debug label. Each Add method
 * enqueues a message and calls Play, which dequeues only when nothing is showing. Show sets the
 * colour, waits showTime, then fades the label's alpha to zero over transitionTime; on completion
 * it clears the playing flag, hides the label if the queue is empty, and plays the next message.
 */
using System.Collections.Generic;
using Holoville.HOTween;
using Holoville.HOTween.Core;
using Holoville.HOTween.Plugins.Core;
using Holoville.HOTween.Ease;
using UnityEngine;

public class DebugMessage {

	static bool m_isPlaying;

	class MessageData
	{
		public string msg;
		public float showTime;
		public float transitionTime;
		public bool isError;
	}
	static Queue<MessageData> m_messages = new Queue<MessageData>();
	
	/// <summary>
	/// Constructing an instance only resets the shared static playing flag; all state is static.
	/// </summary>
	public DebugMessage()
	{
        m_isPlaying = false;
	}
	
	public static void Add(string message)
	{
		MessageData messageData = new MessageData();
		messageData.msg = message;
		messageData.showTime = 3f;
		messageData.transitionTime = 1f;
		messageData.isError = false;
		m_messages.Enqueue(messageData);
		
		Play();
	}

	public static void AddError(string message)
	{
		MessageData messageData = new MessageData();
		messageData.msg = message;
		messageData.showTime = 3f;
		messageData.transitionTime = 1f;
		messageData.isError = true;
		m_messages.Enqueue(messageData);
		
		Play();
	}
	
	/// <summary>
	/// isError keeps its default of false, so timed messages use the normal colour.
	/// </summary>
	public static void AddTimed(string message, float showTime, float transitionTime)
	{
		MessageData messageData = new MessageData();
		messageData.msg = message;
		messageData.showTime = showTime;
		messageData.transitionTime = transitionTime;
		
		m_messages.Enqueue(messageData);
		
		Play();
	}

	public static void ClearAll()
	{
		GameObject label = WinMgr.GetInstance().debugMessageWin;
		
		if(label != null)
		{
			TweenHandles handles = label.GetComponent<TweenHandles>();
			// Stops tweens on the label's TweenHandles, then hides the label; the queue and flag
			// are reset afterward.
			HOTween.Kill(handles);

			NGUITools.SetActive(label, false);
		}

		m_messages.Clear();
		m_isPlaying = false;
	}
	
	public static void CheckClear()
	{
		if(!m_isPlaying && m_messages.Count == 0)
		{
			ClearAll();
		}
	}
	
	private static void Play()
	{
		if(!m_isPlaying && m_messages.Count > 0)
		{
			MessageData data = m_messages.Dequeue();
			Show(data);
		}
	}
	
	private static void Show(MessageData message)
	{
		// Set before the tween starts, so Add calls made while a message is visible only queue.
		m_isPlaying = true;
		
		GameObject label = WinMgr.GetInstance().debugMessageWin;
		UILabel labelComponent = label.GetComponent<UILabel>();
		NGUITools.SetActive(label, true);
		
		label.AddComponent("TweenHandles");
		
		labelComponent.text = message.msg;
		
		if(message.isError)
		{
			labelComponent.color = Color.red;
		}
		else
		{
			labelComponent.color = Color.magenta;
		}
		
		Sequence sequence = new Sequence(new SequenceParms()
			.OnComplete(delegate() {
			m_isPlaying = false;
			CheckClear();
			Play();
		}));
		
		sequence.AppendInterval(message.showTime);
		sequence.Append(HOTween.To(label.GetComponent<TweenHandles>(), 
								   message.transitionTime, new TweenParms()
				.Prop(TweenHandles.ALPHA_UILABEL, 0f)));
		sequence.Play();
	}
}
