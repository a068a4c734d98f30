/*
 * Lets the owning player clear every gravestone at once: selecting one plays a burst on each
 * gravestone, removes them all from the simulation and then saves the extra map data entity.
 */
using System.Collections.Generic;

public class GravestoneHelper {
  EntityController ec;
  
  public GravestoneHelper(EntityController ec) {
    this.ec = ec;
  }
  
  public bool CanBeSelected() {
    // only the main player
    return ec.pm.id.id == Main.GetInstance().pm.id.id;
  }
  
  public void Select() {
    // Snapshot of the tag query taken before the loop removes its entries.
    List<EntityController> gravestoneList = new List<EntityController>(Main.GetInstance().tagQuery.Get(TagEnum.gravestone));
    
    foreach(EntityController gravestoneEC in gravestoneList) {
      ParticleEffectsMgr.instance.Play(TagEnum.gold_damage, gravestoneEC);
      Main.GetInstance().RemoveFromSimulation(gravestoneEC);
    }
    Main.GetInstance().UpdateEntity(Main.GetInstance().GetExtraMapDataController());
  }
}
