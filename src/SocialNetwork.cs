/*
 * Lists three social networks, numbered 0 to 2 in order.
 */
using UnityEngine;

public enum SocialNetwork {
  FACEBOOK,
  GOOGLEPLAY,
  GAMECENTER
}
