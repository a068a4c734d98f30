/*
 * Passes the end of the victory animation to the battle manager's callback.
 */
using UnityEngine;

public class VictoryAnimController : MonoBehaviour
{
    public void FinishAnimation()
    {
        Main.GetInstance().battleMgr.OnVictoryAnimFinishedCallback();
    }
}
