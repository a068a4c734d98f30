using System.Collections.Generic;

/// <summary>
/// Kept on the map's single tilesetter entity: the name of the ground tileset the map is shown
/// with. Setting or loading it switches Main's tileset, so a visited map shows its owner's ground.
/// </summary>
public class TilesetHelper
{
	private EntityController ec;
	private string m_tileset = "default";

	public TilesetHelper(EntityController ec)
	{
		this.ec = ec;
	}

	public void SetTileset(string tileset)
	{
		m_tileset = string.IsNullOrEmpty(tileset) ? "default" : tileset;
		Main.GetInstance().ChangeTileset(m_tileset);
	}

	public object GetSaveObject()
	{
		Dictionary<string, object> saveDict = new Dictionary<string, object>();
		saveDict["tileset"] = m_tileset;
		return saveDict;
	}

	public void LoadObject(object obj)
	{
		Dictionary<string, object> saveDict = obj as Dictionary<string, object>;
		if (saveDict != null && saveDict.ContainsKey("tileset"))
		{
			SetTileset(saveDict["tileset"] as string);
		}
	}
}
