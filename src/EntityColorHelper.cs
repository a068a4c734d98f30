using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Colours an entity and passes the same colour on to its group objects.
/// </summary>
public class EntityColorHelper
{
	private readonly EntityController entityController;

	public EntityColorHelper(EntityController entityController)
	{
		this.entityController = entityController;
	}

	/// <summary>
	/// Set the color of the entity AND its footprint.
	/// </summary>
	/// <param name="color">Color which should be set.</param>
	public void SetEntityColor(Color color)
	{
		entityController.display.EntityColor = color;

		//color decorations
		List<EntityController> decorations = entityController.GetGroupObjects();
		foreach (EntityController decoration in decorations)
		{
			// Goes through each decoration's own SetEntityColor, so their groups get the colour
			// too.
			decoration.SetEntityColor(color);
		}
	}

	/// <summary>
	/// Returns the current color of the EntityController.display.
	/// </summary>
	/// <returns>The current EntityColor of the EntityController.display.</returns>
	public Color GetEntityColor()
	{
		return entityController.display.EntityColor;
	}
}
