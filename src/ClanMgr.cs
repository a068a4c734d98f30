/*
 * Declares a clan manager that has an empty constructor and no state.
 */
using UnityEngine;
using Server;

public class ClanMgr
{
    public ClanMgr()
    {
    }
}
