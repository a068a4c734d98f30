/*
 * Spawns floating text from a UI prefab. The copy is placed 200 units above the given screen point
 * at depth 300 and styled with the given text, colour and size. The y property of one TweenHandles
 * is then tweened 100 units higher over 3 seconds. Meanwhile a sequence waits 2 seconds and fades
 * the label's alpha over 1 second. Both animations end at 3 seconds, when the sequence's
 * completion callback kills the fade tween and destroys the object. The entity overloads first
 * convert the entity's iso position to screen space.
 */
using UnityEngine;
using Holoville.HOTween;

public static class BubbleText
{
    private static Color DEFAULT_COLOR = Color.white;
    private const float DEFAULT_SIZE = 50;
    private const int Y_OFFSET = 200;
    private const int Y_ANIM_DISTANCE = 100;

    private static void Fire(string text, Vector3 location, Color color, float size)
    {

        // The incoming z is discarded and replaced with 300.
        location = new Vector3(location.x, location.y + Y_OFFSET, 300);

        // The game object which houses the bubble text and the script that controls it
        GameObject bubbleTextGameObject = GameObject.Instantiate(WinMgr.GetInstance().uiPrefabs.bubbleText) as GameObject;
        // If the prefab copy, its BubbleTextController or its label is missing, nothing is shown
        // and any created copy is destroyed.
        if (bubbleTextGameObject == null)
        {
            return;
        }
        bubbleTextGameObject.SetActive(true);
        bubbleTextGameObject.transform.position = location;

        BubbleTextController bubbleTextController = bubbleTextGameObject.GetComponent<BubbleTextController>();
        if (bubbleTextController == null)
        {
            GameObject.Destroy(bubbleTextGameObject);
            return;
        }

        UILabel bubbleText = bubbleTextController.Label;
        if (bubbleText == null)
        {
            GameObject.Destroy(bubbleTextGameObject);
            return;
        }

        bubbleText.color = color;
        bubbleText.text = text;
        bubbleText.fontSize = (int) size;

        TweenHandles yTweenHandles = bubbleTextGameObject.AddComponent<TweenHandles>();
        HOTween.To(yTweenHandles, 3.0f, new TweenParms().Prop("y", bubbleTextGameObject.transform.position.y + Y_ANIM_DISTANCE));

        TweenHandles fadeTweenHandles = bubbleText.gameObject.AddComponent<TweenHandles>();
        // The fade handle's tweens are killed before the object is destroyed, so no tween is left
        // targeting a destroyed component.
        Sequence fadeOutSeq = new Sequence(new SequenceParms().OnComplete(delegate
        {
            HOTween.Kill(fadeTweenHandles);
            GameObject.Destroy(bubbleTextGameObject);
        }));
        
        fadeOutSeq.AppendInterval(2.0f);
        fadeOutSeq.Append(HOTween.To(fadeTweenHandles, 1.0f, new TweenParms().Prop("alpha_UILabel", 0.0f)));
        fadeOutSeq.Play();
    }

    public static void Fire(string text, Vector3 location)
    {
        Fire(text, location, DEFAULT_COLOR, DEFAULT_SIZE);
    }

    private static void Fire(string text, EntityController obj, Color color, float size)
    {
        Vector3 location = IsoTransform.iso2Screen(obj.isobody.position);
        Fire(text, location, color, size);
    }
    public static void Fire(string text, EntityController obj, Color color)
    {
        Fire(text, obj, color, DEFAULT_SIZE);
    }
    public static void Fire(string text, EntityController obj)
    {
        Fire(text, obj, DEFAULT_COLOR, DEFAULT_SIZE);
    }
}
