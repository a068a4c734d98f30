/*
 * Builds a "next" action icon that moves the selection to the following entity with this entity's
 * tag and centres the camera on it.
 */
using System;
using System.Collections.Generic;

public class NextHelper
{
	public NextHelper(EntityController ec)
	{
		this.ec = ec;
	}

	public NextHelperConfig Config()
	{
		return this.ec.c.nextHelperConfig;
	}

	public void FillActionIconDataList(List<ActionIconData> actionIconDataList)
	{
		// A non-NULL tagOverride in the config replaces the entity's own id as the lookup tag.
		TagEnum tagEnum = (this.Config().tagOverride != TagEnum.NULL) ? this.Config().tagOverride : this.ec.entityId;
		IList<EntityController> list = Main.GetInstance().tagQuery.Get(tagEnum);
		// With one tagged entity or none there is nowhere to move, so no icon is added.
		if (list.Count <= 1)
		{
			return;
		}
		int index = list.IndexOf(this.ec);
		// The list wraps: with three entities and this one at index 2, the next is index 0. If
		// this entity is absent, IndexOf gives -1 and the first entry is chosen.
		int index2 = (index >= list.Count - 1) ? 0 : (index + 1);
		EntityController nextEntity = list[index2];
		ActionIconData actionIconData = new ActionIconData();
		actionIconData.id = "action_next";
		actionIconData.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_next");
		actionIconData.icon = Tag.GetStringFromTag(nextEntity.entityId);
		actionIconData.action = delegate
		{
			Main.GetInstance().inputHandler.DoUnselect(false);
			Main.GetInstance().inputHandler.DoSelect(nextEntity, false);
			Util.CenterCameraOnIsoPosition(nextEntity.isobody.position, delegate()
			{
			});
		};
		actionIconDataList.Add(actionIconData);
	}

	private EntityController ec;
}
