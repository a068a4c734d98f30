using UnityEngine;

/// <summary>
/// Exposes sprite and label values as plain float properties so tweens can drive them by name.
/// </summary>
public class TweenHandles:MonoBehaviour {

	UISprite m_sprite;

	//Valid property names
	//name is case-sensitive and is not coded, just a random string when it comes to create the actual float property
	public static string ALPHA_UILABEL = "alpha_UILabel";
	public static string Y = "y";

	public static string ALPHA_UISPRITE = "alpha_UISprite";

	//This is the target property
	public float alpha {
		// The getter throws when there is no tk2dSprite; the setter just skips it.
		get{ return GetComponent<tk2dSprite>().color.a;}
		set
		{
			if(GetComponent<tk2dSprite>())
			{
				Color c = GetComponent<tk2dSprite>().color;
				c.a = value;
				GetComponent<tk2dSprite>().color = c;
			}
		}
	}

	public float alpha_UILabel {
		get { 
			return GetComponent<UILabel>().alpha;
		}
		set { 
			GetComponent<UILabel>().alpha = value;
		}
	}

	public Vector3 scale{
		get{return transform.localScale;}
		set
		{
			Vector3 temp = transform.localScale;
			temp=value;
			transform.localScale = temp;
		}
	}

	public float y{
		// The getter and the setter both use world y.
		get{ return transform.position.y;}
		set
		{
			Vector3 temp = transform.position;
			temp.y = value;
			transform.position = temp;
		}
	}

	public float alpha_UISprite{
		get{ 
			// The UISprite is looked up once and cached on first use.
			if(m_sprite==null)
			{
				m_sprite = GetComponent<UISprite>();
			}
			return m_sprite.alpha;
		}
		set
		{
			if(m_sprite==null)
			{
				m_sprite = GetComponent<UISprite>();	
			}
			m_sprite.alpha = value;
		}
	}
}
