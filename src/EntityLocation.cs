/// <summary>
/// Snapshot of an entity's unique id and its x, y and z isobody position, copied by Get at call
/// time.
/// </summary>
public class EntityLocation
{
	public int uniqueId = 0;
	public float posX = 0.0f;
	public float posY = 0.0f;
	public float posZ = 0.0f;

	public EntityLocation()
	{
	}

	public static EntityLocation Get(EntityController ec)
	{
		EntityLocation el = new EntityLocation();
		el.uniqueId = ec.uniqueId;
		el.posX = ec.isobody.position.x;
		el.posY = ec.isobody.position.y;
		el.posZ = ec.isobody.position.z;
		return el;
	}
}
