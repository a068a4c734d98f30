// Stand-ins for the engine's rendering assets and components (Texture, Texture2D, Shader, Material, Font, Mesh,
// MeshFilter, Renderer, MeshRenderer, GL): blank placeholders that keep what is set and compute mesh/renderer bounds; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Texture : Object
	{
		internal int m_Width, m_Height;
		public int width { get { return m_Width; } }
		public int height { get { return m_Height; } }
	}

	public class Texture2D : Texture
	{
		public Texture2D(int width, int height) { m_Width = width; m_Height = height; format = TextureFormat.ARGB32; }
		public TextureFormat format { get; private set; }
		// A full mip chain, as the engine makes by default.
		public int mipmapCount { get { int m = 1; for (int s = Math.Max(m_Width, m_Height); s > 1; s >>= 1) m++; return m; } }

		// Reads the size from a PNG or JPEG header; the pixels themselves are not kept.
		public bool LoadImage(byte[] data)
		{
			if (data == null || data.Length < 24) return false;
			if (data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G')
			{
				m_Width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
				m_Height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
				format = TextureFormat.ARGB32;
				return true;
			}
			if (data[0] == 0xFF && data[1] == 0xD8)
				for (int i = 2; i + 8 < data.Length;)
				{
					if (data[i] != 0xFF) { i++; continue; }
					int marker = data[i + 1], len = (data[i + 2] << 8) | data[i + 3];
					if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
					{
						m_Height = (data[i + 5] << 8) | data[i + 6];
						m_Width = (data[i + 7] << 8) | data[i + 8];
						format = TextureFormat.RGB24;
						return true;
					}
					i += 2 + len;
				}
			return false;
		}
	}

	public sealed class Shader : Object
	{
		static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
		Shader(string name) { this.name = name; }

		// Any shader name resolves to one shared placeholder per name.
		public static Shader Find(string name)
		{
			Shader s;
			if (name == null) return null;
			if (!s_Shaders.TryGetValue(name, out s) || s == null) s_Shaders[name] = s = new Shader(name);
			return s;
		}
	}

	public class Material : Object
	{
		readonly Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
		readonly Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();

		public Material(Shader shader) { this.shader = shader; name = ""; }
		public Material(Material source)
		{
			name = source.name;
			shader = source.shader;
			renderQueue = source.renderQueue;
			foreach (KeyValuePair<string, Color> p in source.m_Colors) m_Colors[p.Key] = p.Value;
			foreach (KeyValuePair<string, Texture> p in source.m_Textures) m_Textures[p.Key] = p.Value;
		}
		// The 4.x engine compiles a shader from source text here; the stand-in keeps a shader named after it.
		public Material(string contents)
		{
			int q1 = contents.IndexOf('"'), q2 = q1 < 0 ? -1 : contents.IndexOf('"', q1 + 1);
			shader = Shader.Find(q2 > q1 ? contents.Substring(q1 + 1, q2 - q1 - 1) : contents);
		}

		public Shader shader { get; set; }
		public int renderQueue { get; set; }
		public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
		public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

		public void SetColor(string propertyName, Color c) { m_Colors[propertyName] = c; }
		public Color GetColor(string propertyName) { Color c; return m_Colors.TryGetValue(propertyName, out c) ? c : Color.white; }
		public void SetTexture(string propertyName, Texture t) { m_Textures[propertyName] = t; }
		public Texture GetTexture(string propertyName) { Texture t; m_Textures.TryGetValue(propertyName, out t); return t; }
		// No device: there is no pass to activate.
		public bool SetPass(int pass) { return false; }
	}

	public sealed class Font : Object { }

	public sealed class Mesh : Object
	{
		Vector3[] m_Vertices = new Vector3[0];
		List<int[]> m_SubMeshes = new List<int[]> { new int[0] };

		public Mesh() { name = ""; }

		public Vector3[] vertices { get { return (Vector3[])m_Vertices.Clone(); } set { m_Vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); } }
		public Vector2[] uv { get; set; }
		public Color[] colors { get; set; }
		public Bounds bounds { get; set; }

		public int[] triangles
		{
			get { List<int> all = new List<int>(); foreach (int[] t in m_SubMeshes) all.AddRange(t); return all.ToArray(); }
			set { m_SubMeshes = new List<int[]> { (int[])(value ?? new int[0]).Clone() }; }
		}
		public int subMeshCount
		{
			get { return m_SubMeshes.Count; }
			set { while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]); if (value >= 1 && m_SubMeshes.Count > value) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value); }
		}
		public void SetTriangles(int[] tris, int submesh) { m_SubMeshes[submesh] = (int[])tris.Clone(); }

		public void Clear()
		{
			m_Vertices = new Vector3[0]; uv = null; colors = null;
			m_SubMeshes = new List<int[]> { new int[0] };
			bounds = new Bounds();
		}
		public void RecalculateBounds()
		{
			if (m_Vertices.Length == 0) { bounds = new Bounds(); return; }
			Bounds b = new Bounds(m_Vertices[0], Vector3.zero);
			foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
			bounds = b;
		}
		// Nothing is lit or drawn, so there are no normals to compute.
		public void RecalculateNormals() { }
	}

	public sealed class MeshFilter : Component
	{
		public Mesh sharedMesh { get; set; }
		public Mesh mesh { get { return sharedMesh; } set { sharedMesh = value; } }
	}

	public class Renderer : Component
	{
		Material[] m_Materials = new Material[0];
		int m_InstancedFor;   // this renderer's id once it owns its materials; a copy made by Instantiate has another id

		public bool enabled { get; set; } = true;
		public bool castShadows { get; set; } = true;
		public bool receiveShadows { get; set; } = true;

		public Material sharedMaterial
		{
			get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
			set { SetFirst(value); m_InstancedFor = 0; }
		}
		public Material[] sharedMaterials { get { return (Material[])m_Materials.Clone(); } set { m_Materials = (Material[])value.Clone(); m_InstancedFor = 0; } }

		// As in the engine, reading material(s) gives this renderer its own copies of the shared materials.
		public Material material
		{
			get { Instance(); return sharedMaterial; }
			set { SetFirst(value); m_InstancedFor = GetInstanceID(); }
		}
		// Arrays are replaced, never changed in place, as copies made by Instantiate share them.
		void SetFirst(Material m) { Material[] a = m_Materials.Length == 0 ? new Material[1] : (Material[])m_Materials.Clone(); a[0] = m; m_Materials = a; }
		public Material[] materials { get { Instance(); return (Material[])m_Materials.Clone(); } set { m_Materials = (Material[])value.Clone(); m_InstancedFor = GetInstanceID(); } }
		void Instance()
		{
			if (m_InstancedFor == GetInstanceID()) return;
			Material[] a = new Material[m_Materials.Length];
			for (int i = 0; i < a.Length; i++)
				if (m_Materials[i] != null) { a[i] = new Material(m_Materials[i]); a[i].name = m_Materials[i].name + " (Instance)"; }
			m_Materials = a;
			m_InstancedFor = GetInstanceID();
		}
	}

	public class MeshRenderer : Renderer { }

	public static class GL
	{
		public const int LINES = 1;
		public static void PushMatrix() { }
		public static void PopMatrix() { }
		public static void Begin(int mode) { }
		public static void End() { }
		public static void Color(Color c) { }
		public static void Vertex(Vector3 v) { }
	}
}
