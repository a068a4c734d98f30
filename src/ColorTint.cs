/*
 * Recolors the tk2dSprite on each direct child of this object, replacing red, green and blue while
 * keeping each sprite's own alpha.
 */
using UnityEngine;

public class ColorTint : MonoBehaviour
{
	public void SetTint(Color color)
	{
		for (int i = 0; i < transform.childCount; ++i)
		{
			tk2dSprite sprite = transform.GetChild(i).GetComponent<tk2dSprite>();
			// Children without a tk2dSprite are skipped, and grandchildren are never visited.
			if (sprite)
			{
				sprite.color = new Color(color.r, color.g, color.b, sprite.color.a);
			}
		}
	}

	public void ResetTint(Color color)
	{
		for (int i = 0; i < transform.childCount; ++i)
		{
			tk2dSprite sprite = transform.GetChild(i).GetComponent<tk2dSprite>();
			if (sprite)
			{
				sprite.color = new Color(color.r, color.g, color.b, sprite.color.a);
			}
		}
	}

	/// <summary>
	/// On destruction the children are set back to white, keeping alpha.
	/// </summary>
	void OnDestroy()
	{
		for (int i = 0; i < transform.childCount; ++i)
		{
			tk2dSprite sprite = transform.GetChild(i).GetComponent<tk2dSprite>();
			Color color = Color.white;
			if (sprite)
			{
				sprite.color = new Color(color.r, color.g, color.b, sprite.color.a);
			}
		}
	}
}
