/*
 * Stores a crest slot's front sprite and sprite id; its methods are empty.
 */
using UnityEngine;

public class SelectCrestSlotController : MonoBehaviour
{
    public UISprite frontSprite;
    public string spriteID;

    public SelectCrestSlotController() {
    }

    public void Init() {
    }

    public void Update() {
    }

    public void Close() {
    }
}
