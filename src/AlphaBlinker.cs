/*
 * Pulses the alpha of the first tk2dSprite on this object or its children between a minimum and a
 * maximum, and restores full alpha when the component is destroyed.
 */
using UnityEngine;

public class AlphaBlinker : MonoBehaviour
{
    private tk2dSprite m_sprite;

    public const float RESOLUTION = 512;

    private float m_speed = 1.25f;
    private float m_minRange = 0.4f;
    private float m_maxRange = 0.7f;

    public void SetRange(float min, float max)
    {
        m_minRange = min;
        m_maxRange = max;
    }

    public void SetSpeed(float speed)
    {
        m_speed = speed;
    }
    
    private void Awake()
    {
		m_sprite = GetComponentInChildren<tk2dSprite>();
    }

    private void Update()
    {
        if(m_sprite != null)
        {
            // Folds a sawtooth into a triangle wave with a period of 1/m_speed seconds. At speed
            // 1.25 and t = 0.2, 128 % 512 gives 0.5, which maps to 0.4 + 0.3 * 0.5 = 0.55.
            float amount = (2 * ((Time.time * RESOLUTION * m_speed) % RESOLUTION)) / (RESOLUTION);

            if (amount > 1)
            {
                amount = 2 - amount;
            }
            amount = m_minRange + ((m_maxRange - m_minRange) * amount);
            
            m_sprite.color = new Color(m_sprite.color.r, m_sprite.color.g, m_sprite.color.b, amount);
        }
    }

    private void OnDestroy()
    {
        if(m_sprite)
        {
            m_sprite.color = new Color(m_sprite.color.r, m_sprite.color.g, m_sprite.color.b, 1);
            m_sprite = null;
        }
    }
}
