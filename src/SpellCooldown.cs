/*
 * Shows a spell cooldown on the attached slider and gates use: IsUseSpell succeeds once the timer
 * has gone below zero, and then restarts it.
 */
using UnityEngine;

public class SpellCooldown : MonoBehaviour
{
	public float coolTimeMax = 0.5f;
    float coolTime;
	UISlider silder;

	void Start()
	{
		silder = GetComponent<UISlider>();
		coolTime = coolTimeMax;
	}

    public bool IsUseSpell()
    {
		if(coolTime < 0)
        {
            coolTime = coolTimeMax;
            return true;
        }

        return false;
    }

    public void Fire()
    {
        if (IsUseSpell())
        { 
        }
    }

    void OnPress()
    {
        Fire();
    }


	void Update ()
    {
        if (coolTime > 0) 
        {
            coolTime -= Time.deltaTime;

            // The slider fills from 0 to 1, e.g. 0.2 seconds left of 0.5 gives 0.6.
            float v = 1 - (coolTime / coolTimeMax);
            silder.value = v;
        }
    }


}
