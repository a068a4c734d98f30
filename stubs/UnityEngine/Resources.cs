// Stand-in for the engine's Resources and TextAsset: text assets and prefabs (<path>.prefab, see PrefabReader) are files under
// the folder that GAME_RESOURCES_PATH names (default <dataPath>/Resources); missing art loads as a blank placeholder, anything else as null.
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
		// A component type gives that component of the prefab's root (or of the placeholder's object).
		public static Object Load(string path, Type systemTypeInstance)
		{
			bool component = typeof(Component).IsAssignableFrom(systemTypeInstance);
			Object o = null;
			if (systemTypeInstance.IsAssignableFrom(typeof(TextAsset))) o = LoadText(path);
			if (o == null && (component || systemTypeInstance.IsAssignableFrom(typeof(GameObject)))) o = LoadPrefab(path);
			if (o == null) o = LoadPlaceholder(path, systemTypeInstance);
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

		// Art is not in the repository: a missing texture, shader, material, audio clip, font, atlas, UI font, sprite
		// collection or animation is a blank one of the asked type, named after the file; one per path and kind.
		static readonly Type[] s_ArtTypes = { typeof(Texture), typeof(Shader), typeof(Material), typeof(AudioClip), typeof(Font), typeof(UIAtlas), typeof(UIFont), typeof(tk2dSpriteCollectionData), typeof(tk2dSpriteAnimation) };

		static Object LoadPlaceholder(string path, Type type)
		{
			Type kind = Array.Find(s_ArtTypes, a => a.IsAssignableFrom(type));
			if (kind == null) return null;
			Object o;
			string key = kind.Name + ":" + path;
			if (s_Loaded.TryGetValue(key, out o) && o != null) return o;
			o = Placeholder(type, Path.GetFileName(path));
			s_Loaded[key] = o;
			return o;
		}

		// A component placeholder is that component on a template object (see GameObject.m_Template).
		static Object Placeholder(Type type, string name)
		{
			if (typeof(Component).IsAssignableFrom(type))
			{
				GameObject go = new GameObject(name, true);
				Component c = go.AddComponent(type);
				tk2dSpriteCollectionData collection = c as tk2dSpriteCollectionData;
				if (collection != null)
				{
					collection.spriteCollectionName = name;
					collection.spriteDefinitions = new tk2dSpriteDefinition[0];
					collection.materials = new Material[] { BlankMaterial(name) };
					collection.m_Blank = true;
				}
				tk2dSpriteAnimation animation = c as tk2dSpriteAnimation;
				if (animation != null)
				{
					animation.clips = new tk2dSpriteAnimationClip[0];
					animation.m_BlankCollection = (tk2dSpriteCollectionData)((GameObject)Placeholder(typeof(tk2dSpriteCollectionData), name)).GetComponent(typeof(tk2dSpriteCollectionData));
				}
				UIAtlas atlas = c as UIAtlas;
				if (atlas != null) atlas.spriteMaterial = BlankMaterial(name);
				return go;
			}
			Object o;
			if (type.IsAssignableFrom(typeof(Texture2D))) o = new Texture2D(0, 0);
			else if (type == typeof(Material)) o = BlankMaterial(name);
			else o = Object.Create(type);
			o.name = name;
			return o;
		}

		static Material BlankMaterial(string name)
		{
			Material m = new Material((Shader)null);
			m.name = name;
			return m;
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
