/*
 * Contract for windows that can be shown and expose their GameObject.
 */
using UnityEngine;

public interface IUIWindow
{
    void Show();

	GameObject GetGameObject();
}
