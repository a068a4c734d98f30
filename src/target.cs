using UnityEngine;
using Holoville.HOTween;
using Holoville.HOTween.Core;

public class Target : MonoBehaviour {

	GameObject circle;

	void Awake() {
		// Sprite comes from the sprite pool; every exit path hands it back with AddToSpritePool.
		this.circle = GameObjectFactory.createSpriteByConfig ("moveToImage");
		TweenHandles th = (circle.GetComponent<TweenHandles> () == null) ? circle.AddComponent<TweenHandles> () : circle.GetComponent<TweenHandles>();
		th.alpha = 1f; //Doesn't seem to marshal from the prefab into an instantiated instance, so setting it here.
		circle.SetActive (true);
		Util.Parent(circle, gameObject);
		circle.transform.localPosition = Vector3.zero;
		Bounds b = gameObject.GetComponent<IsoBody> ().GetBaseBounds ();
		circle.transform.Translate (Vector3.forward * 500); //This puts it in front of decal tiles, before scaling
		// The circle's width and height are half the base's x half-width, so a base with extents.x
		// of 4 gives a scale of 2.
		circle.transform.localScale = new Vector3 (b.extents.x * 0.5f, b.extents.x * 0.5f, 1);
		// Holds the circle for 1 second, then fades alpha to 0 over 0.25 seconds. When it
		// finishes, the circle goes back to the pool and this component is destroyed.
		Sequence mainSeq = new Holoville.HOTween.Sequence (new SequenceParms().OnComplete( delegate() { 
			GameObjectFactory.AddToSpritePool (circle.name, circle); 
			HOTween.Kill(th); //Killed after returning to the pool to avoid weird issues in HOT where transform values aren't correct if they're managed by the pool
			circle = null;
			GameObject.Destroy(this);
		}));
		mainSeq.AppendInterval(1f);
		mainSeq.Append (HOTween.To(th, 0.25f, new TweenParms().Prop ("alpha", 0f)));
		mainSeq.Play ();
	}

	/// <summary>
	/// Runs after the tween too; the circle is only returned here if the tween has not already returned it.
	/// </summary>
	void OnDestroy() {
		if (circle != null)
			GameObjectFactory.AddToSpritePool (circle.name, circle);
	}

}
