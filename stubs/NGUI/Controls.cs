// Stand-in for the UI toolkit's controls: UIButtonColor, UIButton and UIImageButton (pressed and enabled states,
// colour and sprite swaps on the target), UISlider (value in 0..1) and UIInput (value, submit and change callbacks).
using System.Collections.Generic;
using UnityEngine;

public class UIButtonColor : MonoBehaviour
{
	public GameObject tweenTarget;
	public Color pressed = new Color(0.72f, 0.72f, 0.72f, 1f);
	[SerializeField] Color mDefaultColor = Color.white;
	[SerializeField] bool mDefaultSet;
	protected bool mPressed;

	// The colour when not pressed; until set it is the target widget's colour at start.
	public Color defaultColor
	{
		get { return mDefaultColor; }
		set { mDefaultColor = value; mDefaultSet = true; if (!mPressed) ApplyState(); }
	}

	protected GameObject target { get { return tweenTarget != null ? tweenTarget : gameObject; } }
	protected virtual bool acceptsInput { get { return enabled; } }

	void Start()
	{
		UIWidget w = target.GetComponent<UIWidget>();
		if (!mDefaultSet && w != null) { mDefaultColor = w.color; mDefaultSet = true; }
	}

	void OnEnable() { ApplyState(); }
	void OnDisable() { mPressed = false; ApplyState(); }

	void OnPress(bool isPressed)
	{
		if (!acceptsInput) return;
		mPressed = isPressed;
		ApplyState();
	}

	protected virtual void ApplyState()
	{
		UIWidget w = target.GetComponent<UIWidget>();
		if (w != null && mDefaultSet) w.color = mPressed ? pressed : mDefaultColor;
	}
}

public class UIButton : UIButtonColor
{
	[SerializeField] string mNormalSprite;
	[SerializeField] string mPressedSprite;

	public string normalSprite { get { return mNormalSprite; } set { mNormalSprite = value; ApplyState(); } }
	public string pressedSprite { get { return mPressedSprite; } set { mPressedSprite = value; ApplyState(); } }

	// Enabled means the component is enabled and its collider, when it has one, takes touches.
	public bool isEnabled
	{
		get { Collider c = collider; return enabled && (c == null || c.enabled); }
		set { Collider c = collider; if (c != null) c.enabled = value; else enabled = value; ApplyState(); }
	}

	protected override bool acceptsInput { get { return isEnabled; } }

	protected override void ApplyState()
	{
		base.ApplyState();
		UISprite s = target.GetComponent<UISprite>();
		string name = mPressed ? mPressedSprite : mNormalSprite;
		if (s != null && !string.IsNullOrEmpty(name)) s.spriteName = name;
	}
}

public class UIImageButton : MonoBehaviour
{
	public UISprite target;
	public string normalSprite;
	public string pressedSprite;
	public string disabledSprite;

	// Enabled means the collider exists and takes touches; a disabled button shows disabledSprite.
	public bool isEnabled
	{
		get { Collider c = collider; return c != null && c.enabled; }
		set { Collider c = collider; if (c != null) c.enabled = value; UpdateImage(false); }
	}

	void Awake() { if (target == null) target = GetComponentInChildren<UISprite>(); }
	void OnEnable() { UpdateImage(false); }
	void OnPress(bool pressed) { if (isEnabled) UpdateImage(pressed); }

	void UpdateImage(bool pressed)
	{
		if (target == null) return;
		string name = !isEnabled ? disabledSprite : pressed ? pressedSprite : normalSprite;
		if (!string.IsNullOrEmpty(name)) { target.spriteName = name; target.MakePixelPerfect(); }
	}
}

public class UISlider : MonoBehaviour
{
	[SerializeField] float mValue = 1f;

	public float value { get { return mValue; } set { mValue = Mathf.Clamp01(value); } }
}

public class UIInput : MonoBehaviour
{
	// The input whose callbacks are running.
	public static UIInput current;

	public UILabel label;
	public List<EventDelegate> onSubmit = new List<EventDelegate>();
	public List<EventDelegate> onChange = new List<EventDelegate>();
	[SerializeField] string mValue = "";
	[SerializeField] string mDefaultText = "";

	// Shown by the label while the value is empty.
	public string defaultText { get { return mDefaultText; } set { mDefaultText = value ?? ""; UpdateLabel(); } }

	// A change shows in the label and runs onChange.
	public string value
	{
		get { return mValue; }
		set
		{
			value = value ?? "";
			if (value == mValue) return;
			mValue = value;
			UpdateLabel();
			Run(onChange);
		}
	}

	// Runs onSubmit, as the return key does; a host or a test calls it after setting value.
	public void Submit() { Run(onSubmit); }

	void Run(List<EventDelegate> list)
	{
		UIInput prev = current;
		current = this;
		try { EventDelegate.Execute(list); }
		finally { current = prev; }
	}

	void UpdateLabel()
	{
		if (label != null) label.text = mValue.Length == 0 ? mDefaultText : mValue;
	}
}
