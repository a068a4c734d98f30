/*
 * Shows four directional arrows around a selected entity; clicking one asks the main input handler
 * to move the entity one tile that way. Arrow objects live in a static pool with one queue per
 * direction. Show takes missing arrows from the pool or creates them, parents them to the entity's
 * display, and tweens them outward while fading them in. Hide fades them out and returns each one
 * to the pool only if Show has not run again before its fade ends. ShowArrows and HideArrows find
 * the component on the entity, and ShowArrows attaches one if it is missing.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Holoville.HOTween;

public class MovableArrows : MonoBehaviour
{
    /// <summary>
    /// Duration passed to the outward tweens and to the fades.
    /// </summary>
    public float speed = 0.25f;

    /// <summary>
    /// Local z given to every arrow under the entity's display.
    /// </summary>
    public static float LAYER = 500;
    
    private class MovableArrow
    {
        public enum Direction
        {
            NE,
            NW,
            SW,
            SE
        };

        private GameObject arrow;
        private Direction direction;
        private EntityController parent;

        /// <summary>
        /// NE and NW use the up sprite, SE and SW the down sprite. A 75x75 collider is added if
        /// missing, and the click is bound here. The direction field is set only in Init, which
        /// GetArrowFromPool always calls right after construction.
        /// </summary>
        public MovableArrow(Direction dir)
        {
            if (dir == Direction.NE || dir == Direction.NW)
            {
                arrow = GameObjectFactory.createSpriteByConfig("arrowUp");
            }
            else
            {
                arrow = GameObjectFactory.createSpriteByConfig("arrowDown");
            }
            if (arrow.GetComponent<BoxCollider>() == null) { arrow.AddComponent<BoxCollider>().size = new Vector3(75f, 75f); }
            InputHandler handler = arrow.GetComponent<InputHandler>();
            if (handler == null) { handler = arrow.AddComponent<InputHandler>(); }
            handler.OnClickAction = OnArrowClick;
        }

        public GameObject GetArrow() { return arrow; }
        public Direction GetDirection() { return direction; }
        
        public void Init(Direction dir, EntityController parent)
        {
            // Stops tweens left over from an earlier fade or move, so a reused arrow is not moved
            // or faded by them.
            HOTween.Kill(arrow.GetComponent<tk2dSprite>());
            HOTween.Kill(arrow.transform);
            arrow.SetActive(true);
            this.parent = parent;
            Util.Parent(arrow, parent.display.display);
            arrow.transform.localPosition = new Vector3(0, 0, LAYER);

            // NW and SW keep the sprite as drawn; NE and SE are mirrored horizontally.
            if (dir == Direction.NW || dir == Direction.SW)
            {
                arrow.GetComponent<tk2dSprite>().scale = new Vector3(1, 1, 1);
            }
            else
            {
                arrow.GetComponent<tk2dSprite>().scale = new Vector3(-1, 1, 1);
            }

            direction = dir;
        }

        private void OnArrowClick()
        {
            EntityController ec = parent;
            Vector3 offset = Vector3.zero;
            // Matches where Show places each arrow: NE is +y, NW is +x, SE is -x, SW is -y.
            // Example: an entity at (5,5,0) with NE clicked asks to move to (5,6,0).
            switch(direction)
            {
                case Direction.NE:
                    offset = Vector3.up;
                    break;
                case Direction.NW:
                    offset = Vector3.right;
                    break;
                case Direction.SE:
                    offset = Vector3.left;
                    break;
                case Direction.SW:
                    offset = Vector3.down;
                    break;
            }

            Main.GetInstance().inputHandler.DoMove(ec.isobody.position + offset, true);
        }

        private IEnumerator FinishMove()
        {
            yield return new WaitForFixedUpdate();
            Main.GetInstance().inputHandler.DoUnselect(false);
        }
    }

    private MovableArrow arrowNW;
    private MovableArrow arrowSW;
    private MovableArrow arrowNE;
    private MovableArrow arrowSE;

    /// <summary>
    /// Shared by every MovableArrows component; a direction's queue is created the first time an
    /// arrow of that direction is returned.
    /// </summary>
    static Dictionary<MovableArrow.Direction, Queue<MovableArrow>> m_arrowPool =
        new Dictionary<MovableArrow.Direction, Queue<MovableArrow>>();
    
    static MovableArrow GetArrowFromPool(MovableArrow.Direction dir, EntityController go)
    {
        MovableArrow newArrow = null;
        if (m_arrowPool.ContainsKey(dir) && m_arrowPool[dir].Count > 0)
        {
            newArrow = m_arrowPool[dir].Dequeue();
        }
        else
        {
            newArrow = new MovableArrow(dir);
        }
        // Pooled arrows were deactivated in AddArrowToPool, so they are switched back on here.
        newArrow.GetArrow().SetActive(true);
        newArrow.Init(dir, go);
        return newArrow;
    }

    static void AddArrowToPool(MovableArrow arrow)
    {
        if (arrow == null) return;

        MovableArrow.Direction dir = arrow.GetDirection();
        if (!m_arrowPool.ContainsKey(dir)) m_arrowPool[dir] = new Queue<MovableArrow>();

        // We have to set the movable arrow's parent (which is the player) to null, or pooling them will break
        // the re-parenting EntityDisplay.WieldWeapon() does.
        arrow.GetArrow().transform.parent = null;
        arrow.GetArrow().SetActive(false);
        m_arrowPool[dir].Enqueue(arrow);
    }

    public static void ShowArrows(EntityController go)
    {
        MovableArrows arrows = go.GetComponent<MovableArrows>();
        // Attached to the entity's GameObject on first use and reused afterwards.
        if (arrows == null) arrows = go.gameObject.AddComponent<MovableArrows>();
        arrows.Show(go);
    }

    public static void HideArrows(EntityController go)
    {
        MovableArrows arrows = go.GetComponent<MovableArrows>();
        if (arrows != null) arrows.Hide();
    }

    void Awake()
    {
    }

    bool m_showing;

    public void Show(EntityController entity)
    {
        m_showing = true;
        // Arrows already held are kept, so calling Show again, even mid-fade, reuses them instead
        // of drawing new ones.
        arrowNW = arrowNW == null ? GetArrowFromPool(MovableArrow.Direction.NW, entity) : arrowNW;
        arrowNE = arrowNE == null ? GetArrowFromPool(MovableArrow.Direction.NE, entity) : arrowNE;
        arrowSW = arrowSW == null ? GetArrowFromPool(MovableArrow.Direction.SW, entity) : arrowSW;
        arrowSE = arrowSE == null ? GetArrowFromPool(MovableArrow.Direction.SE, entity) : arrowSE;
        
        Bounds b = entity.isobody.GetBaseBounds();

        // Each arrow sits half the footprint plus 0.5 tile from the center. Example: a footprint 2
        // wide gives iso (1.5,0,0), converted to screen space, with z forced to LAYER.
        Vector3 targetSENW = IsoTransform.iso2Screen(new Vector3(b.size.x / 2 + 0.5f, 0, 0));
        targetSENW.z = LAYER;
        HOTween.To(arrowNW.GetArrow().transform, speed, new TweenParms().Prop("localPosition", targetSENW));
        Util.FadeIn(arrowNW.GetArrow().GetComponent<tk2dSprite>(), speed);

        Vector3 targetNESW = IsoTransform.iso2Screen(new Vector3(0, b.size.y / 2 + 0.5f, 0));
        targetNESW.z = LAYER;
        HOTween.To(arrowNE.GetArrow().transform, speed, new TweenParms().Prop("localPosition", targetNESW));
        Util.FadeIn(arrowNE.GetArrow().GetComponent<tk2dSprite>(), speed);

        Vector3 targetNWSE = IsoTransform.iso2Screen(new Vector3(-b.size.x / 2 - 0.5f, 0, 0));
        targetNWSE.z = LAYER;
        HOTween.To(arrowSE.GetArrow().transform, speed, new TweenParms().Prop("localPosition", targetNWSE));
        Util.FadeIn(arrowSE.GetArrow().GetComponent<tk2dSprite>(), speed);

        Vector3 targetSWNE = IsoTransform.iso2Screen(new Vector3(0, -b.size.y / 2 - 0.5f, 0));
        targetSWNE.z = LAYER;
        HOTween.To(arrowSW.GetArrow().transform, speed, new TweenParms().Prop("localPosition", targetSWNE));
        Util.FadeIn(arrowSW.GetArrow().GetComponent<tk2dSprite>(), speed);
    }

    public void Hide()
    {
        m_showing = false;

        // The callback reads the field when the fade ends, and skips pooling if Show ran in the
        // meantime, so a re-shown arrow stays attached.
        if (arrowNW != null)
            Util.FadeOut(arrowNW.GetArrow().GetComponent<tk2dSprite>(), speed, () => { if (!m_showing) { AddArrowToPool(arrowNW); arrowNW = null; } });

        if (arrowNE != null)
            Util.FadeOut(arrowNE.GetArrow().GetComponent<tk2dSprite>(), speed, () => { if (!m_showing) { AddArrowToPool(arrowNE); arrowNE = null; } });
        
        if (arrowSE != null)
            Util.FadeOut(arrowSE.GetArrow().GetComponent<tk2dSprite>(), speed, () => { if (!m_showing) { AddArrowToPool(arrowSE); arrowSE = null; } });
        
        if (arrowSW != null)
            Util.FadeOut(arrowSW.GetArrow().GetComponent<tk2dSprite>(), speed, () => { if (!m_showing) { AddArrowToPool(arrowSW); arrowSW = null; } });
    }
}
