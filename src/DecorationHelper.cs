/*
 * Keeps its entity and sets the entity's display to the default state when it is added to the
 * simulation.
 */
using UnityEngine;

public class DecorationHelper
{
	private EntityController ec;
	
	public DecorationHelper(EntityController ec)
    {
		this.ec = ec;
	}
    
    public void OnAddedToSimulation()
    {
        ec.display.changeState("default");
    }
}
