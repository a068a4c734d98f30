// Stand-in for the engine's Resources and TextAsset: text assets and prefabs (<path>.prefab, see PrefabReader) are files under
// the folder that GAME_RESOURCES_PATH names (default <dataPath>/Resources); anything else loads as null (a missing asset).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
	public class TextAsset : Object
	{
		internal byte[] m_Bytes = new byte[0];
		public byte[] bytes { get { return m_Bytes; } }
		public string text
		{
			get
			{
				using (StreamReader r = new StreamReader(new MemoryStream(m_Bytes), Encoding.UTF8, true)) return r.ReadToEnd();
			}
		}
		public override string ToString() { return text; }
	}

	public static class Resources
	{
		static readonly string[] s_TextExtensions = { ".txt", ".xml", ".json", ".bytes", ".csv", ".html", ".htm", ".yaml" };
		static readonly Dictionary<string, Object> s_Loaded = new Dictionary<string, Object>();

		static string Root
		{
			get
			{
				string p = Environment.GetEnvironmentVariable("GAME_RESOURCES_PATH");
				return string.IsNullOrEmpty(p) ? Application.dataPath + "/Resources" : p;
			}
		}

		public static Object Load(string path) { return Load(path, typeof(Object)); }
		public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }
		// A component type gives that component of the prefab's root.
		public static Object Load(string path, Type systemTypeInstance)
		{
			bool component = typeof(Component).IsAssignableFrom(systemTypeInstance);
			Object o = null;
			if (systemTypeInstance.IsAssignableFrom(typeof(TextAsset))) o = LoadText(path);
			if (o == null && (component || systemTypeInstance.IsAssignableFrom(typeof(GameObject)))) o = LoadPrefab(path);
			if (component && o is GameObject) return ((GameObject)o).GetComponent(systemTypeInstance);
			return o != null && systemTypeInstance.IsInstanceOfType(o) ? o : null;
		}

		static Object LoadText(string path)
		{
			Object o;
			if (!s_Loaded.TryGetValue(path, out o) || o == null)
			{
				o = null;
				string dir = Path.Combine(Root, Path.GetDirectoryName(path) ?? "");
				string file = Path.GetFileName(path);
				if (Directory.Exists(dir))
					foreach (string ext in s_TextExtensions)
					{
						string f = Path.Combine(dir, file + ext);
						if (!File.Exists(f)) continue;
						TextAsset t = new TextAsset();
						t.m_Bytes = File.ReadAllBytes(f);
						t.name = file;
						o = t;
						break;
					}
				if (o != null) s_Loaded[path] = o;
			}
			return o;
		}

		// A prefab is read once into a template (outside the scene); it is cached before its fields are set, so that
		// prefabs may refer to each other.
		static Object LoadPrefab(string path)
		{
			Object o;
			string key = path + ".prefab";
			if (s_Loaded.TryGetValue(key, out o) && o != null) return o;
			string f = Path.Combine(Root, key);
			if (!File.Exists(f)) return null;
			return PrefabReader.Read(f, Path.GetFileName(path), root => s_Loaded[key] = root);
		}

		// The engine's built-in assets (the default font) exist without a file.
		public static Object GetBuiltinResource(Type type, string path)
		{
			Object o = Object.Create(type);
			o.name = Path.GetFileNameWithoutExtension(path);
			return o;
		}

		public static T[] FindObjectsOfTypeAll<T>() where T : Object
		{
			List<T> r = new List<T>();
			foreach (Object o in Engine.FindObjects(typeof(T), true)) r.Add((T)o);
			foreach (Object o in s_Loaded.Values) if (o is T && o) r.Add((T)o);
			return r.ToArray();
		}

		public static void UnloadAsset(Object assetToUnload)
		{
			foreach (KeyValuePair<string, Object> p in new List<KeyValuePair<string, Object>>(s_Loaded))
				if (p.Value == (object)assetToUnload) s_Loaded.Remove(p.Key);
		}

		public static AsyncOperation UnloadUnusedAssets() { return new AsyncOperation(); }
	}
}
