/*
 * Manages the child entities that make up a grouped entity such as a gate. Children are created
 * from config once per group id, parented under the parent's display, shown or hidden by group,
 * and forced back to their configured offsets whenever the parent moves. Opening and closing
 * switch every child's display state by level and shift two road pieces in depth once per real
 * change. When the parent leaves the simulation, all children return to the entity pool and the
 * group records are cleared.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

public class GroupHelper {
  /// <summary>
  /// Opening adds this depth to ne_road and nw_road and closing subtracts it, so a matched open and
  /// close cancel out.
  /// </summary>
  public const float GATE_DEPTH_SORT_SHIFT = 3.0f;

  EntityController ec;
  public List<EntityController> children;
  HashSet<string> addedGroups;
  Dictionary<EntityController, Vector3> m_childPositions;
  /// <summary>
  /// Makes the depth shift happen only on a real change; repeated open calls still refresh display
  /// states but do not shift again.
  /// </summary>
  bool m_isOpen;

  public GroupHelper(EntityController ec) {
    this.ec = ec;
    this.children = new List<EntityController>();
    this.addedGroups = new HashSet<string>();
    m_childPositions = new Dictionary<EntityController, Vector3>();
  }
  
  public void ReleaseChildren() {
    foreach (EntityController childEC in children) {
      GameObjectFactory.AddToEntityPool(Tag.GetTagFromString(childEC.name), childEC);
    }
    children.Clear();
    addedGroups.Clear();
  }

  public void OnRemovedFromSimulation() {
    ReleaseChildren();
  }

  public List<EntityController> GetGroupObjects() {
    return children;
  }

  public void ChangeGateDisplaysToOpen() {
    // Levels below 1 are clamped, so level 0 gives "level_1_open".
    string state = "level_" + Math.Max(ec.GetLevel(), 1) + "_open";
    bool goingToOpen = false;
    if (!m_isOpen) {
      m_isOpen = true;
      goingToOpen = true;
    }
    foreach (EntityController childEC in children) {
      if (goingToOpen && childEC.gameObject.activeSelf) {
        if (childEC.name == "ne_road") {
          childEC.display.transform.Translate(new Vector3(0f, 0f, GATE_DEPTH_SORT_SHIFT));
        }
        if (childEC.name == "nw_road") {
          childEC.display.transform.Translate(new Vector3(0f, 0f, GATE_DEPTH_SORT_SHIFT));
        }
      }

      childEC.display.changeState(state);      
    }
  }
  
  public void ChangeGateDisplaysToClose() {
    string state = "level_" + Math.Max(ec.GetLevel(), 1) + "_default";
    bool goingToClose = false;
    if (m_isOpen) {
      m_isOpen = false;
      goingToClose = true;
    }
    foreach (EntityController childEC in children) {
      if (goingToClose && childEC.gameObject.activeSelf) {
        if (childEC.name == "ne_road") {
          childEC.display.transform.Translate(new Vector3(0f, 0f, -GATE_DEPTH_SORT_SHIFT));
        }
        if (childEC.name == "nw_road") {
          childEC.display.transform.Translate(new Vector3(0f, 0f, -GATE_DEPTH_SORT_SHIFT));
        }
      }
      childEC.display.changeState(state);
    }
  }
  
  public GroupHelperConfig Config() {
    return ec.c.groupHelperConfig;
  }

  public bool HasGroupId(string groupId) {
    return Config().groups.ContainsKey(groupId);
  }

  public void ShowGroupObjects(string groupId) {
    // create children if not already added
    if (!addedGroups.Contains(groupId)) {
      // The indexer throws for an unknown id; HasGroupId lets callers check first.
      var groupChildConfigs = Config().groups[groupId];
      foreach (var groupChildConfig in groupChildConfigs) {
        EntityController childEC = GameObjectFactory.CreateEntityByConfig(groupChildConfig.entityId, ec.pm);
        GroupChild gc = childEC.GetGroupChild();
        gc.parent = ec;
        gc.isChild = true;
        gc.groupId = groupId;
        children.Add(childEC);
        // UpdateGroupPositions reads this entry for every child, so each child gets one when it is
        // created.
        m_childPositions[childEC] = groupChildConfig.position;
      }
      // Marks the group as built, so later calls only reactivate its existing children.
      addedGroups.Add(groupId);
    }
    
    // show the children with groupId
    foreach (var childEC in children) {
      var gc = childEC.GetGroupChild();
      if (gc.groupId == groupId) {
        childEC.gameObject.SetActive(true);
        Util.Parent(childEC.gameObject, ec.display.display);
        // The local position is zeroed here and then replaced by the configured offset in
        // UpdateGroupPositions.
        childEC.transform.localPosition = Vector3.zero;
      }
    }
    
    UpdateGroupPositions();
  }

  public void HideGroupObjects(string groupId) {
    // Hiding a group that was never shown does nothing.
    if (addedGroups.Contains(groupId)) {
      foreach (var childEC in children) {
        var gc = childEC.GetGroupChild();
        if (gc.groupId == groupId) {
          childEC.gameObject.SetActive(false);
        }
      }
    }
  }
  
  public Dictionary<EntityController, Vector3> GetGroupPositions() {
    return m_childPositions;
  }

  public void OnMoveStart() {
    UpdateGroupPositions();
  }

  public void OnMoving() {
    UpdateGroupPositions();
  }

  public void OnMoveComplete() {
    UpdateGroupPositions();
  }

  public void UpdateGroupPositions() {
    foreach (EntityController childEC in children) {
      childEC.ForcePosition(m_childPositions[childEC]);
    }
  }
  
  public void AddBlips(ref GameObjectGroup gog) {
    foreach(var childEC in children) {
      childEC.display.AddBlippers(ref gog);
    }
  }
}
