/*
 * Gives read access to the special-deal settings in an entity's config: a store id, amount lists
 * for resources, troops, spells, stats and entities, a list of tech names and a tutorial string.
 * Each getter reads the config again on every call, and nothing is cached here.
 */
using System.Collections.Generic;
using UnityEngine;

public class SpecialDealHelper
{
    /// <summary>
    /// Entity whose config supplies every value returned below.
    /// </summary>
    EntityController ec;

    public SpecialDealHelper(EntityController ec)
    {
        this.ec = ec;
    }

    public int GetStoreId()
    {
        return ec.c.specialDealHelperConfig.GetStoreId();
    }

    public List<KeyValuePair<TagEnum, int>> GetResources()
    {
        return ec.c.specialDealHelperConfig.resources;
    }

    public List<KeyValuePair<TagEnum, int>> GetTroops()
    {
        return ec.c.specialDealHelperConfig.troops;
    }

    public List<KeyValuePair<TagEnum, int>> GetSpells()
    {
        return ec.c.specialDealHelperConfig.spells;
    }

    public List<KeyValuePair<TagEnum, int>> GetStats()
    {
        return ec.c.specialDealHelperConfig.stats;
    }

    public List<KeyValuePair<TagEnum, int>> GetEntities()
    {
        return ec.c.specialDealHelperConfig.entities;
    }

    public List<string> GetTechs()
    {
        return ec.c.specialDealHelperConfig.techs;
    }

    public string GetFTUE()
    {
        return ec.c.specialDealHelperConfig.ftue;
    }

    public void OnCompletePurchase()
    {
    }
}
