using UnityEngine;

/// <summary>
/// Selected circle that builds on top of the GameObject entity.
/// This should be attached to all selectable sprites.
/// </summary>
public class SelectedUnitCircle : MonoBehaviour
{


    private GameObject circle;

    // Use this for initialization
    void Awake()
    {
        circle = GameObjectFactory.createSpriteByConfig("unitSelection");

        circle.SetActive(true);

        Util.Parent(circle, gameObject);
        circle.transform.localPosition = Vector3.zero;

        Bounds b = gameObject.GetComponent<IsoBody>().GetBaseBounds();
        // Pushes the ring along the forward axis so it draws beneath the unit's sprite.
        circle.transform.Translate(Vector3.forward * 650);

        // Both axes use the x extent, so the ring is always circular and as wide as the base
        // bounds.
        circle.transform.localScale = new Vector3(b.extents.x * 2, b.extents.x * 2, 1);
    }

    void OnDestroy()
    {
        // Hands the ring back to the sprite pool by name so it can be reused.
        if (circle != null)
            GameObjectFactory.AddToSpritePool(circle.name, circle);
    }

    /// <summary>
    /// Returns the ring to the pool and removes only this component; the game object itself stays.
    /// </summary>
    public void OnRemovedFromSimulation()
    {
        GameObjectFactory.AddToSpritePool(circle.name, circle);
        circle = null;
        Destroy(this);
    }
}
