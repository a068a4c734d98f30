/*
 * Exposes a settable static MerchantMgr reference and a static merchant respawn-time value.
 */
using UnityEngine;

public class MerchantMgr : MonoBehaviour
{
    private static MerchantMgr m_instance;
    public static double MERCHANT_RESPAWN_TIME = 64800;

    public static MerchantMgr instance
    {
        get {return m_instance;}
        set {m_instance = value;}
    }
}
