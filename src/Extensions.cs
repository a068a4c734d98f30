/*
 * Holds stateless extension and helper methods: NGUI sprite, grid and texture setup driven by the
 * uiImages config, tag and string conversion, XML null-or-empty checks, quadrant offsets, and
 * small string, array and byte utilities. Each method stands alone with no shared state.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

public static class Extensions
{
	public static void MakePixelPerfectTimesPercent(this UISprite sprite, float percent) { WinMgr.MakePixelPerfectTimesPercent(sprite, percent); }
	public static string GetStringFromTag(this TagEnum tag) { return Tag.GetStringFromTag(tag); }
	public static TagEnum GetTagFromString(this string strtag) { return Tag.GetTagFromString(strtag); }

	/// <summary>
	/// Compares exact float channels and ignores alpha.
	/// </summary>
	public static bool IsColorEqual(this Color color, Color color2)
	{
		return color.r == color2.r && color.g == color2.g && color.b == color2.b;
	}

	/// <summary>
	/// Returns children in transform order, skipping inactive ones only when the grid hides
	/// inactive children.
	/// </summary>
	public static List<Transform> GetItems(this UIGrid grid)
	{
		List<Transform> list = new List<Transform>();
		Transform transform = grid.transform;

		for (int i = 0; i < transform.childCount; i++)
		{
			Transform child = transform.GetChild(i);
			if (!NGUITools.GetActive(child.gameObject) && grid.hideInactive) continue;
			list.Add(child);
		}
		
		return list;
	}

	/// <summary>
	/// An unknown id or an atlas name not found makes the lookup or the GetComponent call on null
	/// throw. The catch turns that into false and logs unless squelch is set. An empty collection
	/// falls back to the default atlas.
	/// </summary>
	public static bool SetUISpriteNameUsingXmlId(this UISprite sprite, string id, bool squelch = false)
	{
		try
		{
			UIImageConfig uiImageConfig = Main.gameConfig.uiImages[id];
			string spriteName = uiImageConfig.spriteName;

			string collectionName;
			if (string.IsNullOrEmpty(uiImageConfig.collection))
			{
				collectionName = WinMgr.GetInstance().Atlases.DefaultAtlas.name;
			}
			else
			{
				collectionName = uiImageConfig.collection;
			}

			UIAtlas atlas = WinMgr.GetInstance().Atlases.Atlases.Find(
				gameObject => gameObject.name.Equals(collectionName)
			).GetComponent<UIAtlas>();

			sprite.atlas = atlas;
			sprite.spriteName = spriteName;
			
			return true;
		}
		catch (Exception)
		{
			if (!squelch)
			{
				DBG.Log("unhandled_exception\" SetUISpriteNameUsingXmlId_error=" + id, DBG.LogSeverity.ERROR);
			}
		}
		return false;
	}
	
	/// <summary>
	/// Unlike the sprite variant, an unknown id throws here because nothing catches the dictionary
	/// lookup.
	/// </summary>
	public static void SetUnitPortrait(this UITexture portrait, string id)
	{
		UIImageConfig uiImageConfig = Main.gameConfig.uiImages[id];
		string relativeResourcePath = string.Format("Images/ui/unit_portraits/{0}", uiImageConfig.spriteName);
		Texture texture = Util.LoadResource<Texture>(relativeResourcePath, ".png");
		portrait.mainTexture = texture;	
	}

	public static void SetUnitSpritePortrait(this UISprite portrait, string id)
	{
		UIImageConfig uiImageConfig = Main.gameConfig.uiImages[id];
		string relativeResourcePath = string.Format(uiImageConfig.spriteName);
		portrait.spriteName = relativeResourcePath;
	}
	
	public static bool IsNullOrEmpty(XmlNodeList xml)
	{
		return xml == null || !(xml.Count > 0);
	}
	
	public static bool IsNullOrEmpty(XmlAttributeCollection xml)
	{
		return xml == null || !(xml.Count > 0);
	}
	
	public static bool IsNullOrEmpty(XmlAttribute xml)
	{
		return xml == null || string.IsNullOrEmpty(xml.Value);
	}

	/// <summary>
	/// Maps quadrants to corner signs (One +x−y, Two ++, Three −+, Four −−) scaled by half the
	/// quadrant size. Example: 10×6 gives Two at (5,3).
	/// </summary>
	public static Vector2 GetPosition(this Quadrant quadrant)
	{
		Vector3 halfDimensions = ExpansionDisplayHelper.ExpansionDisplayLayer.ExpansionDisplayQuadrant.Dimensions / 2;
		
		Vector2 quadrantScale = Vector3.zero;
		switch (quadrant)
		{
			case Quadrant.One:
				quadrantScale = new Vector2(1, -1);
				break;
			case Quadrant.Two:
				quadrantScale = new Vector2(1, 1);
				break;
			case Quadrant.Three:
				quadrantScale = new Vector2(-1, 1);
				break;
			case Quadrant.Four:
				quadrantScale = new Vector2(-1, -1);
				break;
			default:
				throw new ArgumentOutOfRangeException("quadrant");
		}

		quadrantScale = new Vector3(quadrantScale.x * halfDimensions.x, quadrantScale.y * halfDimensions.y);
		return quadrantScale;
	}

	/// <summary>
	/// Replaces only the first match; text without a match is returned unchanged.
	/// </summary>
	public static string ReplaceFirst(this string text, string search, string replace)
	{
		int pos = text.IndexOf(search);
		if (pos < 0)
		{
			return text;
		}
		return text.Substring(0, pos) + replace + text.Substring(pos + search.Length);
	}

	public static string ToBuildTargetString(this RuntimePlatform platform)
	{
		switch (platform)
		{
			case RuntimePlatform.Android:
				return "Android";
			case RuntimePlatform.IPhonePlayer:
				return "iPhone";
			default:
				return "WebPlayer";
		}
	}

	/// <summary>
	/// Example: [a,b,c,d] with index 1 gives [a,c,d]. The index must be within the array, and an
	/// empty source cannot shrink.
	/// </summary>
	public static T[] RemoveAt<T>(this T[] source, int index)
	{
		T[] dest = new T[source.Length - 1];
		if( index > 0 )
			Array.Copy(source, 0, dest, 0, index);
		
		if( index < source.Length - 1 )
			Array.Copy(source, index + 1, dest, index, source.Length - index - 1);
		
		return dest;
	}

	public static string ToIndentedString(this XmlDocument doc) 
	{
		StringWriter sw = new StringWriter(new StringBuilder()); 
		XmlTextWriter xtw = new XmlTextWriter(sw) { Formatting = Formatting.Indented };
		doc.Save(xtw);

		return sw.ToString();
	}

	/// <summary>
	/// n counts from 1, so n below 1 returns -1. Example: "a.b.c", '.', 2 returns 3.
	/// </summary>
	public static int NthIndexOf(this string s, char t, int n) 
	{
		int count = 0;
		for (int i = 0; i < s.Length; i++)
		{
			if (s[i] == t)
			{
				count++;
				if (count == n)
				{
					return i;
				}
			}
		}
		return -1;
	}

	/// <summary>
	/// Copies raw UTF-16 code units in machine byte order, two bytes per char, with no encoding
	/// step.
	/// </summary>
	public static byte[] ToBytes(this string str)
	{
		byte[] bytes = new byte[str.Length * sizeof(char)];
		System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
		return bytes;
	} 
}
