/*
 * Carries a permission id and name for a user, with store and company ids and the Empresas and
 * Lojas strings.
 */
namespace obrono.lib.helpers.Models.Request.Torlelin;
public class UserPermissionRequest
{
    public int IdPermissao { get; set; }

    public string Nome { get; set; }

    public long IdUsuario { get; set; }


    public long IdLoja { get; set; }

    public long IdEmpresa { get; set; }

    public string Empresas { get; set; }

    public string Lojas { get; set; }
}
