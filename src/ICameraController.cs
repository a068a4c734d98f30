/*
 * Contract for objects that are handed a GameCamera reference.
 */
using UnityEngine;

public interface ICameraController {
    void SetCameraController(GameCamera gameCamera);
}
