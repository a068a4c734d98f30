/*
 * Plays a one-shot pulse on a GameObjectGroup: scale goes to 1.1 over 0.1 seconds, then back to
 * 1.0. Starting on a new target first snaps the previous target's scale back to 1.0.
 */
using Holoville.HOTween;
using UnityEngine;

public class BlipScaler {

    Sequence m_sequence;
    GameObjectGroup m_target;

    public BlipScaler() {
        
    }

    public void Start(GameObjectGroup target) {

        if (m_target != null) {
            m_target.scale = 1.0f;
        }

        m_target = target;

        // kill any existing HOTween sequences
        if (m_sequence != null) {
            m_sequence.Kill();
        }

        m_sequence = new Sequence();
        m_sequence.Append(HOTween.To(m_target, 0.1f, new TweenParms().Prop("scale", 1.1f)));
        m_sequence.Append(HOTween.To(m_target, 0.1f, new TweenParms().Prop("scale", 1.0f)));
        m_sequence.Play();
    }
}
