/*
 * Shows a one-shot "move_to" arrow animation at a screen position. The constructor takes a sprite
 * from the factory, makes sure it carries a MovementArrow and lets Init place it. Once the
 * animation stops, Update hands the object back to the sprite pool.
 */
using UnityEngine;

public class MovementArrowAnimation{

	public MovementArrowAnimation (Vector2 screenPosition)
	{
		GameObject arrowSprite = GameObjectFactory.createSpriteByConfig("move_to");
		arrowSprite.SetActive(true);
		MovementArrow animArrow = arrowSprite.GetComponent<MovementArrow>();
		if (animArrow == null)
			animArrow = arrowSprite.AddComponent<MovementArrow> ();
		arrowSprite.GetComponent<tk2dAnimatedSprite>().Play();
		animArrow.Init(screenPosition);
	}
}

internal class MovementArrow: MonoBehaviour
{
	tk2dAnimatedSprite animation;

	public void Init(Vector2 screenPosition){

		// This is a non-interactive graphic
		gameObject.layer = LayerMask.NameToLayer(Main.COLLISION_LAYER_IGNORE_RAYCAST);
		// Converts through the main camera; the depth is overwritten next.
		Vector3 worldPosition = Camera.main.ScreenToWorldPoint(screenPosition);

		//Put objects behind UI.
		worldPosition.z = 500;
		gameObject.transform.localPosition = worldPosition;

		animation = GetComponent<tk2dAnimatedSprite>();
		animation.Play();
	}	
	
	void Update()
	{
		if(!animation.Playing)
		{
			GameObjectFactory.AddToSpritePool("move_to", gameObject);
		}
	}
}
