/*
 * Shakes this object in the XY plane by a random offset whose radius decays each frame. It removes
 * the last offset before adding the next, so the object ends where it would have been without the
 * shake.
 */
using UnityEngine;

/**
 * This provides shaking to the camera to abstractly reference it. Component-ized to provide ease of use.
 **/
public class CameraShake : MonoBehaviour
{
    Vector3 originalPosition;

    float decay;
    float intensity;

    Vector3 m_lastShakeOffset;

    const float DEFAULT_SHAKE_INTENSITY = 2f;
    const float DEFAULT_SHAKE_DECAY = 12f;

    public void Shake()
    {
        // Clears any offset still applied, so restarting mid-shake does not leave the object
        // displaced.
        this.transform.position = this.transform.position - this.m_lastShakeOffset;
        m_lastShakeOffset = new Vector3(0, 0, 0);
        Shake(DEFAULT_SHAKE_INTENSITY, DEFAULT_SHAKE_DECAY);
    }

    public void Shake(float intensity, float decay)
    {
        this.intensity = intensity;
        this.decay = decay;
    }

    void Update()
    {
        if (intensity > 0)
        {
            Vector3 shakeOffset = UnityEngine.Random.insideUnitSphere * intensity; 
            shakeOffset.z = 0f;
            this.transform.position = this.transform.position - this.m_lastShakeOffset + shakeOffset;
            this.m_lastShakeOffset = shakeOffset;
            // With the defaults, intensity 2 falling by 12 per second ends the shake after about
            // 1/6 of a second.
            intensity -= decay * Time.deltaTime;
        }          
        else if (this.m_lastShakeOffset != Vector3.zero)
        {
            this.transform.position = this.transform.position - this.m_lastShakeOffset;
            this.m_lastShakeOffset = Vector3.zero;
        }
    }
}
