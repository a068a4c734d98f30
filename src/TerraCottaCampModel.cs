using System.Collections.Generic;

/// <summary>
/// The terracotta army wonder's statues: while the wonder is activated at home it shows the
/// player's terracotta soldiers and archers (the terra_cotta_soldier and terra_cotta_archer stats)
/// standing in its troop camp formation. They are made from the stats, never saved.
/// </summary>
public class TerraCottaCampModel
{
	private EntityController ec;
	private List<EntityController> m_army;

	public TerraCottaCampModel(EntityController ec)
	{
		this.ec = ec;
		m_army = new List<EntityController>();
	}

	public void Reset()
	{
		m_army.Clear();
	}

	public void OnRemovedFromSimulation()
	{
		RemoveTerraCottaArmy();
	}

	private void AddTroops(TagEnum troopType, int count)
	{
		for (int i = 0; i < count; i++)
		{
			EntityController troop = GameObjectFactory.CreateEntityByConfig(troopType, ec.pm);
			Main.GetInstance().AddToSimulation(troop);
			troop.ForcePosition(ec.isobody.position);
			troop.SetTroopHome(ec);
			ec.MoveTroopToFormation(troop, TroopCampHelper.MethodToFormation.SNAP);
			m_army.Add(troop);
		}
	}

	/// <summary>
	/// Does nothing while the army is already shown.
	/// </summary>
	public void AddTerraCottaArmy()
	{
		if (m_army.Count > 0)
		{
			return;
		}
		AddTroops(TagEnum.soldier, ec.pm.GetTotalStat(TagEnum.terra_cotta_soldier));
		AddTroops(TagEnum.archer, ec.pm.GetTotalStat(TagEnum.terra_cotta_archer));
	}

	public void RemoveTerraCottaArmy()
	{
		if (m_army.Count == 0)
		{
			return;
		}
		// The camp holds exactly these troops and takes them out of the simulation itself.
		if (ec.GetTroops() != null)
		{
			ec.RemoveAllTroopFromSimulation();
		}
		else
		{
			foreach (EntityController troop in m_army)
			{
				Main.GetInstance().RemoveFromSimulation(troop);
			}
		}
		m_army.Clear();
	}
}
