/*
 * Builds one clickable direction arrow for an ItemPurchaser. It picks an up or down sprite,
 * mirrors NE and SE, makes sure there is a 75x75 collider and an InputHandler, and forwards clicks
 * to the purchaser's OnArrowClicked with itself as the argument.
 */
using UnityEngine;
using Holoville.HOTween;

public class MultidropArrow : MonoBehaviour
{
    public enum Direction
    {
        NE,
        NW,
        SE,
        SW
    };

    public GameObject arrow;
    ItemPurchaser m_purchaser;
    InputHandler m_handler;
    public Direction direction;

    public MultidropArrow(Direction dir, ItemPurchaser purchaser)
    {
        if (dir == Direction.NE || dir == Direction.NW)
        {
            arrow = GameObjectFactory.createSpriteByConfig("multidropArrowUp");
        }
        else
        {
            arrow = GameObjectFactory.createSpriteByConfig("multidropArrowDown");
        }

        // Stops any tweens on the new sprite and its transform before it is configured.
        HOTween.Kill(arrow.GetComponent<tk2dSprite>());
        HOTween.Kill(arrow.transform);

        if (arrow.GetComponent<BoxCollider>() == null) { arrow.AddComponent<BoxCollider>().size = new Vector3(75f, 75f); }

        // Same mirroring as MovableArrows: NE and SE flipped, NW and SW as drawn.
        if (dir == Direction.NE || dir == Direction.SE)
        {
            arrow.GetComponent<tk2dSprite>().scale = new Vector3(-1, 1, 1);
        }
        else
        {
            arrow.GetComponent<tk2dSprite>().scale = new Vector3(1, 1, 1);
        }

        // An existing handler is reused; assigning OnClickAction replaces any earlier click
        // callback on it.
        if ((m_handler = arrow.GetComponent<InputHandler>()) == null) { m_handler = arrow.AddComponent<InputHandler>(); }
        m_handler.OnClickAction = OnClickHandler;

        m_purchaser = purchaser;
        direction = dir;
    }

    private void OnClickHandler()
    {
        m_purchaser.OnArrowClicked(this);
    }
}
