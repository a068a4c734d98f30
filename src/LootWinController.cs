/*
 * Keeps the collectible label and sprite hidden, both when the loot window is initialised and each
 * time it opens.
 */
using UnityEngine;

public class LootWinController : MonoBehaviour
{
    public UILabel collectibleLabel;
    public UISprite collectibleSprite;
    private TagEnum m_bonusCollectible;

    public void Init(BattleMgr stats)
    {
        collectibleLabel.gameObject.SetActive(false);
        collectibleSprite.gameObject.SetActive(false);
    }

    public void OnOpen()
    {
        collectibleLabel.gameObject.SetActive(false);
        collectibleSprite.gameObject.SetActive(false);
    }

    void FixedUpdate()
    {
    }
}
