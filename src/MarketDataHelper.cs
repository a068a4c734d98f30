/// <summary>
/// Reads an UpgradeConfig after SetConfig: citizen count, build time as time times 60 (2 becomes
/// 120), and cost tag and amount from the first persistent cost delta; the display name and
/// description are fixed strings.
/// </summary>
public class MarketDataHelper
{
    private UpgradeConfig m_config;

    private DeltaConfig m_costConfig;

    public MarketDataHelper()
    {
    }

    public void SetConfig(UpgradeConfig config)
    {
	    m_config = config;
	    if (m_config.persistentCostDeltas.Count > 0)
	    {
                m_costConfig = m_config.persistentCostDeltas[0];
	    }
    }

    public int GetNumRequiredCitizens()
    {
        return m_config.numCitizens;
    }

    public string GetDisplayName()
    {
        return "No Title";
    }

    public string GetDescription()
    {
        return string.Empty;
    }

    public float GetBuildTime()
    {
        return m_config.time * 60.0f;
    }

    public TagEnum GetCostType()
    {
        return m_costConfig.tag;
    }

    public int GetCostAmount()
    {
        return m_costConfig.GetAmount();
    }
}
