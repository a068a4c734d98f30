/*
 * Fades the attached object in with Show and out with Hide by playing its TweenAlpha forward or in
 * reverse.
 */
using UnityEngine;

public class LoadingSnakeController : MonoBehaviour 
{
    public void Show()
    {
        gameObject.transform.GetComponent<TweenAlpha>().PlayForward();
    }

    public void Hide()
    {
        gameObject.transform.GetComponent<TweenAlpha>().PlayReverse();
    }
}
