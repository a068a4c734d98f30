/*
 * Draws every no-troop cell of the world as a single mesh on displayObject and fades it out in
 * timed pulses. RebuildMesh turns the world's cell list into one quad per cell, and Reset leaves
 * the mesh empty. Show displays the mesh at a fixed alpha, while Pulse and DelayedPulse start a
 * fade that Update drives each frame until alpha reaches zero and the object is hidden. Awake must
 * run first because it fetches the filter and renderer that every other method uses.
 */
using UnityEngine;
using System.Collections.Generic;

public class NoTroopsZoneManager : MonoBehaviour {
		/// <summary>
		/// Alpha falls by this much per second, so a pulse starting at ALPHA_MAX (0.2) hides the
		/// mesh after about 2 seconds.
		/// </summary>
		private const float ALPHA_DECAY_SPEED = 0.1f;
		private const float ALPHA_MAX = 0.2f;
		public GameObject displayObject;

		private MeshFilter m_filter;
		private float alpha = ALPHA_MAX;
		private MeshRenderer m_renderer;

		private List<Vector3> m_rebuildVerts;
		private List<int> m_rebuildIndices;
		private float m_zValue;
		private bool m_pulse;
		private float m_delay;
		private bool m_inDelay;

		/// <summary>
		/// When false, Pulse returns early, so neither direct nor delayed pulses show the mesh.
		/// </summary>
		private static bool ENABLED = true;
		private void Awake() {
				// This evaluates to 690 and is the z used for every quad's vertices.
				m_zValue = (Vector3.forward * 690f).z;

				m_filter = displayObject.GetComponent<MeshFilter>();
				m_renderer = displayObject.GetComponent<MeshRenderer>();

				m_rebuildVerts = new List<Vector3>();
				m_rebuildIndices = new List<int>();

				// The mesh stays hidden until Show or Pulse turns it on.
				displayObject.SetActive(false);
		}
		/// <summary>
		/// The vertex and index lists are fields that are cleared and refilled on each rebuild. The
		/// index arithmetic assumes each quad from ConvertWorldXYToRenderQuad has exactly four
		/// vertices.
		/// </summary>
		public void RebuildMesh() {

				if (m_filter.mesh == null) {
						m_filter.mesh = new Mesh();
				}
				Mesh newmesh = m_filter.mesh;
				// Clearing first drops the old triangles, so the new vertex array can be assigned
				// even when it is shorter than before.
				newmesh.Clear();

				m_rebuildVerts.Clear();
				m_rebuildIndices.Clear();

				World world = Main.GetInstance().m_world;
				List<ushort> cells = world.GetNoTroopCells();

				int cellIndex = 0;
				foreach (ushort _cell in cells) {
						// For example, the third cell (cellIndex 2) owns vertices 8 to 11 and adds
						// the triangles (8,9,10) and (8,10,11).
						int xmIndex = cellIndex * 4;
						int x, y;
						world.ConvertIndexToXY(_cell, out x, out y);
						
						// two triangles per cell
						m_rebuildIndices.Add(xmIndex);
						m_rebuildIndices.Add(xmIndex + 1);
						m_rebuildIndices.Add(xmIndex + 2);
						m_rebuildIndices.Add(xmIndex);
						m_rebuildIndices.Add(xmIndex + 2);
						m_rebuildIndices.Add(xmIndex + 3);

						// populate verts
						Vector3[] verts = world.ConvertWorldXYToRenderQuad(x, y, m_zValue);
						m_rebuildVerts.AddRange(verts);

						cellIndex++;
				}

				// Vertices are assigned before triangles because Unity checks triangle indices
				// against the current vertex count.
				newmesh.vertices = m_rebuildVerts.ToArray();
				newmesh.triangles = m_rebuildIndices.ToArray();
		}

		/// <summary>
		/// Update counts this delay down and then calls Pulse; calling again restarts the countdown
		/// with the new delay.
		/// </summary>
		public void DelayedPulse(float delay) {
				m_delay = delay;
				m_inDelay = true;
		}

	
		/// <summary>
		/// A fixed alpha of 0.25 is set without clearing m_pulse, so a running pulse overwrites it
		/// on the next Update.
		/// </summary>
		public void Show() {
				Color c = m_renderer.material.color;
				c.a = (0.25f);
				m_renderer.material.color = c;
				displayObject.SetActive(true);
		}

		public void Hide() {
				displayObject.SetActive(false);
		}

		public void Pulse() {
				if (ENABLED == false) {
						return;
				}
				
				m_pulse = true;
				alpha = ALPHA_MAX;
				displayObject.SetActive(true);
		}

		/// <summary>
		/// Does the same mesh setup as RebuildMesh but assigns empty arrays, so nothing is drawn.
		/// </summary>
		public void Reset() {
				if (m_filter.mesh == null) {
						m_filter.mesh = new Mesh();
				}
				Mesh newmesh = m_filter.mesh;
				newmesh.Clear();

				m_rebuildVerts.Clear();
				m_rebuildIndices.Clear();

				newmesh.vertices = m_rebuildVerts.ToArray();
				newmesh.triangles = m_rebuildIndices.ToArray();
		}

		void Update() {
				if (m_inDelay) {
						// With a delay of 0 the pulse fires on the first Update; otherwise it
						// fires on the first Update after the remaining delay reaches zero or
						// below.
						if (m_delay > 0f) {
								m_delay -= Time.deltaTime;
						}
						else {
								Pulse();
								m_inDelay = false;
						}
				}
				if (m_pulse) {
						// Decay follows frame time: at 60 fps alpha drops about 0.0017 per frame,
						// from 0.2 toward 0.
						alpha -= ((Time.deltaTime) * (ALPHA_DECAY_SPEED));
						if (alpha <= 0.0f) {
								m_pulse = false;
								displayObject.SetActive(false);
						}
						else {
								// Alpha is clamped to 0 to 1 before it is written to the material
								// colour.
								float clamped = Mathf.Clamp(alpha, 0f, 1.0f);
								Color c = m_renderer.material.color;
								c.a = (clamped);
								m_renderer.material.color = c;
						}
				}
		}
		/// <summary>
		/// Asks the world whether a point given in float coordinates lies in a no-troop zone.
		/// </summary>
		private bool IsMarked(float x, float y) {
				return Main.GetInstance().m_world.IsNoTroopZoneFloat(x, y);
		}



}
