using System.Collections.Generic;
using UnityEngine;

using Holoville.HOTween;

public class DescriptionHelper {

  EntityController ec;

  public DescriptionHelper(EntityController ec) {
    this.ec = ec;
  }

  public DescriptionHelperConfig Config() {
    return ec.c.descriptionHelperConfig;
  }

  public string GetDisplayName() {
    return Config().GetDisplayName(ec);
  }

  public void Reset() {

  }

  public void FillActionIconDataList(List<ActionIconData> actionIconDataList) {
    // Tutorial camp has no menu
    if (ec.GetAge() < 2) {
      return;
    }

    ActionIconData aid = new ActionIconData();
    aid.id = "action_info";
    aid.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_info");
    aid.icon = "info";
    aid.action = () => {
      // Merc camps always show their own info; other entities open the info window only when not
      // expanded, or when they are roads.
      if (ec.GetTagComponent().HasTag(TagEnum.merc_camp)) {
        ec.ShowMercInfo();
      } else if (!ec.IsSelectionExpanded() || Tag.HasTag(ec, TagEnum.road)) {
        // Roads have no radials but do require info icon
        WinMgr.GetInstance().ShowInfoWin(ec);
      }
    };
    aid.canDo = delegate {
      // Only queued roads are expanded... roads that can be double tapped to expand
      // do not have bases expanded.  The queued roads have radials showing cost in gold.
      if (ec.IsSelectionExpanded() && !Tag.HasTag(ec, TagEnum.road)) { 
        return false;
      }
      return true;
    };
    actionIconDataList.Add(aid);
  }

  public void DoDoubleTapAction() {
    // Tutorial camp has no menu
    if (ec.GetAge() < 2) {
      return;
    }

    if (ec.GetTagComponent().HasTag(TagEnum.merc_camp)) {
      ec.ShowMercInfo();
    } else {
      WinMgr.GetInstance().ShowInfoWin(ec);
    }
  }
}
