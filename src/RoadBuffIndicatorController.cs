/*
 * Shows a given message on an assigned title label, replacing its text.
 */
using UnityEngine;

using Zaltezo;

using SOLMEVIA;

public class RoadBuffIndicatorController : MonoBehaviour {
    public UILabel titleLabel;

    public RoadBuffIndicatorController() {
    }

    public void SetText(string msg) {
        titleLabel.text = msg;
    }
}
