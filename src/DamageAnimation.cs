/*
 * Shows a short damage sprite on the entity that carries this component. Awake takes a "damage"
 * sprite and attaches it at a random offset scaled by the IsoBody box width. A one-second sequence
 * then returns the sprite to the pool, kills its tweens and removes this component.
 */
using UnityEngine;
using Holoville.HOTween;

public class DamageAnimation : MonoBehaviour
{
    private GameObject m_animation;

    void Awake()
    {
        // assume single instance
        m_animation = GameObjectFactory.createSpriteByConfig("damage");

        // Reuses an existing TweenHandles component or adds one. Its tweens are killed when the
        // sequence ends.
        TweenHandles tweenKiller = (m_animation.GetComponent<TweenHandles>() == null) ? m_animation.AddComponent<TweenHandles>() : m_animation.GetComponent<TweenHandles>();

        m_animation.SetActive(true);
        Util.Parent (m_animation, gameObject);

        // With z zeroed, the point lies inside the unit disc. A box width of 2 scales it to an
        // offset of up to 50 units.
        Vector3 position = Random.insideUnitSphere;
        position.z = 0;
        float scaleVal = GetComponent<IsoBody>().box.x;
        position.Scale(new Vector3(scaleVal * 25, scaleVal * 25, 1));
        m_animation.transform.localPosition = position;
        m_animation.transform.localScale = Vector3.one;
        m_animation.transform.Translate(Vector3.forward * 500);

        Sequence tweens = new Sequence(new SequenceParms().OnComplete(() =>
        {
            GameObjectFactory.AddToSpritePool(m_animation.name, m_animation);
            HOTween.Kill(tweenKiller);
            Destroy(this);
        }));

        // The sequence only waits one second; its OnComplete does the cleanup.
        tweens.AppendInterval(1);
        tweens.Play();
    }
}
