/*
 * Declares store-scoped product reads: highlights, a single product, and a filtered list returned
 * as CustomProductPagingView. Each takes an overwriteCache flag defaulting to false.
 */
using obrono.lib.helpers.Models.Response.Torlelin.Product;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Interfaces.Torlelin.Store;

public interface IProductService
{
    Task<List<CustomProductView>> GetHighlightsAsync(long storeId, bool overwriteCache = false);
    Task<CustomProductView> GetById(long storeId, long productId, bool overwriteCache = false);
    /// <summary>
    /// categoryIds and brandIds are each a single nullable long; pageSize defaults to 12, and
    /// ordering defaults to idproduto descending.
    /// </summary>
    Task<CustomProductPagingView> GetListAsync(long storeId, string searchTerm, long? categoryIds = null, long? brandIds = null, bool? active = null, bool? selling = null, int pageNumber = 1, int pageSize = 12, string filters = null, string orderBy = "idproduto", string orderDirection = "DESC", bool overwriteCache = false);
}
