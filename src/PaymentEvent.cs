/*
 * Tracks steps of the purchase funnel on one reused call. EnterFunnel sets the funnel and clears
 * the object. ProductStep, EnterPayment and Step send their action with whatever funnel and object
 * are already set. ProductStep clears object after sending, while EnterPayment leaves it for later
 * steps. Only PurchasingAvailable and PurchasingNotAvailable end the event, after clearing funnel
 * and object.
 */
using UnityEngine;

public class PaymentEvent : AnalyticsEvent
{
	protected override string CallType
	{
		get
		{
			return "om_funnel_payment";
		}
	}
	
	public PaymentEvent() : base() {}
	public void EnterFunnel(string funnel, string action)
	{
		Call["funnel"] = funnel;
		Call["object"] = string.Empty;
		Call["action"] = action;
		AddStandardPlayerInfo(Main.GetInstance().pm);
		Send();
	}
	
	public void ProductStep(string obj, string action)
	{
		Call["object"] = obj;
		Call["action"] = action;
		AddStandardPlayerInfo(Main.GetInstance().pm);
		Send();
		
		Call["object"] = string.Empty;
	}
	
	public void EnterPayment(string obj, string action)
	{
		Call["object"] = obj;
		Call["action"] = action;
		AddStandardPlayerInfo(Main.GetInstance().pm);
		Send();
	}
	
	public void Step(string action)
	{
		Call["action"] = action;
		AddStandardPlayerInfo(Main.GetInstance().pm);
		Send();
	}
	
	public void PurchasingAvailable()
	{
		Call["funnel"] = string.Empty;
		Call["object"] = string.Empty;
		Call["action"] = "purchasing_available";
		AddStandardPlayerInfo(Main.GetInstance().pm);
		Send();
		
		Analytics.EndEvent(this);
	}
	
	public void PurchasingNotAvailable()
	{
		Call["funnel"] = string.Empty;
		Call["object"] = string.Empty;
		Call["action"] = "purchasing_not_available";
		AddStandardPlayerInfo(Main.GetInstance().pm);
		Send();
		
		Analytics.EndEvent(this);
	}
}
