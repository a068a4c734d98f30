/*
 * Rebuilds tile map chunk meshes from sprite ids. Build walks the chunk grid of every non-empty
 * layer. Unless forced, it skips chunks whose tiles and colors are both clean; it clears the old
 * geometry of the rest and calls BuildForChunk for those that still hold tiles. BuildForChunk
 * copies each tile sprite's vertices and UVs to the tile's position. It colors them from the color
 * chunk or with one clear color, and groups triangle indices by material so that each material in
 * use becomes one submesh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace tk2dRuntime.TileMap
{
	public static class RenderMeshBuilder
	{
   
		public static void BuildForChunk(tk2dTileMap tileMap, SpriteChunk chunk, ColorChunk colorChunk, bool useColor, bool skipPrefabs, int baseX, int baseY)
		{
			var vertices = new List<Vector3>();
			var colors = new List<Color>();
			var uvs = new List<Vector2>();

			var rawData = chunk.spriteIds;
			var tileSize = tileMap.data.tileSize;

			int numTileDefinitions = tileMap.SpriteCollectionInst.spriteDefinitions.Length;
			var tilePrefabs = tileMap.data.tilePrefabs;

			// Chosen before useColor is cleared below, so a chunk without color data still gets
			// the channel's clear color when a channel exists.
			var c = (useColor && tileMap.ColorChannel != null) ? tileMap.ColorChannel.clearColor : Color.white;
			var clearColor = (Color32)c;

			if (colorChunk == null || colorChunk.colors.Length == 0)
				useColor = false;

			int startPt, endPt, loopPt;
			int startY, endY, stepY;
			// Loop bounds and steps come from the sort method, so tiles, and thus their triangles,
			// are emitted in the order that method sets.
			BuilderUtil.GetLoopOrder(tileMap.data.sortMethod, tileMap.partitionSizeX, tileMap.partitionSizeY,
				out startPt, out endPt, out loopPt,
				out startY, out endY, out stepY);

			float ox = 0, oy = 0;
			tileMap.data.GetTileOffset(out ox, out oy);

			var chunkIndices =
				new List<int>[tileMap.SpriteCollectionInst.materials.Length];
			for (int i = 0; i < chunkIndices.Length; ++i)
				chunkIndices[i] = new List<int>();

			// Color corners form a grid one wider than the tiles, so each tile's corners sit at x
			// and x+1 on rows y and y+1.
			var colDimX = tileMap.partitionSizeX + 1;

			for (int y = startY; y != endY; y += stepY) {
				// Odd absolute rows shift right by ox tiles. With ox 0.5 and baseY+y = 3, the tile
				// starts at tileSize.x × (x + 0.5).
				float xOffset = ((baseY + y) & 1) * ox;
				for (int x = startPt; x != endPt; x += loopPt) {
					int spriteId = rawData[y * tileMap.partitionSizeX + x];
					var basePosition = new Vector3(tileSize.x * (x + xOffset), tileSize.y * y, 0);
					if (spriteId < 0 || spriteId >= numTileDefinitions) continue;
					if (skipPrefabs && tilePrefabs[spriteId] != null) continue;
					var spriteDef = tileMap.SpriteCollectionInst.spriteDefinitions[spriteId];
					var baseIndex = vertices.Count;

					for (int i = 0; i < spriteDef.positions.Length; ++i) {

						if (useColor) {
							var c0 = (Color)colorChunk.colors[y * colDimX + x];
							var c1 = (Color)colorChunk.colors[y * colDimX + x + 1];
							var c2 = (Color)colorChunk.colors[(y + 1) * colDimX + x];
							var c3 = (Color)colorChunk.colors[(y + 1) * colDimX + (x + 1)];

							// Bilinear weights: the vertex is taken relative to
							// untrimmedBoundsData[0], shifted by half a tile, divided by the tile
							// size and clamped. A vertex exactly at that point gets weights of 0.5
							// and 0.5, which is the average of all four corners.
							var pos = spriteDef.positions[i] - spriteDef.untrimmedBoundsData[0];
							var v = pos + tileMap.data.tileSize * 0.5f;
							var xFactor = Mathf.Clamp01(v.x / tileMap.data.tileSize.x);
							var yFactor = Mathf.Clamp01(v.y / tileMap.data.tileSize.y);
							var interp = Color.Lerp(Color.Lerp(c0, c1, xFactor), Color.Lerp(c2, c3, xFactor), yFactor);
							colors.Add(interp);
						}
						else {
							colors.Add(clearColor);
						}

						vertices.Add(basePosition + spriteDef.positions[i]);
						uvs.Add(spriteDef.uvs[i]);
					}

					// Indices are offset by baseIndex because each sprite's indices count from its
					// own first vertex.
					var destIndices = chunkIndices[spriteDef.materialId];
					for (int i = 0; i < spriteDef.indices.Length; ++i) {
						destIndices.Add(baseIndex + spriteDef.indices[i]);
					}
				}
			}

			if (chunk.mesh == null) {
				chunk.mesh = tileMap.GetOrCreateMesh();
			}

			chunk.mesh.vertices = vertices.ToArray();
			chunk.mesh.uv = uvs.ToArray();
			chunk.mesh.colors = colors.ToArray();
			// generate the full submesh list
			var materialList = new List<Material>();
			int curSubMesh = 0;
			int curSubMeshOffset = 0;
			// Only materials with indices get a submesh, and materialList is filled in the same
			// order, so submesh n matches material n.
			foreach (var x in chunkIndices) {
				if (x.Count > 0) {
					materialList.Add(tileMap.SpriteCollectionInst.materials[curSubMesh]);
					++curSubMeshOffset;
				}
				++curSubMesh;
			}

			// With no indices at all, the submesh count and the renderer's materials are left
			// unchanged.
			if (curSubMeshOffset > 0) {
				chunk.mesh.subMeshCount = curSubMeshOffset;
				chunk.gameObject.renderer.materials = materialList.ToArray();
				curSubMesh = 0;
				foreach (var x in chunkIndices)
					if (x.Count > 0) {
						chunk.mesh.SetTriangles(x.ToArray(), curSubMesh);
						++curSubMesh;
					}
			}
			chunk.mesh.RecalculateBounds();

			// Normals are recalculated only when render data is serialized.
			if (tileMap.serializeRenderData) {
				chunk.mesh.RecalculateNormals();
			}

			MeshFilter meshFilter = chunk.gameObject.GetComponent<MeshFilter>();
			meshFilter.sharedMesh = chunk.mesh;
		}

		
		public static void Build(tk2dTileMap tileMap, bool editMode, bool forceBuild)
		{
			// optimize for runtime chunks
			bool skipPrefabs = (!editMode);
			bool onlyDirty = (!forceBuild);

			int tileMapLayers = tileMap.data.NumLayers;
			for (int layerIdx = 0; layerIdx < tileMapLayers; ++layerIdx)
			{
				var layer = tileMap.Layers[layerIdx];
				if (layer.IsEmpty)
					continue;

				var layerInfo = tileMap.data.Layers[layerIdx];
				var useColor = (!tileMap.ColorChannel.IsEmpty) && tileMap.data.Layers[layerIdx].useColor;

				for (int yStart = 0; yStart < layer.numRows; ++yStart)
				{
					int ys = yStart * layer.divY;
					for (int xStart = 0; xStart < layer.numColumns; ++xStart)
					{
						int xs = xStart * layer.divX;

						var chunk = layer.GetChunk(xStart, yStart);
						var colorChunk = tileMap.ColorChannel.GetChunk(xStart, yStart);
						bool colorChunkDirty = (colorChunk != null) && colorChunk.Dirty;

						// A dirty color chunk also forces its tile chunk to be rebuilt.
						if (onlyDirty && !colorChunkDirty && !chunk.Dirty)
							continue;

						// Cleared before the emptiness check, so a chunk that lost all its tiles
						// also loses its old geometry.
						if (chunk.mesh != null)
							chunk.mesh.Clear();

						if (chunk.IsEmpty)
							continue;

						bool skipMeshGeneration = layerInfo.skipMeshGeneration;
						// Edit mode builds every chunk; at runtime, layers with skipMeshGeneration
						// keep only the cleared mesh.
						if (editMode || (!editMode && !skipMeshGeneration)) {
							BuildForChunk(tileMap, chunk, colorChunk, useColor, skipPrefabs, xs, ys);
						}

						// Any existing mesh is passed to TouchMesh, whether it was rebuilt or only
						// cleared.
						if (chunk.mesh != null)
							tileMap.TouchMesh(chunk.mesh);
					}
				}
			}
		}
	}
}
