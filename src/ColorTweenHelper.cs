/*
 * Lets a tween drive a UILabel's or tk2dSprite's alpha, channel balance or brightness through
 * float properties on a 0 to 100 scale. Each setter rebuilds the color from the one captured in
 * setObject, so only the latest property set takes effect and earlier changes are replaced rather
 * than combined. Objects of other types are stored, but no setter changes them.
 */
using UnityEngine;

/**
 * This abstraction layer of functionality exists to allow us to animate multiple components of a sprite or label
 * all at once without needing to create seperate animations. Helps with performance of tweening color.
 **/
public class ColorTweenHelper
{
    object m_obj;
    Color m_originalColor;

    /// <summary>
    /// The getters report these starting values until a setter runs: equal thirds for the channels,
    /// and full brightness and alpha. They are not read from the object's color.
    /// </summary>
    float m_red = 33f;
    float m_green = 33f;
    float m_blue = 33f;
    float m_bright = 100f;
    float m_alpha = 100f;

    public ColorTweenHelper(object obj)
    {
        // A null object leaves m_obj unset, so the setters do nothing until setObject is given
        // one.
        if(obj != null)
        {
            setObject(obj);
        }
    }

    public void setObject(object obj)
    {
        m_obj = obj;
        
        // The color captured here is the baseline for every setter and for reset. Calling
        // setObject again re-captures the object's current color, which may already be tweened.
        if (m_obj is UILabel)
        {
            m_originalColor = ((UILabel) m_obj).color;
        }
        else if (m_obj is tk2dSprite)
        {
            m_originalColor = ((tk2dSprite) m_obj).color;
        }
    }

    public void reset()
    {
        if(m_obj is UILabel)
        {
            ((UILabel) m_obj).color = m_originalColor;
        }
        else if (m_obj is tk2dSprite)
        {
            ((tk2dSprite) m_obj).color = m_originalColor;
        }
    }

    #region GETTER SETTERS
    public float alpha
    {
        get
        {
            return m_alpha;
        }

        set
        {
            m_alpha = value;

            if (m_obj is UILabel)
            {
                UILabel label = (m_obj as UILabel);
                Color color = this.m_originalColor;

                // Maps 0 to 100 onto 0 to 1, so 50 gives alpha 0.5, while the RGB values come from
                // the original color.
                color.a = m_alpha/100f;
                label.color = color;
            }
            else if (m_obj is tk2dSprite)
            {
                tk2dSprite sprite = (m_obj as tk2dSprite);
                Color color = this.m_originalColor;

                color.a = m_alpha/100f;
                sprite.color = color;
            }
        }
    }

    public float red
    {
        get
        {
            return m_red;
        }

        set
        {
            if (m_obj is UILabel)
            {
                UILabel label = (m_obj as UILabel);
                m_red = value;

                // Red takes the set value, and the remainder is split evenly between green and
                // blue. Each channel is then scaled by its share over the larger share, so the
                // dominant channel keeps its original value. Red 60 gives green and blue 20 and a
                // max of 60, so r is scaled by 1 and g and b by 1/3.
                m_green = m_blue = (100f - m_red) / 2;

                float max = Mathf.Max(m_red, m_green);

                // Starting from the original color also restores its original alpha, undoing any
                // earlier alpha setting.
                Color color = this.m_originalColor;

                color.r *= m_red / max;
                color.g *= m_green / max;
                color.b *= m_blue / max;

                label.color = color;
            }
            else if (m_obj is tk2dSprite)
            {
                tk2dSprite label = (m_obj as tk2dSprite);
                m_red = value;

                m_green = m_blue = (100f - m_red) / 2;

                float max = Mathf.Max(m_red, m_green);

                Color color = this.m_originalColor;

                color.r *= m_red / max;
                color.g *= m_green / max;
                color.b *= m_blue / max;

                label.color = color;
            }
        }
    }

    public float green
    {
        get
        {
            return m_green;
        }

        set
        {
            if (m_obj is UILabel)
            {
                UILabel label = (m_obj as UILabel);
                m_green = value;
                // Green 20 gives red and blue 40 and a max of 40, so green is halved while red and
                // blue stay unchanged.
                m_red = m_blue = (100f - m_green)/2;

                float max = Mathf.Max(m_green, m_red);

                Color color = this.m_originalColor;

                color.r *= m_red / max;
                color.g *= m_green / max;
                color.b *= m_blue / max;

                label.color = color;
            }
            else if (m_obj is tk2dSprite)
            {
                tk2dSprite label = (m_obj as tk2dSprite);
                m_green = value;
                m_red = m_blue = (100f - m_green) / 2;

                float max = Mathf.Max(m_green, m_red);

                Color color = this.m_originalColor;

                color.r *= m_red / max;
                color.g *= m_green / max;
                color.b *= m_blue / max;

                label.color = color;
            }
        }
    }

    public float blue
    {
        get
        {
            return m_blue;
        }

        set
        {
            if (m_obj is UILabel)
            {
                UILabel label = (m_obj as UILabel);
                m_blue = value;
                // Comparing blue with red also covers green, since both hold the same remainder.
                m_green = m_red = (100f - m_blue)/2;

                float max = Mathf.Max(m_blue, m_red);

                Color color = this.m_originalColor;

                color.r *= m_red / max;
                color.g *= m_green / max;
                color.b *= m_blue / max;

                label.color = color;
            }
            else if (m_obj is tk2dSprite)
            {
                tk2dSprite label = (m_obj as tk2dSprite);
                m_blue = value;
                m_green = m_red = (100f - m_blue) / 2;

                float max = Mathf.Max(m_blue, m_red);

                Color color = this.m_originalColor;

                color.r *= m_red / max;
                color.g *= m_green / max;
                color.b *= m_blue / max;

                label.color = color;
            }
        }
    }

    public float brightness
    {
        get
        {
            return m_bright;
        }

        set
        {
            if (m_obj is UILabel)
            {
                UILabel label = (m_obj as UILabel);
                m_bright = value;

                // Converts the original color to hue, saturation and brightness, replaces
                // brightness with value/100, and converts back. So 50 sets brightness to 0.5
                // regardless of the original, and earlier alpha or channel settings are ignored.
                HSBColor colorH = HSBColor.FromColor(this.m_originalColor);
                colorH.b = m_bright / 100.0f;

                label.color = HSBColor.ToColor(colorH);
            }
            else if (m_obj is tk2dSprite)
            {
                tk2dSprite label = (m_obj as tk2dSprite);
                m_bright = value;

                HSBColor colorH = HSBColor.FromColor(this.m_originalColor);
                colorH.b = m_bright / 100.0f;

                label.color = HSBColor.ToColor(colorH);
            }
        }
    }
    #endregion
}
