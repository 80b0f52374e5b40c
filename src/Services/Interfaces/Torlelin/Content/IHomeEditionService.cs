/*
 * Declares home edition reads and writes, plus block and content reads and saves keyed by idLoja.
 * Most reads take an overwriteCache flag defaulting to false. Create, update and the two save
 * methods each return the same view type they receive.
 */
using obrono.lib.helpers.Models.Request.Torlelin;
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Models.Response.Torlelin.HomeEdition;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Interfaces.Torlelin.Content;

public interface IHomeEditionService
{
    Task<List<EdicaoHomeView>> GetAllAsync(bool overwriteCache = false);

    /// <summary>
    /// Returns a List even though it is keyed by store id and a nullable localId; partial is an
    /// optional extra string argument.
    /// </summary>
    Task<List<EdicaoHomeView>> GetByIdAsync(long storeId, int? localId, string partial = null, bool overwriteCache = false);

    Task<EdicaoHomeView> CreateAsync(EdicaoHomeView request);
    Task<EdicaoHomeView> UpdateAsync(EdicaoHomeView request);
    /// <summary>
    /// enableApiResponse defaults to true here and in GetContentEditorialAsync.
    /// </summary>
    Task<EditorialContentBlockView> GetBlockEditorialAsync(long idLoja, long idBloco, bool overwriteCache = false, bool enableApiResponse = true);
    Task<List<EditorialContentBlockView>> GetBlocksByStoreIdAsync(long idLoja);
    Task<HomeEditionEditorialContentView> GetContentEditorialAsync(long idLoja, long idEditoria, bool overwriteCache = false, bool enableApiResponse = true);
    /// <summary>
    /// localId defaults to 1 here, while GetByIdAsync has no default for it; active defaults to
    /// null.
    /// </summary>
    Task<List<EdicaoHomeView>> GetListByStoreIdAsync(long storeId, int? localId = 1, bool? active = null, bool overwriteCache = false);
    Task<EditorialContentBlockView> SaveBlockEditorialAsync(EditorialContentBlockView bloco, string timeZoneId = "UTC");
    Task<HomeEditionEditorialContentView> SaveContentEditorialAsync(HomeEditionEditorialContentView editoria, string timeZoneId = "UTC");
}
