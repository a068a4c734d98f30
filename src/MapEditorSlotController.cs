/*
 * One map-editor slot groups matching entities under one title and shows the first entity's
 * sprite. Matching means the same entity id and level, and all goody-ruin variants count as one
 * kind. The title counts the entities, and clicks go through InputHandler to the callback given to
 * Init.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using Holoville.HOTween.Core;

public class MapEditorSlotController : MonoBehaviour 
{
    public UILabel titleLabel;
    public UILabel idLabel;
    public GameObject frontWin;
    public tkUISprite frontSprite;
    public UISprite backSprite;
    public UITweener slideIn;
    List<EntityController> m_ecs;
    Action<MapEditorSlotController> m_onClick;

    public MapEditorSlotController()
    {
        m_ecs = new List<EntityController>();
    }

    public bool HasEntity(EntityController ec) {
        return m_ecs.Contains(ec);
    }

    /// <summary>
    /// Duplicates are ignored, so the count in the title counts distinct entities.
    /// </summary>
    public void AddEntity(EntityController ec) {
        if (m_ecs.Contains(ec))
            return;
        m_ecs.Add(ec);
    }

    public void RemoveEntity(EntityController ec) {
        if (m_ecs.Contains(ec))
            m_ecs.Remove(ec);
        else
            DBG.Log("Trying to remove element that does not exist", DBG.LogSeverity.WARN);
    }

    /// <summary>
    /// Throws on an empty slot, as List indexing does; GetTitle checks the count first.
    /// </summary>
    public EntityController GetFirstEntity() {
        return m_ecs[0];
    }

    public int GetQuantity() {
        return m_ecs.Count;
    }

    public void Refresh()
    {
        titleLabel.text = GetTitle();
    }

    public void Animate(bool dir) {
        if (dir)
            slideIn.PlayForward();
        else
            slideIn.PlayReverse();
    }

    string GetTitle() {
        if (m_ecs.Count == 0)
            return string.Empty;
        string title = GetFirstEntity().GetDisplayName();
        // A level is shown only for entities whose max level is above 0. For example, three
        // level-2 entities give "Name <level text>2 x3".
        if (GetFirstEntity().GetMaxLevel() > 0)
            title += " " + Main.GetInstance().miscMessagesMgr.GetWithLoc("map_editor_level") + GetFirstEntity().GetLevel().ToString();
        if (m_ecs.Count > 1)
            title += " x" + m_ecs.Count.ToString();
        return title;
    }

    public bool IsEntityMatch(EntityController ec) {
        // Any two goody-ruin variants match whatever their level; other entities need the same id
        // and the same level. Requires the slot to be non-empty.
        if (IsGoodyRuin(ec) && IsGoodyRuin(GetFirstEntity()))
            return true;
        return GetFirstEntity().entityId == ec.entityId && GetFirstEntity().GetLevel() == ec.GetLevel();
    }

    public bool IsGoodyRuin(EntityController ec) {
        switch (ec.entityId) {
        case TagEnum.GoodyRuins:
        case TagEnum.GoodyRuins2:
        case TagEnum.GoodyRuins3:
        case TagEnum.GoodyRuins4:
        case TagEnum.GoodyRuins5:
        case TagEnum.GoodyRuins6:
            return true;
        default:
            return false;
        }
    }

    public void Init(EntityController ec, Action<MapEditorSlotController> OnClick) {
        m_onClick = OnClick;
        AddEntity(ec);
        string name = GetFirstEntity().name;
        titleLabel.text = GetTitle();
        idLabel.text = GetFirstEntity().name;

        // The sprite is set up only when UIImageConfig has an entry for the entity's GameObject
        // name; it is drawn at 0.66 of its pixel-perfect size.
        UIImageConfig uc = UIImageConfig.Get(name);
        if (uc != null)
        {
            frontSprite.UsesTK = false;
            frontSprite.SetUISpriteNameUsingXmlId(name, false);
            WinMgr.MakePixelPerfectTimesPercent(frontSprite, 0.66f);
            frontSprite.SetUIZPosition(-100);
        }
        // The handler passes this slot to the callback so the caller knows which slot was clicked.
        GetComponent<InputHandler>().OnClickAction = () => m_onClick(this);
    }
}
