/*
 * Contract for objects that receive a NoTroopsZoneManager reference.
 */
using UnityEngine;

public interface INoTroopsZoneController {
	void SetNoTroopZoneManager(NoTroopsZoneManager ntzm);
}
