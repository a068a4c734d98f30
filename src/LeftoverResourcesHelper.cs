/*
 * Holds a pile of leftover gold or food that the player taps to move into storage.
 * SetLeftoverResources fills the pile, records the spawn time and attaches a pick icon.
 * FixedUpdate shows the pick only at the peaceful home and greys it when nothing can be taken. The
 * pile fades out and leaves the simulation once it is empty or LIFE_TIME has passed since it was
 * filled.
 */
using System.Collections.Generic;

public class LeftoverResourcesHelper
{
    public LeftoverResourcesHelper( EntityController ec )
    {
        this.ec = ec;
    }

    public void FixedUpdate()
    {
        if( m_guitarPick != null )
        {
            if( Main.GetInstance().IsAtPeacefulHome() )
            {
                Util.EnableGameObject( m_guitarPick.gameObject );

                if( !CanHarvest() )
                {
                    m_guitarPick.ShowDisabledBackground();
                }
                else
                {
                    m_guitarPick.ShowEnabledBackground();
                }
            }
            else
            {
                Util.DisableGameObject( m_guitarPick.gameObject );
            }
        }

        // After expiry this condition holds on every later tick, whether or not the pile is empty.
        if( ( m_spawnTime + LIFE_TIME ) < Main.getTime() )
        {
            ec.display.FadeOut( delegate
            {
                Main.GetInstance().RemoveFromSimulation( ec );
            } );
        }
    }

    public void SetLeftoverResources( int resources, TagEnum resourceKey )
    {
        m_resources = resources;
        m_resourceKey = resourceKey;
        m_spawnTime = Main.getTime();

        // Any key other than gold or food keeps the gold icon.
        GuitarPick.Icon icon = GuitarPick.Icon.Gold;
        switch( resourceKey )
        {
            case TagEnum.GOLD:
                icon = GuitarPick.Icon.Gold;
                break;
            case TagEnum.FOOD:
                icon = GuitarPick.Icon.Food;
                break;
        }
        // The pick is attached once; later calls keep the first icon even if the key changes.
        if( m_guitarPick == null )
        {
            m_guitarPick = Util.AttachGuitarpickToGameObject( ec, icon );
        }
    }

    public bool CanHarvest()
    {
        // Harvesting needs both something left and room in storage for this resource.
        if( ( m_resources > 0 && ec.pm.CanHoldMoreResource( m_resourceKey ) ) )
        {
            return true;
        }

        return false;
    }

    public bool ShouldHarvestOnTap()
    {
        // Unlike CanHarvest, this ignores storage room, so a tap with full storage still harvests
        // and adds 0.
        if( m_resources > 0 )
        {
            return true;
        }

        return false;
    }

    public void DoHarvest()
    {
        // SimAdd returns the amount that storage could not take, so added is what it took:
        // 100 on the pile with room for 60 gives 60.
        int added = m_resources - ec.pm.SimAdd( m_resourceKey, m_resources );
        string additionalText = NumericFormatter.ToDelimitedString( added )
            + UIMarkup.GetResourceTextIcon( m_resourceKey );

        // Whatever did not fit stays in the pile for a later tap.
        m_resources = m_resources - added;

        if( m_resourceKey == TagEnum.GOLD )
        {
            Util.fireGoldParticles( ec, added );
        }
        else
        {
            // Every key that is not gold gets food particles.
            Util.fireFoodParticles( ec, added );
        }

        ec.AddBubbleText( additionalText );

        // Each wonder is told how much was actually added.
        IList<EntityController> wonders = Main.GetInstance().tagQuery.Get( TagEnum.wonder );
        foreach( EntityController wonder in wonders )
        {
            WonderHelper.IncomingData wonderData = new WonderHelper.IncomingData( TagEnum.wonder_harvest, m_resourceKey, added );
            wonder.ProcessWonderPower( wonderData );
        }

        // The pile is removed only once nothing is left; a partial harvest keeps it around.
        if( m_resources <= 0 )
        {
            ec.display.FadeOut( delegate
            {
                Main.GetInstance().RemoveFromSimulation( ec );
            } );
        }
    }

    private GuitarPickController m_guitarPick;

    private int m_resources;

    private TagEnum m_resourceKey;

    private static float LIFE_TIME = 300f;  // seconds after which it automatically disappears

    private double m_spawnTime = 0.0;

    private EntityController ec;
}
