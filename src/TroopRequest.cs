/*
 * Carries a troop model and a spawn position. Both constructors default the donated flag to false
 * and the summoning entity to TagEnum.NULL.
 */
using UnityEngine;
using UnityEngine;


	public class TroopRequest 
	{
		public TroopModel model;
		public Vector3 position;
		public bool isDonated;
		public TagEnum summoningEntity;

		public TroopRequest (TroopModel model, Vector3 position, bool isDonated = false, TagEnum summoningEntity = TagEnum.NULL)
		{
			this.model = model;
			this.position = position;
			this.isDonated = isDonated;
			this.summoningEntity = summoningEntity;
		}

		public TroopRequest ()
		{
			isDonated = false;
			summoningEntity = TagEnum.NULL;
		}
	}
