/*
 * Contract for sources that yield a sequence of TroopData items.
 */
using System.Collections.Generic;

public interface ITroopDataListProvider
{
    IEnumerable<TroopData> GetTroopDataList();
}
