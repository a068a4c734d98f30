using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps texture memory under a cap: tracks the textures of the materials it is told about
/// (clones share their source's texture), and once a second, while the tracked textures that are
/// loaded add up to more than the cap, unloads the oldest that are not marked permanent. The
/// engine loads an unloaded texture again when it is next drawn.
/// </summary>
public class TextureUnloadManager
{
	private const float CHECK_INTERVAL = 1f;

	static TextureUnloadManager m_instance;

	private bool m_enabled;
	private long m_capBytes;
	private float m_checkCooldown;
	private Dictionary<Texture, TextureUnloadRecord> m_records = new Dictionary<Texture, TextureUnloadRecord>();
	// Oldest first, the order of unloading.
	private List<TextureUnloadRecord> m_order = new List<TextureUnloadRecord>();

	public static TextureUnloadManager getInstance()
	{
		if (m_instance == null)
		{
			m_instance = new TextureUnloadManager();
		}
		return m_instance;
	}

	public static int GetBitsPerPixel(TextureFormat format)
	{
		switch (format)
		{
			case TextureFormat.PVRTC_RGB2:
			case TextureFormat.PVRTC_RGBA2:
				return 2;
			case TextureFormat.DXT1:
			case TextureFormat.PVRTC_RGB4:
			case TextureFormat.PVRTC_RGBA4:
			case TextureFormat.ETC_RGB4:
			case TextureFormat.ATC_RGB4:
				return 4;
			case TextureFormat.Alpha8:
			case TextureFormat.DXT5:
			case TextureFormat.ATC_RGBA8:
				return 8;
			case TextureFormat.ARGB4444:
			case TextureFormat.RGBA4444:
			case TextureFormat.RGB565:
				return 16;
			case TextureFormat.RGB24:
				return 24;
			default:
				return 32;
		}
	}

	/// <summary>
	/// Bytes of all mip levels; a texture that is not a Texture2D counts as 32 bits, one level.
	/// </summary>
	public static int CalculateTextureSizeBytes(Texture texture)
	{
		if (texture == null)
		{
			return 0;
		}
		Texture2D tex2d = texture as Texture2D;
		int bpp = tex2d != null ? GetBitsPerPixel(tex2d.format) : 32;
		int levels = tex2d != null ? System.Math.Max(1, tex2d.mipmapCount) : 1;
		long bits = 0;
		int w = texture.width, h = texture.height;
		for (int i = 0; i < levels; i++)
		{
			bits += (long)System.Math.Max(1, w) * System.Math.Max(1, h) * bpp;
			w /= 2;
			h /= 2;
		}
		return (int)System.Math.Min(int.MaxValue, bits / 8);
	}

	public void EnableWithCap(int capBytes)
	{
		m_enabled = true;
		m_capBytes = capBytes;
	}

	private TextureUnloadRecord Track(Material material)
	{
		if (material == null || material.mainTexture == null)
		{
			return null;
		}
		Texture texture = material.mainTexture;
		TextureUnloadRecord record;
		if (!m_records.TryGetValue(texture, out record))
		{
			record = new TextureUnloadRecord(texture);
			m_records[texture] = record;
			m_order.Add(record);
		}
		if (!record.m_materials.Contains(material))
		{
			record.m_materials.Add(material);
		}
		record.m_unloaded = false;
		return record;
	}

	/// <summary>
	/// The clone shows its source's texture, so both are kept in one record.
	/// </summary>
	public void OnCloneMaterial(Material source, Material clone)
	{
		TextureUnloadRecord record = Track(source);
		if (record != null && clone != null && !record.m_materials.Contains(clone))
		{
			record.m_materials.Add(clone);
		}
	}

	private void MarkAsPermanent(Material[] materials)
	{
		foreach (Material material in materials)
		{
			TextureUnloadRecord record = Track(material);
			if (record != null)
			{
				record.m_permanent = true;
			}
		}
	}

	public void MarkAsPermanent(GameObject go)
	{
		if (go == null)
		{
			return;
		}
		foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
		{
			MarkAsPermanent(renderer.sharedMaterials);
		}
	}

	public void MarkAsPermanent(tk2dSpriteCollectionData collection)
	{
		if (collection != null && collection.materials != null)
		{
			MarkAsPermanent(collection.materials);
		}
	}

	public TextureUnloadRecord DebugGetTextureUnloadRecord(Texture texture)
	{
		TextureUnloadRecord record;
		if (texture == null || !m_records.TryGetValue(texture, out record))
		{
			return null;
		}
		return record;
	}

	/// <summary>
	/// The old world's textures are no longer shown, so the cap is checked on the next tick.
	/// </summary>
	public void OnResetWorld()
	{
		m_checkCooldown = 0f;
	}

	public void FixedUpdate()
	{
		if (!m_enabled)
		{
			return;
		}
		m_checkCooldown -= Time.fixedDeltaTime;
		if (m_checkCooldown > 0f)
		{
			return;
		}
		m_checkCooldown = CHECK_INTERVAL;

		long loaded = 0;
		foreach (TextureUnloadRecord record in m_order)
		{
			if (!record.m_unloaded)
			{
				loaded += record.m_sizeBytes;
			}
		}
		for (int i = 0; i < m_order.Count && loaded > m_capBytes; i++)
		{
			TextureUnloadRecord record = m_order[i];
			if (!record.m_permanent && !record.m_unloaded)
			{
				record.m_unloaded = true;
				loaded -= record.m_sizeBytes;
				Resources.UnloadAsset(record.m_texture);
			}
		}
	}
}
