/*
 * One row linking a company to an optional store and an optional permission, along with their
 * names.
 */
namespace obrono.lib.helpers.Models.Response.Torlelin;

public class UserCompanyStorePermissionView
{
    public long IdEmpresa { get; set; }
    public string EmpresaNome { get; set; }
    public long? IdLoja { get; set; }
    public string LojaNome { get; set; }
    public int? IdPermissao { get; set; }
    public string PermissaoNome { get; set; }
}
