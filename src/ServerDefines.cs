/// <summary>
/// Maps each BlobType value to its lowercase name, and returns an empty string for any value the
/// switch does not list.
/// </summary>
public class ServerDefines
{


	public static string BlobTypeToString(BlobType blobType)
	{
		switch (blobType)
		{
			case BlobType.WORLD:
				return "world";
			case BlobType.INVENTORY:
				return "inventory";
			case BlobType.CAMPAIGN:
				return "campaign";
			case BlobType.NATION:
				return "nation";
			case BlobType.ACHIEVEMENTS:
				return "achievements";
			case BlobType.ENTITIES:
				return "entities";
			case BlobType.COMPONENTS:
				return "components";
		}
		return string.Empty;
	}

}
