/*
 * Holds a list of game objects and applies brightness, color, alpha and scale to all of them at
 * once. Each setter stores the value and pushes it to the objects in the list at that moment;
 * objects added later get nothing until a setter runs again.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class GameObjectGroup :IEnumerable {

	private float m_brightness = 100f; 
	private float m_scale = 1.0f; 
	private float m_alpha = 1.0f; 
	private Color m_color = Color.white;
		
	public List <GameObject> gameObjects = new List <GameObject>();

    /// <summary>
    /// Copies members in order, so an object found in several groups appears several times; the new
    /// group's stored visual values stay at their defaults.
    /// </summary>
    public static GameObjectGroup Union(List<GameObjectGroup> gogs) {
        GameObjectGroup union = new GameObjectGroup();
        foreach (GameObjectGroup gog in gogs) {
            foreach (GameObject go in gog.gameObjects) {
                union.Add(go);
            }
        }
        return union;
    }

    public int Count() {
		return gameObjects.Count;
	}

    /// <summary>
    /// Every member needs an Asset component for Hide and Show to work.
    /// </summary>
    public void Hide() { foreach (GameObject go in gameObjects) { go.GetComponent<Asset>().Hide(); } }
    public void Show() { foreach (GameObject go in gameObjects) { go.GetComponent<Asset>().Show(); } }
	
	public IEnumerator GetEnumerator () {
		for (int i = 0, il = gameObjects.Count; i < il; i++) {
			yield return gameObjects[i];
		}
	}
	
	public void Clear() {
		gameObjects.Clear();
	}
	
	public void Add(GameObject go) {
		gameObjects.Add(go);
	}
	
	/// <summary>
	/// Restores only brightness 100 and white; alpha and scale keep their current values.
	/// </summary>
	public void reset() {
		setBrightness ( 100f );
		SetColor ( Color.white );
	}

    /// <summary>
    /// tk2d sprites keep a negative x scale, so a mirrored sprite stays mirrored, and mesh caching
    /// is turned off while the scale differs from 1. Other objects get a transform scale with z
    /// fixed at 1. Null members are skipped here only.
    /// </summary>
    public float scale { get { return m_scale; } set { m_scale = value; foreach (GameObject go in gameObjects) { if (go != null) { tk2dSprite sprite = go.GetComponent<tk2dSprite>(); if (sprite != null) { if (m_scale != 1f) { sprite.SetCanCacheMesh(false); } else { sprite.SetCanCacheMesh(true); } if (sprite.scale.x < 0) { sprite.scale = new Vector3(-m_scale, m_scale, 1f);} else { sprite.scale = new Vector3(m_scale, m_scale, 1f);} } else { go.transform.localScale = new Vector3(m_scale, m_scale, 1f); } } } } }
    public float alpha { get { return m_alpha; } set { SetAlpha(value); } }
    public float brightness { get { return m_brightness; } set { setBrightness(value); } }
    public Color color { 
		get { return m_color; } 
		set { SetColor(value); }
	}
	
	void SetColor (Color color) {
		
		m_color = color;
		foreach (GameObject blob in gameObjects)
		{
			Util.ChangeColor( blob, m_color );
		}
	}

	private void setBrightness(float val)
	{
		m_brightness = val;
		foreach (GameObject blob in gameObjects)
		{
			Util.ChangeBrightness( blob, m_brightness );
		}
	}
	private void SetAlpha(float val)
	{
		m_alpha = val;
        foreach (GameObject blob in gameObjects) { Util.ChangeAlpha(blob, m_alpha); }
	}

}
