/*
 * Pulses the brightness of every object beneath this transform between a minimum and a maximum
 * each frame, and resets the whole hierarchy to brightness 1.0 on destroy. If changing one child's
 * brightness fails, the error is logged and the remaining children still update.
 */
using System;
using UnityEngine;
/**
 * This is used to blink content, such as a label to attract attention to it.
 **/

using Elevation.Logging;

public class Blinker2 : MonoBehaviour
{
    private tk2dSprite m_sprite;

    public const float RESOLUTION = 512;

    private float m_speed = 1.25f;
    private float m_minRange = 0.66f;
    private float m_maxRange = 1f;

    void Start()
    {

    }

    public void SetRange(float min, float max)
    {
        this.m_minRange = min;
        this.m_maxRange = max;
    }

    public void SetSpeed(float speed)
    {
        this.m_speed = speed;
    }

    void Update()
	{
        //Has to drill down each child to set brightness levels
        for(int i = 0; i < this.transform.childCount; i++) {
		    Transform childObject = this.transform.GetChild(i);
		    UpdateChild(childObject.gameObject);
		}
	}

    private void UpdateChild(GameObject child) {
        // Folds a sawtooth into a triangle wave with a period of 1/m_speed seconds. With the
        // default range of 0.66 to 1, the halfway point of the wave gives 0.66 + 0.34 * 0.5 =
        // 0.83.
        float amount = 2 * ((Time.time * RESOLUTION * this.m_speed) % RESOLUTION) / (RESOLUTION);
        if (amount > 1)
        {
            amount = 2 - amount;
        }
        amount = this.m_minRange + ((this.m_maxRange - this.m_minRange) * amount);

        try {
            // Applies the level to the child and to all of its descendants, not just to the top
            // child.
            Util.ApplyToHierarchy(child.transform, delegate(Transform transform) {
                Util.ChangeBrightness (transform.gameObject, amount);
            });
        } catch (Exception e) {
            DBG.Log(e.ToString() + " unhandled_exception\" brightness_error=" + child.name, DBG.LogSeverity.ERROR);
        }
    }

    private void OnDestroy()
    {
        for(int i = 0; i < this.transform.childCount; i++) {
		    Transform childObject = this.transform.GetChild(i);
            Util.ApplyToHierarchy(childObject, delegate(Transform nodeTransform) {
                Util.ChangeBrightness (nodeTransform.gameObject, 1.0f);
            });
		}
    }
}
