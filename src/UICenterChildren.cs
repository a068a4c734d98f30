using UnityEngine;

/// <summary>
/// Center all children on to the parent.
/// </summary>

[ExecuteInEditMode]
public class UICenterChildren : MonoBehaviour
{
	//togglealeble repositioning
	//- useful for adjusting widgets during runtime such as inventory, when a item in the inventory is removed.
	public bool repositionNow = false;
	//choose direction in which to center
	public Direction direction = Direction.Both;
	//choose whether to check in updated or just start:
	//performance gain for doing it just once
	public bool everyFrame = true;

	void Start () { Recenter(); }
	void Update ()
	{
		// With everyFrame on, any one-off request is also served by the same frame's recenter.
		if (everyFrame) { Recenter(); }
		if (repositionNow) {
			repositionNow = false;
			Recenter();
		}
	}

	void Recenter()
	{
		if (direction != Direction.None) {
			//calculate position
			Bounds b = NGUIMath.CalculateAbsoluteWidgetBounds(transform);
			Vector3 center = b.center;
		
			//take direction in to account. Only the axis affected will get changed.
			if (direction == Direction.Horizontal || direction == Direction.Both) {
				// Translate uses each child's local axes by default, so the offset lines up only
				// when children are not rotated relative to the world.
				float x = transform.position.x - center.x;
				//simple translate all children
				foreach (Transform t in transform) {
					t.Translate(x,0,0);
				}
			}
			if (direction == Direction.Vertical || direction == Direction.Both) {
				float y = transform.position.y - center.y;
				//simple translate all children
				foreach (Transform t in transform) {
					t.Translate (0, y, 0);
				}
			}
		}
	}
	
	public enum Direction
	{
		None,
		Horizontal,
		Vertical,
		Both
	}
}
