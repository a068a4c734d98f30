#region header

/// <summary>
/// Blinker.cs
/// 
/// Provides blinking functionality to infinitely tween a property on a root game object and all its children.
/// </summary>

#endregion

using Holoville.HOTween;
using UnityEngine;

// Provides blinking functionality to infinitely tween a property on a root
// game object and all its children. Used for visually indicating that
// a group of game objects is selected.
public class Blinker {
	
	Sequence m_sequence;
    GameObjectGroup m_goGroup;
	string m_property;
	float m_speed;
	float m_max;
	float m_min;
	
	private Blinker() {} 
	
	public Blinker(string property, float speed, float max, float min) {
		init(property, speed, max, min);
	}
	
	void init(string property, float speed, float max, float min) {
		m_property = property;
		m_speed = speed;
		m_max = max;
		m_min = min;
	}
	
	/// <summary>
	/// Stop resets the group before it kills the sequence; it can be called before Start, because
	/// both fields are checked for null.
	/// </summary>
	public void Stop() {

        if (m_goGroup != null) {
            m_goGroup.reset();
        }

        if (m_sequence != null) {
            m_sequence.Kill();
        }
	}
	
	/// <summary>
	/// Any tween still running on the previous group is killed before the new group replaces it, so
	/// the old group stops being driven by this blinker.
	/// </summary>
	public void Start(GameObjectGroup goGroup) {

        // kill any existing HOTweens on m_goGroup
        if (m_goGroup != null) {
            HOTween.Kill(m_goGroup);
        }

        m_goGroup = goGroup;

        if (m_sequence != null) {
            m_sequence.Kill();
        }

        // The sequence tweens the property down to m_min, then back up to m_max, each taking
        // m_speed seconds; loops = -1 repeats it until Stop or the next Start.
        m_sequence = new Sequence();
        m_sequence.Append(HOTween.To(m_goGroup, m_speed, new TweenParms().Prop(m_property, m_min)));
        m_sequence.Append(HOTween.To(m_goGroup, m_speed, new TweenParms().Prop(m_property, m_max)));
        m_sequence.loops = -1;
        m_sequence.Play();
    }
	
}
