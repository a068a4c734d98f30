/*
 * Drives the main camera's orthographic zoom and position from touch gestures and mouse scroll.
 * Every write to the zoom is clamped to hard limits. LateUpdate eases the zoom back inside softer
 * limits once fewer than two inputs are down. A swipe pans the camera directly and leaves a
 * velocity that LateUpdate decays and keeps applying while no inputs remain. Every move goes
 * through Pan, which pushes the view back inside the pan bounds.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

// CameraHelper handles both map panning and pinch zooming.  
// Hooks into mouse scroll for pinch simulation as well.

public class CameraHelper {
    public CameraHelper() {
        // Starts at the soft close zoom, which is the size Scale treats as 1.
        OrthographicSize = GlobalVars.CAMERA_SOFT_CLOSE_ZOOM;
    }

    public static float OrthographicSize {
        get { return Camera.main.orthographicSize; }
        set {
            // Every write is clamped between the hard close and hard far zoom, including the
            // scaled writes from Scale and from scrolling.
            Camera.main.orthographicSize = Mathf.Clamp(value, GlobalVars.CAMERA_HARD_CLOSE_ZOOM
            , GlobalVars.CAMERA_HARD_FAR_ZOOM);
        }
    }

    public static Vector2 Position {
        get { return Camera.main.transform.position; }
    }

    private float Scale {
        // Zoom relative to the soft close zoom: at twice that size Scale reads 2, and setting
        // Scale multiplies back by the soft close zoom.
        get { return OrthographicSize / GlobalVars.CAMERA_SOFT_CLOSE_ZOOM; }
        set { OrthographicSize = value * GlobalVars.CAMERA_SOFT_CLOSE_ZOOM; }
    }

    private Vector3 m_velocity;

    public void LateUpdate(float deltaTime) {
        if (Camera.main == null)
            return;

        bool retreatToCloseZoom = OrthographicSize < GlobalVars.CAMERA_SOFT_CLOSE_ZOOM;
        // The soft limits pull back only while fewer than two inputs are active, so a pinch can go
        // past them until it is released. The zoom moves back at a fixed speed per second.
        if (retreatToCloseZoom && GestureObserver.Instance.Count < 2) {
            OrthographicSize += GlobalVars.CAMERA_ZOOM_RETREAT_SPEED * deltaTime;
        }

        bool advanceToFarZoom = OrthographicSize > GlobalVars.CAMERA_SOFT_FAR_ZOOM;
        if (advanceToFarZoom && GestureObserver.Instance.Count < 2) {
            OrthographicSize -= GlobalVars.CAMERA_ZOOM_ADVANCE_SPEED * deltaTime;
        }

        if (GestureObserver.Instance.Count == 0) {
            // With no inputs, the swipe velocity is multiplied by the dampening factor on every
            // call and applied as a pan, which gives a coasting glide.
            m_velocity *= GlobalVars.MUTABLE_CAMERA_DAMPENING_FACTOR;
            Pan(m_velocity * Time.deltaTime);
        }
    }

    // Adjust position of camera by the given delta vector in world space, while enforcing panning constraints.
    public void Pan(Vector3 delta) {
        Camera cam = Camera.main;
        Vector3 prev = Camera.main.transform.position;
        Vector3 pos = prev + delta;
        // The camera moves first so that ScreenToWorldPoint measures the new view edges. Each edge
        // past its bound shifts pos back by the overshoot: with a bound of 10 and the right edge
        // at 12, x shifts by -2.
        Camera.main.transform.position = pos;

        // Handle panning constraints.
        float worldMaxX = cam.ScreenToWorldPoint (new Vector3 (cam.pixelWidth, 0f, 0f)).x;
        if (worldMaxX > GlobalVars.CAMERA_MAX_PAN_X) {
            pos.x -= worldMaxX - GlobalVars.CAMERA_MAX_PAN_X;
        }

        float worldMinX = cam.ScreenToWorldPoint (new Vector3 (0f, 0f, 0f)).x;
        if (worldMinX < -GlobalVars.CAMERA_MAX_PAN_X) {
            pos.x -= worldMinX + GlobalVars.CAMERA_MAX_PAN_X;
        }

        float worldMaxY = cam.ScreenToWorldPoint (new Vector3 (0f, cam.pixelHeight, 0f)).y;
        if (worldMaxY > GlobalVars.CAMERA_MAX_PAN_Y) {
            pos.y -= worldMaxY - GlobalVars.CAMERA_MAX_PAN_Y;
        }

        float worldMinY = cam.ScreenToWorldPoint (new Vector3 (0f, 0f, 0f)).y;
        if (worldMinY < -GlobalVars.CAMERA_MAX_PAN_Y) {
            pos.y -= worldMinY + GlobalVars.CAMERA_MAX_PAN_Y;
        }

        Camera.main.transform.position = pos;
    }

    // Applies update to orthographic size based on change between two distances.
    //
    // Stays fixed to touch points by panning in the scaled direction by an average of the change in touch point positions.
    public void OnPinch(Gesture gesture) {
        // Pinch factors that are not finite, or that differ from 1 by more than 0.5, are dropped,
        // so one step scales the zoom by a factor between 0.5 and 1.5.
        if (float.IsNaN(gesture.DeltaPinch) || float.IsInfinity(gesture.DeltaPinch)
            || Mathf.Abs(1f - gesture.DeltaPinch) > 0.5f
            ) // Inputs have been unsupported.
            return;

        Camera cam = Camera.main;
        Dictionary<IInput, Vector3> m = new Dictionary<IInput, Vector3>();
        foreach (var input in gesture.Inputs) {
            // The world point under each input is recorded before zooming. After zooming the same
            // screen points map elsewhere, and panning by the negated average drift keeps the
            // content under the fingers in place.
            m[input] = cam.ScreenToWorldPoint(input.Position);
        }

        Scale *= gesture.DeltaPinch;

        Vector3 d = Vector3.zero;
        foreach (var input in gesture.Inputs) {
            var prevWorldPosition = m[input];
            var newWorldPosition = cam.ScreenToWorldPoint(input.Position);
            d += newWorldPosition - prevWorldPosition;
        }

        d /= GestureObserver.Instance.Count;

        Pan(-d);
    }

    public void OnMouseScrolled(float delta) {
        // A positive scroll shrinks the size: a delta of 0.1 multiplies it by 0.9, which zooms in.
        // Pan with a zero delta then reapplies the bounds after the size change.
        OrthographicSize *= 1f - delta;
        Pan(Vector3.zero);
    }

    public void OnSwipe(Gesture gesture) {
        var target = new Vector3(gesture.Position.x - gesture.DeltaSwipe.x, gesture.Position.y - gesture.DeltaSwipe.y, 0f);
        Vector3 source = new Vector3(gesture.Position.x, gesture.Position.y);

        // Converts the swipe's screen movement into world space and negates it so the map follows
        // the finger. The same pan divided by the frame time becomes the coasting velocity.
        Vector3 d = -1f * (Camera.main.ScreenToWorldPoint(source) - Camera.main.ScreenToWorldPoint(target));

        m_velocity = d / Time.deltaTime;
        Pan(d);
    }
}
