using UnityEngine;
using System.Collections.Generic;

public class CitizenHomeHelper
{
	public CitizenHomeHelper(EntityController ec){
		this.ec = ec;
	}
	
	private EntityController ec;
	private static int NUM_CITIZENS_PER_HOME = 2;
	
	private List<EntityController> m_citizens;
	private string m_citizen_name_f;
	
	private string m_citizen_name;
	
	public int NumCitizens() {
		return m_citizens.Count;
	}
	
	public void Reset()
	{
		m_citizens = new List<EntityController>();
		m_citizensBeingTransfered = false;
	}
	
	public void OnAddedToSimulation() {
		ec.UpdateDisplay();
	}

    public void OnRemovedFromSimulation()
    {
        // Away from a peaceful home, or while the world is still filling, citizens stay listed so
        // they survive the removal.
        if (!Main.GetInstance().IsAtPeacefulHome() || ! GlobalVars.isWorldFinishedPopulating ) {
			return;
		}
		Main.GetInstance().citizenManager.RemoveCitizens (m_citizens);
		m_citizens.Clear();
	}
	
	
	private bool m_citizensBeingTransfered;
	
	public void FixedUpdate() {
		if( ! Main.GetInstance().IsAtPeacefulHome() )
        {
            return;
        }

        //Check if all citizens have been removed because they were all acquired, add new ones
        if ( !m_citizensBeingTransfered ) 
        {
            // Refills only after every citizen has gone, not when partly short. Extras above the
            // per-home count are handed back to the manager.
            if ( m_citizens.Count == 0 && GetNumCitizensPerHome() > m_citizens.Count ) {
                Main.GetInstance().citizenManager.AddCitizens(GetCitizens());
                Main.GetInstance().updateHud(Main.GetInstance().pm);
		    }
            else if (GetNumCitizensPerHome() < m_citizens.Count)
            {
                Main.GetInstance().citizenManager.RemoveCitizens(m_citizens);
                Main.GetInstance().updateHud(Main.GetInstance().pm);
            }
        }
	}
	
	public void AcceptCitizenTransfer( List<EntityController> citizens) {
		// Takes ownership of the caller's list rather than copying it.
		m_citizens = citizens;
		foreach( EntityController citizen in m_citizens ) {
			citizen.SetCitizenHome( ec );
		}
	}
	
	public List<EntityController> GetCitizensForTransfer() {
		List<EntityController> arr = new List<EntityController>();
		arr.AddRange( m_citizens ); 
		m_citizens.Clear();
		// Once set, this flag is never cleared except by Reset, so the automatic refill stays off
		// for this home afterward.
		m_citizensBeingTransfered = true;
		return arr;
	}
	
	public List<EntityController> GetCitizens() {
		if( m_citizens.Count == 0 ) {
			int numCitizens = GetNumCitizensPerHome();
			for( int i = 0; i < numCitizens; ++i ) {
				
				// Odd indices are male and even ones female, so the default two per home gives one
				// citizen_f and one citizen.
				TagEnum citizenType = (i % 2 == 1 ? TagEnum.citizen : TagEnum.citizen_f);
				EntityController tmpCitizen = GameObjectFactory.CreateEntityByConfig (citizenType, ec.pm);

                EntityController citizen = tmpCitizen;
                Main.GetInstance().AddToSimulation(tmpCitizen);

                citizen.SetCitizenHome(ec);
                m_citizens.Add(citizen);
            }
        }

        return m_citizens;
    }
	
	//HOUSING INTERFACE BELOW
	//START
	public float GetBuildTime() {
		return 0;
	}
	
	
	public TagEnum GetCostType() {
		return TagEnum.GEMS;
	}
	
	
	public int GetCostAmount() {
		return 0;
	}
	
	public int GetNumRequiredCitizens(){
		return 0;
	}
	
	public int GetNumCitizensPerHome() {
        if( ec.GetTagComponent().HasTag(TagEnum.town_hall) )
        {
            // The town hall's citizen count comes from a player stat instead of the fixed 2.
            return ec.pm.GetTotalStat(TagEnum.TOWN_HALL_CITIZEN_BONUS);
        }
		return NUM_CITIZENS_PER_HOME;
	}

    public void RemoveCitizen( EntityController citizen )
    {
        this.m_citizens.Remove( citizen );
    }

    public void AddCitizen(EntityController citizen)
    {
        this.m_citizens.Add(citizen);
    }
}
