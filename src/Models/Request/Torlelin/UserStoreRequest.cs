/*
 * Links a store id, a user id and a company id with a NomeFantasia string.
 */
namespace obrono.lib.helpers.Models.Request.Torlelin;
public class UserStoreRequest
{
    public long IdLoja { get; set; }

    public long IdUsuario { get; set; }

    public long IdEmpresa { get; set; }

    public string NomeFantasia { get; set; }
}
