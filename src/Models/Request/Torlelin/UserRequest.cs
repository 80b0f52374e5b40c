/*
 * Carries a user's personal and company data, contact numbers, registration details, timestamps
 * and status. The class has no length or Required attributes, so [Key] on IdUsuario is its only
 * DataAnnotations marker. DataNasc and EmailValido are non-nullable DateTime, so an unset value
 * reads as DateTime.MinValue rather than null.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace obrono.lib.helpers.Models.Request.Torlelin;
public class UserRequest
{
    [Key]
    public long IdUsuario { get; set; }

    public long IdLoja { get; set; }

    public string Nome { get; set; }

    public string Sobrenome { get; set; }

    public string Email { get; set; }

    /// <summary>
    /// Senha is a plain string with no length limit or format rule in this class.
    /// </summary>
    public string Senha { get; set; }

    public DateTime DataNasc { get; set; }

    public string Cpf { get; set; }

    public string Rg { get; set; }

    public string Telefone { get; set; }

    public string Celular { get; set; }

    public bool Ativo { get; set; }

    public DateTime EmailValido { get; set; }

    public DateTime DataCadastro { get; set; }

    public string JuridicaCnpj { get; set; }

    public string JuridicaIe { get; set; }

    public string JuridicaRazaoSocial { get; set; }

    public string JuridicaNomeFantasia { get; set; }

    public string JuridicaSite { get; set; }

    public string IpCadastro { get; set; }

    public string Cargo { get; set; }

    public DateTime CreateTimestamp { get; set; }

    public DateTime UpdateTimestamp { get; set; }

    public string Status { get; set; }

    /// <summary>
    /// Accepts ACTIVE, DELETED, INACTIVE or SUSPENDED by exact, case-sensitive match; null, empty
    /// or any other text returns false.
    /// </summary>
    public bool CheckStatusAvailable()
    {
        if (String.IsNullOrEmpty(Status))
        {
            return false;
        }

        var keys = new[]
        {
            "ACTIVE",
            "DELETED",
            "INACTIVE",
            "SUSPENDED",
        };
        if (!keys.Any(a => Status == a))
        {
            return false; ;
        }

        return true;
    }
}
