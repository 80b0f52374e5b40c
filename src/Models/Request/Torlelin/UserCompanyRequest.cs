/*
 * Links a user id to a company id, with a name string.
 */
namespace obrono.lib.helpers.Models.Request.Torlelin;
public class UserCompanyRequest
{
    public long IdUsuario { get; set; }

    public long IdEmpresa { get; set; }

    public string Nome { get; set; }
}
