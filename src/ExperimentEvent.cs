/*
 * Collects experiment and variant id pairs; Complete sends one call per pair and then ends the
 * event.
 */
using System.Collections.Generic;

public class ExperimentEvent : AnalyticsEvent
{
	private List<int> experiments = new List<int>();
	private List<int> variants = new List<int>();
	
	protected override string CallType
	{
		get
		{
			return "om_experiment";
		}
	}
	
	public ExperimentEvent() : base() {}
	
	public void Variant(int experiment, int variant)
	{
		experiments.Add(experiment);
		variants.Add(variant);
	}
	
	public void Complete()
	{
		// Variant appends to both lists together, so index i pairs experiment i with variant i.
		// The same call is reused, and each send overwrites the two ids.
		for (int i = 0 ; i < experiments.Count ; ++i)
		{
			Call["experiment_id"] = experiments[i].ToString();
			Call["variant_id"] = variants[i].ToString();
			Send();
		}
		
		Analytics.EndEvent(this);
	}
}
