/*
 * Wraps a UI slider used as a health bar, with methods to set its fill, scale, colour and
 * visibility. InstantiateHealthBar builds one from the shared prefab and starts it full.
 */
using UnityEngine;

public class HealthBar
{
	private UISlider m_slider;
	
	public GameObject gameObject { get; private set; }
	
	public HealthBar(GameObject gameObject)
	{
		this.gameObject = gameObject;
		
		m_slider = gameObject.GetComponent<UISlider>();
		
		// Set our health bar to full
		m_slider.value = 1.0f;
	}
	
	public void SetScale(Vector3 scale)
	{
		gameObject.transform.localScale = scale;
	}
	
	public void SetHealthPercentage(float percentage)
	{
		// Values outside 0 to 1 are clamped, so overkill or overheal never over- or under-fills
		// the bar.
		m_slider.value = Mathf.Clamp(percentage, 0.0f, 1.0f);
	}
	
	public void SetColor(Color color)
	{
		// Colours only the child named "Foreground", so the prefab must contain a child with that
		// name.
		GameObject bar = gameObject.transform.FindChild("Foreground").gameObject;
		bar.GetComponent<UISprite>().color = color;
	}
	
	public void Disable()
	{
		gameObject.SetActive(false);
	}
	
	public void Enable()
	{
		gameObject.SetActive(true);
	}
	
	public static HealthBar InstantiateHealthBar()
	{
		GameObject obj = Object.Instantiate(WinMgr.GetInstance().uiPrefabs.healthBar) as GameObject;	
		return new HealthBar(obj);
	}
}
