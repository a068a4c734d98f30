// Stand-in for the UI toolkit's widgets (UIRect, UIWidget, UILabel, UISprite, UITexture) and their data (UIAtlas,
// UISpriteData, UIFont, NGUIText, BetterList): they keep text, colour, alpha, sprite, atlas and size; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;

public abstract class UIRect : MonoBehaviour
{
	public abstract float alpha { get; set; }
	public Transform cachedTransform { get { return transform; } }

	// The alpha it is drawn with: its own times that of the nearest rect above it (a widget's panel, a panel's parent).
	public float finalAlpha
	{
		get
		{
			UIRect p = transform.parent != null ? NGUITools.FindInParents<UIRect>(transform.parent.gameObject) : null;
			return p != null ? alpha * p.finalAlpha : alpha;
		}
	}
}

// A widget is a width x height rectangle centred on its transform.
public class UIWidget : UIRect
{
	[SerializeField] Color mColor = Color.white;
	public int width = 100;
	public int height = 100;

	public Color color { get { return mColor; } set { mColor = value; } }
	public override float alpha { get { return mColor.a; } set { mColor.a = value; } }
	public virtual void MakePixelPerfect() { }
}

public class UILabel : UIWidget
{
	public enum Effect { None, ShadowAndOutline = 3 }

	[SerializeField] string mText = "";
	public Font trueTypeFont;
	public int fontSize = 16;
	public Effect effectStyle = Effect.None;
	public Color effectColor = Color.black;
	public NGUIText.Alignment alignment = NGUIText.Alignment.Automatic;

	public string text { get { return mText; } set { mText = value ?? ""; } }

	// Printed size in units of the font size: x is the longest line in characters (one unit each), y the line count.
	public Vector2 relativeSize
	{
		get
		{
			string[] lines = mText.Split('\n');
			int longest = 0;
			foreach (string l in lines) longest = Math.Max(longest, l.Length);
			return new Vector2(longest, lines.Length);
		}
	}
}

public static class NGUIText
{
	public enum Alignment { Automatic, Left, Center }
}

public class UISprite : UIWidget
{
	[SerializeField] UIAtlas mAtlas;
	[SerializeField] string mSpriteName;
	[SerializeField] float mFillAmount = 1f;

	public UIAtlas atlas { get { return mAtlas; } set { mAtlas = value; } }
	public string spriteName { get { return mSpriteName; } set { mSpriteName = value; } }
	public float fillAmount { get { return mFillAmount; } set { mFillAmount = Mathf.Clamp01(value); } }

	// The sprite's own size in its atlas, when the atlas lists it.
	public override void MakePixelPerfect()
	{
		UISpriteData sd = mAtlas != null ? mAtlas.GetSprite(mSpriteName) : null;
		if (sd == null) return;
		width = sd.width;
		height = sd.height;
	}

	// Writes the sprite's quad (corners, full UV rectangle, colour); the icon lists are left to overrides.
	public virtual void OnFill(BetterList<Vector3> verts, BetterList<Vector2> uvs, BetterList<Color32> cols,
		BetterList<Vector3> iconverts, BetterList<Vector2> iconuvs, BetterList<Color32> iconcols)
	{
		float w = width * 0.5f, h = height * 0.5f;
		verts.Add(new Vector3(-w, -h, 0f)); verts.Add(new Vector3(-w, h, 0f));
		verts.Add(new Vector3(w, h, 0f)); verts.Add(new Vector3(w, -h, 0f));
		uvs.Add(new Vector2(0f, 0f)); uvs.Add(new Vector2(0f, 1f));
		uvs.Add(new Vector2(1f, 1f)); uvs.Add(new Vector2(1f, 0f));
		Color32 c = color;
		for (int i = 0; i < 4; i++) cols.Add(c);
	}
}

public class UITexture : UIWidget
{
	[SerializeField] Texture mTexture;
	public Texture mainTexture { get { return mTexture; } set { mTexture = value; } }
}

public class UIAtlas : MonoBehaviour
{
	public Material spriteMaterial;
	public List<UISpriteData> spriteList = new List<UISpriteData>();

	internal UISpriteData GetSprite(string name)
	{
		return spriteList == null || name == null ? null : spriteList.Find(s => s.name == name);
	}
}

[Serializable]
public class UISpriteData
{
	public string name;
	public int width;
	public int height;
}

public class UIFont : MonoBehaviour { }

// The toolkit's growable list, used for geometry buffers.
public class BetterList<T> : List<T> { }
