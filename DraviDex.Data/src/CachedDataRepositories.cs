/*
 * Declares writers that take a merchant id and a sequence of cached goods or combos.
 */
using System.Collections.Generic;
using System.Data.SQLite;

namespace DraviDex.Data
{
    public interface IGoodsCacheWriter
    {
        void ReplaceMerchantGoods(string merchantId, IEnumerable<CachedGoods> goods);
    }

    public interface IComboCacheWriter
    {
        void ReplaceMerchantCombos(string merchantId, IEnumerable<CachedCombo> combos);
    }
}
