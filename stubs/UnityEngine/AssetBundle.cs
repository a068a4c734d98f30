// Stand-in for the engine's AssetBundle: here a bundle is a zip archive on disk or in memory; Load finds an entry by
// name (path without extension) and gives a TextAsset, or a Texture2D for an image asked for as a texture; no bundle gives null.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
	public sealed class AssetBundle : Object
	{
		readonly Dictionary<string, byte[]> m_Entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
		readonly List<Object> m_Loaded = new List<Object>();

		AssetBundle() { }

		public static AssetBundle CreateFromFile(string path)
		{
			if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
			return CreateFromMemoryImmediate(File.ReadAllBytes(path));
		}

		public static AssetBundle CreateFromMemoryImmediate(byte[] binary)
		{
			if (binary == null) return null;
			try
			{
				AssetBundle b = new AssetBundle();
				using (ZipArchive zip = new ZipArchive(new MemoryStream(binary), ZipArchiveMode.Read))
					foreach (ZipArchiveEntry e in zip.Entries)
					{
						if (e.FullName.EndsWith("/")) continue;
						using (Stream s = e.Open())
						using (MemoryStream m = new MemoryStream())
						{
							s.CopyTo(m);
							b.m_Entries[e.FullName] = m.ToArray();
						}
					}
				return b;
			}
			catch (InvalidDataException)
			{
				Debug.LogError("AssetBundle: the data is not a bundle.");
				return null;
			}
		}

		public Object Load(string name, Type type)
		{
			foreach (KeyValuePair<string, byte[]> e in m_Entries)
			{
				string key = e.Key.Substring(0, e.Key.Length - Path.GetExtension(e.Key).Length);
				if (!string.Equals(key, name, StringComparison.OrdinalIgnoreCase) && !key.EndsWith("/" + name, StringComparison.OrdinalIgnoreCase)) continue;
				Object o;
				if (typeof(Texture).IsAssignableFrom(type))
				{
					Texture2D t = new Texture2D(2, 2);
					if (!t.LoadImage(e.Value)) continue;
					o = t;
				}
				else
				{
					TextAsset t = new TextAsset();
					t.m_Bytes = e.Value;
					o = t;
				}
				if (!type.IsInstanceOfType(o)) continue;
				o.name = Path.GetFileName(key);
				m_Loaded.Add(o);
				return o;
			}
			return null;
		}

		public void Unload(bool unloadAllLoadedObjects)
		{
			if (unloadAllLoadedObjects) foreach (Object o in m_Loaded) DestroyImmediate(o);
			m_Loaded.Clear();
			m_Entries.Clear();
			DestroyImmediate(this);
		}
	}
}
