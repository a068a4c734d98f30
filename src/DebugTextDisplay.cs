using UnityEngine;

public class DebugTextDisplay : MonoBehaviour
{
	public UILabel DebugLabel;
	
	/// <summary>
	/// Shared by all instances and reset by each Start.
	/// </summary>
	private static bool m_shown;
	
	// Holds a reference to the static label so the static functions can get to it.
	public static UILabel staticDebugLabel;
	
	/// <summary>
	/// Sets up the static reference.
	/// </summary>
	void Start()
	{
        m_shown = false;
        DebugLabel.enabled = false;
        // The static methods below fail until Start has assigned this label.
        staticDebugLabel = DebugLabel;
	}
	
	private void Update()
	{
	
	}


	/// <summary>
	/// Turn on and off the text display.
	/// </summary>
	public static void Toggle()
	{
        // Toggle only enables the label, while Show also activates its GameObject, so Toggle
        // cannot bring back a label that Show(false) deactivated.
        m_shown = !m_shown;
        staticDebugLabel.enabled = m_shown;
	}
	
	public static void Show (bool onOff)
	{		
		m_shown = onOff;
        staticDebugLabel.gameObject.SetActive(onOff);
        staticDebugLabel.enabled = m_shown;
	}


	public static void SetText(string text)
	{       
		staticDebugLabel.text = text;
	}

	public static void FireBubbleText(string message, EntityController ec)
	{		
		// Bubble text is fired only while the debug display is shown.
		if (m_shown)
		{
			BubbleText.Fire(message, ec);
		}
	}
	
}
