// Stand-in for the UI toolkit's UIButtonMessage: a view's button that, when clicked, sends functionName to the
// target object (or its own object), the way the game's views wire a button to a controller's public method.
using UnityEngine;

public class UIButtonMessage : MonoBehaviour
{
	public GameObject target;
	public string functionName;

	void OnClick()
	{
		if (enabled && !string.IsNullOrEmpty(functionName))
		{
			(target != null ? target : gameObject).SendMessage(functionName, gameObject, SendMessageOptions.DontRequireReceiver);
		}
	}
}
