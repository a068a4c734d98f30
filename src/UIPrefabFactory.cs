/*
 * Has no methods; each public GameObject field is a prefab slot set in the Inspector, and a slot
 * left unassigned stays null for whoever reads it.
 */
using UnityEngine;

/// <summary>
/// This class provides a repository of UI prefabs to be instantiated by whoever needs them.
/// </summary>
public class UIPrefabFactory : MonoBehaviour
{
  public GameObject healthBar;
  public GameObject progressBar;
  public GameObject progressBarTroops;
  public GameObject progressBarDefenders;
  public GameObject progressBarWonder;
  public GameObject progressBarCooldown;
  public GameObject progressBarResearch;
  public GameObject progressBarHire;
  public GameObject bubbleText;
  public GameObject troopTarget;
  public GameObject collectiblePopWin;
  public GameObject selectedInfoWin;
  public GameObject roadBuffIndicator;
  public GameObject confirmationPlacement;

  /// <summary>
  /// The guitar pick prefabs form a second group with one field per kind, followed by generalLevel;
  /// adding a kind means adding a field and assigning its prefab.
  /// </summary>
  public GameObject goldGuitarPick;
  public GameObject foodGuitarPick;
  public GameObject battleGuitarPick;
  public GameObject treasureGuitarPick;
  public GameObject colosseumGuitarPick;
  public GameObject terracottaGuitarPick;
  public GameObject ageGuitarPick;
  public GameObject clearGuitarPick;
  public GameObject FTUEGuitarPick;
  public GameObject armoryGuitarPick;
  public GameObject libraryGuitarPick;
  public GameObject emissaryGuitarPick;
  public GameObject boatGuitarPick;
  public GameObject mercenaryGuitarPick;
  public GameObject generalLevel;
} // End of class
