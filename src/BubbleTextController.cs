/*
 * Exposes its inspector-assigned UILabel through the read-only Label property.
 */
using UnityEngine;

public class BubbleTextController : MonoBehaviour {
	[SerializeField]
	UILabel label;

	public UILabel Label {
		get { return label; }
	}
}
