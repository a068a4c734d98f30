/*
 * Holds no state or behavior; its constructor does nothing.
 */
using Holoville.HOTween;
using UnityEngine;
using Jalsatix.Net;

public class DirectionalSpriteAnimationHelper {

  public DirectionalSpriteAnimationHelper() {

  }
}
