using UnityEngine;

/// <summary>
/// The camera an ICameraController drives (ICameraController.SetCameraController).
/// </summary>
public class GameCamera : MonoBehaviour
{
}
