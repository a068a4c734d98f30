/*
 * Reads an entity's purchased-resource config and applies a purchase. GiveResource can size a
 * fill-up, charges non-cash costs, logs spend and earn analytics, and credits the resource and its
 * purchase counter. It may also place a bonus building and saves state once the world is
 * populated. The getters only expose config values.
 */
using UnityEngine;

public class PurchasedResourceHelper
{
    EntityController ec;

    public PurchasedResourceHelper( EntityController ec)
    {
        this.ec = ec;
    }

    public int GetStoreId()
    {
        return ec.c.purchasedResourceHelperConfig.GetStoreId();
    }

    public bool IsFillResource()
    {
        return ec.c.purchasedResourceHelperConfig.fillResource;
    }

    public float GetFillResourcePercent()
    {
        return ec.c.purchasedResourceHelperConfig.fillPercent;
    }

    public TagEnum GetResourceKey()
    {
        return ec.c.purchasedResourceHelperConfig.resourceKey;
    }

    public int GetResourceAmount()
    {
        return ec.c.purchasedResourceHelperConfig.amount;
    }

    public TagEnum GetCostType()
    {
        return ec.c.purchasedResourceHelperConfig.costType;
    }

    public int GetCostAmount()
    {
        return ec.c.purchasedResourceHelperConfig.costAmount;
    }

    public TagEnum GetBuildingType()
    {
        return ec.c.purchasedResourceHelperConfig.building;
    }

    public void GiveResource()
    {
        bool bFreeGift = false;

        PurchasedResourceHelperConfig b = ec.c.purchasedResourceHelperConfig;

        // This is decided from the configured cost type before any fill override, so a cash item
        // stays a gift even after its cost is switched to gems below.
        if( b.costType == TagEnum.CASH )
        {                 
            bFreeGift = true;
        }
    
        if( b.fillResource )
        {
            // Fills a share of the free capacity and truncates the result. With max 1000, held 400
            // and fillPercent 0.5, this gives (1000 - 400) * 0.5 = 300, which is then priced in
            // gems.
            b.amount = (int) ((Main.GetInstance().pm.GetMaxResourceQuantity( b.resourceKey ) - Main.GetInstance().pm.GetTotalStat( b.resourceKey ) ) * b.fillPercent );
            b.costType = TagEnum.GEMS;
            b.costAmount = BuyoutCalculator.ConvertResourcesToGems( b.amount );   
        }
    
        int resourceQuantitySpent = b.amount;
        int gemQuantitySpent = 0;
    
        if( b.costType != TagEnum.CASH )
        {

            int totalBefore = ec.pm.GetTotalStat( b.costType );
            int maxBefore = ec.pm.GetTotalMaxStat(b.costType);


            Analytics.Platform.SpendEvent(
                "buy",
                "resource",
                string.Empty,
                b.costType,
                b.costAmount,
                Tag.GetStringFromTag(b.resourceKey),
                0,
                b.amount,
                totalBefore,
                maxBefore);

            ec.pm.SimSubtract( b.costType,  b.costAmount );
        }
        else
        {
            // Cash purchases are reported as gems earned rather than resource spent, and no cost
            // is subtracted here.
            resourceQuantitySpent = 0;
    
            gemQuantitySpent = b.amount;
        }

        // Read before SimAdd, so the earn event reports the totals from before crediting.
        int totalAfter = ec.pm.GetTotalStat( b.resourceKey );
        int maxAfter = ec.pm.GetTotalMaxStat (b.resourceKey);

        Analytics.Platform.EarnEvent(
            "buy",
            "purchase",
            string.Empty,
            b.resourceKey,
            resourceQuantitySpent,
            0,
            0,
            0,
            ec.gameObject.name,
            0,
            gemQuantitySpent,
            0,
            totalAfter,
            maxAfter);

        
        if( !bFreeGift )
        {
            ec.pm.SimAdd( b.resourceKey,  b.amount );
        }

        // Builds the counter tag from the resource name, for example GEMS_purchased. Unlike the
        // resource itself, this counter and PAID_GEMS are credited for cash items too.
        ec.pm.SimAdd( Tag.GetTagFromString(b.resourceKey.ToString() + "_purchased" ),  b.amount );

        if( b.resourceKey == TagEnum.GEMS)
            ec.pm.SimAdd( TagEnum.PAID_GEMS, b.amount);
    
    
        if( !bFreeGift )
        {
            GlobalMessage.Add( string.Format(  Main.GetInstance().miscMessagesMgr.GetWithLoc("purchasedresource_purchased"),  NumericFormatter.ToDelimitedString(b.amount)  ,
                UIMarkup.GetResourceTextIcon(b.resourceKey)) );           
        }
        
        if( b.building != TagEnum.NULL && !bFreeGift )
        {
            // This local shadows the ec field, so the helper's own entity is reached as this.ec.
            EntityController ec = GameObjectFactory.CreateEntityByConfig( b.building, this.ec.pm );
            UnityEngine.Vector3 position;
            // Places the new building at a free spot near the camera's iso position before
            // inserting it into the world.
            Util.FindCanPlaceSpot( ec, out position, Util.GetCameraIsoPosition() );
            ec.ForcePosition( position );
            Main.GetInstance().InsertEntity( ec );
            ec.OnCompletePurchase( false, 0, true, 0 );                   
            GlobalMessage.Add( string.Format( Main.GetInstance().miscMessagesMgr.GetWithLoc("purchasedresource_building"),  ec.GetDisplayName()  ) );
        }
        
        if( GlobalVars.isWorldFinishedPopulating )
        {
            Main.GetInstance().SavePlayerState();
        }
            
        
    }
}
