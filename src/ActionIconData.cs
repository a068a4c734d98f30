using System;

/// <summary>
/// One button of an entity's action menu. Helpers fill a list of these in FillActionIconDataList;
/// ActionIconController shows the title, icon, cost and time, and runs action on click.
/// A null canDo counts as able to act.
/// </summary>
public class ActionIconData
{
	public string id = string.Empty;
	public string title = string.Empty;
	public string icon = string.Empty;
	public Action action;
	public int cost;
	public TagEnum costType = TagEnum.NULL;
	public int citizensConsumed;
	public Func<bool> canDo;
	public EntityController ent;
	public float time;
	public bool showOnMove;
}
