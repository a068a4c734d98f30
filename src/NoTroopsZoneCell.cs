/*
 * Shows one border sprite for a grid cell of a no-troops zone, chosen from which of its four
 * diagonal neighbours (ne, nw, sw, se) are also flagged. Awake builds four hidden sprites
 * (interior, edge, vertical corner, horizontal corner) under a shared display object. UpdateImage
 * hides all of them, activates one, and mirrors edge and corner sprites with negative scale axes
 * to face the right way. Awake must have run before UpdateImage, because Reset and every branch
 * use the sprites it creates.
 */
using UnityEngine;

public class NoTroopsZoneCell : MonoBehaviour {
		/// <summary>
		/// Created in Awake, so any value assigned beforehand is replaced; all four sprites hang
		/// under it.
		/// </summary>
		public GameObject display;
		/// <summary>
		/// The sprite activated most recently; Reset hides it but does not clear this reference.
		/// </summary>
		public GameObject current;

		private GameObject m_interior;
		private GameObject m_edge;
		private GameObject m_cornerV;
		private GameObject m_cornerH;

		/// <summary>
		/// Each sprite is built from its config key, hidden at once and parented to display, so
		/// nothing shows until UpdateImage runs.
		/// </summary>
		private void Awake() {
				display = new GameObject("display");
				m_interior = GameObjectFactory.createSpriteByConfig("no_troops_border_interior");
				m_interior.SetActive(false);
				Util.Parent(m_interior, display);

				m_edge = GameObjectFactory.createSpriteByConfig("no_troops_border_edge");
				m_edge.SetActive(false);
				Util.Parent(m_edge, display);

				m_cornerV = GameObjectFactory.createSpriteByConfig("no_troops_border_cornerV");
				m_cornerV.SetActive(false);
				Util.Parent(m_cornerV, display);

				m_cornerH = GameObjectFactory.createSpriteByConfig("no_troops_border_cornerH");
				m_cornerH.SetActive(false);
				Util.Parent(m_cornerH, display);
		}

		private void Activate(GameObject go) {
				go.SetActive(true);
				current = go;
		}
		/// <summary>
		/// Hiding all four first leaves only the sprite chosen by UpdateImage visible afterwards.
		/// </summary>
		private void Reset() {
				m_interior.SetActive(false);
				m_edge.SetActive(false);
				m_cornerH.SetActive(false);
				m_cornerV.SetActive(false);
		}

		public void UpdateImage(bool ne, bool nw, bool sw, bool se) {
				Reset();

				// Every one of the sixteen combinations of the four flags has its own branch, so
				// each call activates exactly one sprite.
				if (ne && nw && sw && se) {
						Activate(m_interior);
						m_interior.GetComponent<tk2dSprite>().scale = new Vector3(1f, 1f, 1f);
				}
				else if (!ne && nw && sw && se) {
						Activate(m_edge);
						m_edge.GetComponent<tk2dSprite>().scale = new Vector3(1f, -1f, 1f);
				}
				else if (ne && !nw && sw && se) {
						Activate(m_edge);
						m_edge.GetComponent<tk2dSprite>().scale = new Vector3(-1f, -1f, 1f);
				}
				else if (!ne && !nw && sw && se) {
						Activate(m_cornerV);
						m_cornerV.GetComponent<tk2dSprite>().scale = new Vector3(1f, 1f, 1f);
				}
				else if (ne && nw && !sw && se) {
						Activate(m_edge);
						m_edge.GetComponent<tk2dSprite>().scale = new Vector3(-1f, 1f, 1f);
				}
				else if (!ne && nw && !sw && se) {
						Activate(m_interior);
				}
				else if (ne && !nw && !sw && se) {
						Activate(m_cornerH);
						m_cornerH.GetComponent<tk2dSprite>().scale = new Vector3(-1f, 1f, 1f);
				}
				else if (!ne && !nw && !sw && se) {
						Activate(m_interior);
				}
				else if (ne && nw && sw && !se) {
						Activate(m_edge);
						m_edge.GetComponent<tk2dSprite>().scale = new Vector3(1f, 1f, 1f);
				}
				else if (!ne && nw && sw && !se) {
						Activate(m_cornerH);
						m_cornerH.GetComponent<tk2dSprite>().scale = new Vector3(1f, 1f, 1f);
				}
				else if (ne && !nw && sw && !se) {
						Activate(m_interior);
				}
				else if (!ne && !nw && sw && !se) {
						Activate(m_interior);
				}
				else if (ne && nw && !sw && !se) {
						Activate(m_cornerV);
						m_cornerV.GetComponent<tk2dSprite>().scale = new Vector3(1f, -1f, 1f);

				}
				else if (!ne && nw && !sw && !se) {
						Activate(m_interior);
				}
				else if (ne && !nw && !sw && !se) {
						Activate(m_interior);
				}
				else if (!ne && !nw && !sw && !se) {
						Activate(m_interior);
				}

		}
}
