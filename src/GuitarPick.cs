/*
 * Puts a clickable marker on an entity and decides what a tap on it does. InstantiateGuitarPick
 * picks a prefab from the Icon value, clones it and passes the clone to the constructor. The
 * constructor keeps the entity and object and adds a click handler to the object's
 * UIEventListener. On a tap, the handler harvests when the entity wants tap harvesting and can
 * harvest. When it wants tap harvesting but cannot harvest, the handler shows the player why
 * instead.
 */
using System;

using UnityEngine;


public class GuitarPick
{
    /// <summary>
    /// Each construction adds one more handler to the object's listener, so wrapping the same
    /// GameObject twice would run the click logic twice per tap.
    /// </summary>
    public GuitarPick(EntityController entityController, GameObject gameObject)
    {
        EntityController = entityController;
        GameObject = gameObject;

        UIEventListener.Get(gameObject).onClick +=
            (go) => {
                {
                    // ShouldHarvestOnTap gates both branches, so when it returns false a click
                    // does nothing at all.
                    if (EntityController.ShouldHarvestOnTap() && EntityController.CanHarvest())
                    {
                        DBG.AddEventHistory("guitar_pick_click: " + EntityController.name);
                        EntityController.DoHarvest();
                    }
                    else if (EntityController.ShouldHarvestOnTap() && !EntityController.CanHarvest())
                    {
                        // The resource type chooses the feedback: troops get bubble text over the
                        // entity, other set types get a global message, and the enum's default
                        // value gets no feedback.
                        TagEnum unitToken = EntityController.GetHarvestResourceType();
                        if (unitToken == TagEnum.TROOPS)
                        {
                            EntityController.AddBubbleText(
                                Main.GetInstance().miscMessagesMgr.GetWithLoc("troop_over_cap"));
                        }
                        else if (unitToken != default(TagEnum))
                        {
                            // A stat value below 1 means the first-time capacity rail has not run
                            // yet. Food or gold starts its rail and raises the stat to 1, so later
                            // clicks skip this block. For any other resource the stat stays below
                            // 1, and the check is made again on every click.
                            if (EntityController.pm.GetTotalStat(TagEnum.STAT_FTUE_RESOURCES) < 1)
                            {
                                if (TagEnum.FOOD == unitToken)
                                {
                                    RailsMgr.Instance.Go("food_cap", true);
                                    EntityController.pm.SimAdd(TagEnum.STAT_FTUE_RESOURCES, 1);
                                }
                                else if (TagEnum.GOLD == unitToken)
                                {
                                    RailsMgr.Instance.Go("gold_cap", true);
                                    EntityController.pm.SimAdd(TagEnum.STAT_FTUE_RESOURCES, 1);
                                }
                            }

                            // The localized template receives the resource's text icon as its
                            // format argument, for example the food icon when the capped resource
                            // is FOOD.
                            EntityController.SetHideDisabledPick(true);
                            GlobalMessage.Add(string.Format(
                                Main.GetInstance().miscMessagesMgr.GetWithLoc("global_resource_limit"),
                                UIMarkup.GetResourceTextIcon(EntityController.GetHarvestResourceType())));
                        }
                    }
                }
            };
    }


    /// <summary>
    /// Selects which prefab InstantiateGuitarPick clones. Some values map to prefab fields with
    /// other names: Expansion uses clearGuitarPick and League uses boatGuitarPick.
    /// </summary>
    public enum Icon
    {
        Gold,
        Food,
        Battle,
        Treasure,
        Colosseum,
        Terracotta,
        Age,
        Expansion,
        FTUE,
        Armory,
        Library,
        Emissary,
        League,
        Mercenary
    }


    public EntityController EntityController { get; private set; }


    public GameObject GameObject { get; private set; }

    /// <summary>
    /// The clone is created without a parent or position, so the caller must place it. An Icon
    /// value outside the listed cases throws ArgumentOutOfRangeException before anything is
    /// instantiated.
    /// </summary>
    public static GuitarPick InstantiateGuitarPick(EntityController entityController, Icon icon)
    {
        GameObject go;
        // The prefab references are read from the window manager's UIPrefabFactory on every call.
        UIPrefabFactory uiPrefabs = WinMgr.GetInstance().uiPrefabs;

        switch (icon)
        {
            case Icon.Gold:
                go = UnityEngine.Object.Instantiate(uiPrefabs.goldGuitarPick) as GameObject;
                break;
            case Icon.Food:
                go = UnityEngine.Object.Instantiate(uiPrefabs.foodGuitarPick) as GameObject;
                break;
            case Icon.Battle:
                go = UnityEngine.Object.Instantiate(uiPrefabs.battleGuitarPick) as GameObject;
                break;
            case Icon.Treasure:
                go = UnityEngine.Object.Instantiate(uiPrefabs.treasureGuitarPick) as GameObject;
                break;
            case Icon.Colosseum:
                go = UnityEngine.Object.Instantiate(uiPrefabs.colosseumGuitarPick) as GameObject;
                break;
            case Icon.Terracotta:
                go = UnityEngine.Object.Instantiate(uiPrefabs.terracottaGuitarPick) as GameObject;
                break;
            case Icon.Age:
                go = UnityEngine.Object.Instantiate(uiPrefabs.ageGuitarPick) as GameObject;
                break;
            case Icon.Expansion:
                go = UnityEngine.Object.Instantiate(uiPrefabs.clearGuitarPick) as GameObject;
                break;
            case Icon.FTUE:
                go = UnityEngine.Object.Instantiate(uiPrefabs.FTUEGuitarPick) as GameObject;
                break;
            case Icon.Armory:
                go = UnityEngine.Object.Instantiate(uiPrefabs.armoryGuitarPick) as GameObject;
                break;
            case Icon.Library:
                go = UnityEngine.Object.Instantiate(uiPrefabs.libraryGuitarPick) as GameObject;
                break;
            case Icon.Emissary:
                go = UnityEngine.Object.Instantiate(uiPrefabs.emissaryGuitarPick) as GameObject;
                break;
            case Icon.League:
                go = UnityEngine.Object.Instantiate(uiPrefabs.boatGuitarPick) as GameObject;
                break;
            case Icon.Mercenary:
                go = UnityEngine.Object.Instantiate(uiPrefabs.mercenaryGuitarPick) as GameObject;
                break;
            default:
                throw new ArgumentOutOfRangeException("icon");
        }

        return new GuitarPick(entityController, go);
    }
}
