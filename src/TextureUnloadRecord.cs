using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// TextureUnloadManager's bookkeeping for one texture: where it came from, its size, the
/// materials that show it, and whether it may be unloaded.
/// </summary>
public class TextureUnloadRecord
{
	public Texture m_texture;
	public string m_textureFilepath;
	public int m_sizeBytes;
	public bool m_permanent;
	public bool m_unloaded;
	public List<Material> m_materials = new List<Material>();

	public TextureUnloadRecord(Texture texture)
	{
		m_texture = texture;
		m_textureFilepath = texture.name;
		m_sizeBytes = TextureUnloadManager.CalculateTextureSizeBytes(texture);
	}
}
