// Stand-in for 2D Toolkit's tile-map runtime types that src/tk2dRuntime/TileMap/RenderMeshBuilder.cs builds meshes
// from: the map and its data, layers split into sprite chunks, the colour channel and the draw-order helper.
using UnityEngine;

namespace tk2dRuntime.TileMap
{
	public class tk2dTileMap : MonoBehaviour
	{
		public tk2dTileMapData data;
		public tk2dSpriteCollectionData SpriteCollectionInst;
		public Layer[] Layers;
		public ColorChannel ColorChannel;
		public int partitionSizeX = 32, partitionSizeY = 32;
		public bool serializeRenderData;

		public Mesh GetOrCreateMesh() { return new Mesh(); }
		// Marks a rebuilt mesh as changed for the editor's saved render data; at run time there is nothing to mark.
		public void TouchMesh(Mesh mesh) { }
	}

	public enum SortMethod { TopLeft = 1, BottomRight, TopRight }
	public enum TileType { Isometric = 1 }

	public class tk2dTileMapData
	{
		public Vector3 tileSize = Vector3.one;
		public TileType tileType;
		public SortMethod sortMethod;
		public GameObject[] tilePrefabs = new GameObject[0];
		public LayerInfo[] Layers = new LayerInfo[0];

		public int NumLayers { get { return Layers.Length; } }

		// Isometric maps shift every odd row by half a tile in x.
		public void GetTileOffset(out float x, out float y)
		{
			x = tileType == TileType.Isometric ? 0.5f : 0f;
			y = 0f;
		}
	}

	public class LayerInfo
	{
		public bool useColor = true;
		public bool skipMeshGeneration;
	}

	// A layer of numColumns x numRows chunks, each divX x divY tiles.
	public class Layer
	{
		public int divX, divY, numColumns, numRows;
		public SpriteChunk[] spriteChannel = new SpriteChunk[0];

		public SpriteChunk GetChunk(int x, int y) { return spriteChannel[y * numColumns + x]; }
		public bool IsEmpty { get { foreach (SpriteChunk c in spriteChannel) if (!c.IsEmpty) return false; return true; } }
	}

	// One chunk's tile sprite ids, row by row; a negative id is an empty tile.
	public class SpriteChunk
	{
		public int[] spriteIds;
		public Mesh mesh;
		public GameObject gameObject;
		public bool Dirty;

		public bool IsEmpty { get { if (spriteIds != null) foreach (int id in spriteIds) if (id >= 0) return false; return true; } }
	}

	public class ColorChunk
	{
		public Color32[] colors = new Color32[0];
		public bool Dirty;
	}

	public class ColorChannel
	{
		public Color clearColor = Color.white;
		public int numColumns;
		public ColorChunk[] chunks = new ColorChunk[0];

		public ColorChunk GetChunk(int x, int y) { int i = y * numColumns + x; return i >= 0 && i < chunks.Length ? chunks[i] : null; }
		public bool IsEmpty { get { foreach (ColorChunk c in chunks) if (c != null && c.colors.Length > 0) return false; return true; } }
	}

	public static class BuilderUtil
	{
		// The loop bounds for a chunk's tiles, starting at the corner the sort method names (end is exclusive).
		public static void GetLoopOrder(SortMethod sortMethod, int w, int h, out int startX, out int endX, out int stepX, out int startY, out int endY, out int stepY)
		{
			bool right = sortMethod == SortMethod.BottomRight || sortMethod == SortMethod.TopRight;
			bool top = sortMethod == SortMethod.TopLeft || sortMethod == SortMethod.TopRight;
			if (right) { startX = w - 1; endX = -1; stepX = -1; } else { startX = 0; endX = w; stepX = 1; }
			if (top) { startY = h - 1; endY = -1; stepY = -1; } else { startY = 0; endY = h; stepY = 1; }
		}
	}
}
