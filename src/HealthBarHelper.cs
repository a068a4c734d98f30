/*
 * Tracks whether one entity's pooled HealthBar is showing, hiding or requested to hide, and raises
 * static events for listeners. Show attaches, colours and scales the bar. UpdateHealth pushes the
 * health fraction and throttles change events. Zero health, removal and death only request hiding,
 * while Hide returns the bar to the pool.
 */
using System;
using UnityEngine;

public class HealthBarHelper
{
	public HealthBar HealthBar { get; set; }

	/// <summary>
	/// Minimum gap in seconds between HealthBarHelperChanged events during non-forced updates.
	/// </summary>
	private const float Delay = 0.5f;
	
	private readonly EntityController _entityController;
	private double _lastUpdateTime;
	private HealthBarHelperState _state;
	
	/// <summary>
	/// Both events start with an empty handler, so raising them needs no null check.
	/// </summary>
	public static event EventHandler HealthBarHelperChanged = (a, b) => { };
    public static event EventHandler HealthBarHelperHidden = (a, b) => { };

    public HealthBarHelper(EntityController entityController)
    {
        _entityController = entityController;
        _state = HealthBarHelperState.Hiding;
    }

    public void Show()
    {
		// During home defense, buildings get no bar, and the state stays unchanged.
		if (Main.GetInstance().GetCurrentPlayState() == Main.GamePlayState.Home_Defense) {
			if (Tag.HasTag(_entityController, TagEnum.building)) {
				return;
			}
		}
		
        HealthBar.Enable();

        _state = HealthBarHelperState.Showing;

        _entityController.GetOverlayComponent().addOverlayTopAnchor(HealthBar.gameObject);

		Color c = _entityController.GetEntityColor();
		// An all-zero colour means none was set. Home defense substitutes GoodGuyColor; anywhere
		// else the bar ends up red.
		if (c.IsColorEqual(new Color())) {
			if (Main.GetInstance().GetCurrentPlayState() == Main.GamePlayState.Home_Defense) {
				c = GlobalVars.GoodGuyColor;
			}
		}

		HealthBar.SetColor(!c.IsColorEqual(new Color()) ? c : Color.red);
        if (Tag.HasTag(_entityController, TagEnum.building))
        {
			HealthBar.SetScale(BuildingScale);
        }
        else
        {
            HealthBar.SetScale(OtherScale);
        }
		
		UpdateHealth(0, true);
    }

    /// <summary>
    /// Vector2 values widen to Vector3 with z 0, so building bars are twice as wide.
    /// </summary>
    private static Vector3 BuildingScale = new Vector2(2, 1);
    private static Vector3 OtherScale = new Vector2(1, 1);


    public void Hide()
    {
        _state = HealthBarHelperState.Hiding;
		
		if (HealthBar != null) {
			Main.GetInstance().healthBarMgr.EnqueuePool(HealthBar);
			HealthBar.gameObject.transform.parent = null;
			HealthBar.Disable();
			HealthBar = null;
			
			_lastUpdateTime = 0;
		}
    }

    private void RequestToHide()
    {
        // Requests are idempotent, so the hidden event fires once until the state is reset.
        if (_state == HealthBarHelperState.RequestedToHide || _state == HealthBarHelperState.Hiding) return;

        _state = HealthBarHelperState.RequestedToHide;
        HealthBarHelperHidden(this, null);
    }

    public void OnAddedToSimulation()
    {
        Hide();
    }

    public void OnRemovedFromSimulation()
    {
        RequestToHide();
    }

    public void OnKilled()
    {
        RequestToHide();
    }

    
    public void UpdateHealth(float delta, bool forceUpdate = false)
    {
        // After a hide request, updates are ignored until Show or Hide resets the state.
        if (_state == HealthBarHelperState.RequestedToHide) return;

        var percentHealth = _entityController.GetHealth() / _entityController.GetMaxHealth();
		if (HealthBar != null) {
        	HealthBar.SetHealthPercentage(percentHealth);
		}
        if (percentHealth <= 0)
        {
            RequestToHide();
            return;
        }
        // For example, last update 10.2 s: at 10.6 the gap of 0.4 raises nothing, while at 10.8
        // the gap of 0.6 fires.
        if (forceUpdate || System.DateTime.Now.TimeOfDay.TotalSeconds - _lastUpdateTime > Delay)
        {
            HealthBarHelperChanged(this, null);
            _lastUpdateTime = System.DateTime.Now.TimeOfDay.TotalSeconds;
        }
    }
	
	public void SetColor(Color color) {
		if (HealthBar != null) {
			HealthBar.SetColor(color);
		}
	}

    private enum HealthBarHelperState
    {
        Showing,
        Hiding,
        RequestedToHide
    }
}
