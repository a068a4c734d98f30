/*
 * Wraps an entity's purchased-collectible config: it reports the cost, and GiveCollectible charges
 * the player, grants a random collectible and logs the spend.
 */
using UnityEngine;

public class PurchasedCollectibleHelper
{
    EntityController ec;

    public PurchasedCollectibleHelper( EntityController ec)
    {
        this.ec = ec;
    }

    
    public TagEnum GetCostType()
    {
        return ec.c.purchasedCollectibleHelperConfig.costType;
    }

    public int GetCostAmount()
    {
        return ec.c.purchasedCollectibleHelperConfig.costAmount;
    }

    public void GiveCollectible()
    {
        // Totals are read before SimSubtract so the spend event reports the player's balance and
        // cap as they were before paying.
        int totalBefore = ec.pm.GetTotalStat(ec.c.purchasedCollectibleHelperConfig.costType);
        int maxBefore = ec.pm.GetTotalMaxStat(ec.c.purchasedCollectibleHelperConfig.costType);
        
        ec.pm.SimSubtract( ec.c.purchasedCollectibleHelperConfig.costType,  ec.c.purchasedCollectibleHelperConfig.costAmount );
        
        // The returned tag names the granted collectible in the analytics event.
        TagEnum tagEnum =  Collectible.GiveRandomCollectible( true, null );
        
        Analytics.Platform.SpendEvent(
            "buy",
            "rare",
            Tag.GetStringFromTag(tagEnum),
            ec.c.purchasedCollectibleHelperConfig.costType,
            ec.c.purchasedCollectibleHelperConfig.costAmount,
            "store",
            0,
            1,
            totalBefore,
            maxBefore);

    }


}
