/*
 * Carries a store's identity, contact numbers, social links, template, domains, menu and
 * waiting-page flags, timestamps and status. Length caps and Required checks take effect only
 * under DataAnnotations validation. CheckStatusAvailable accepts a wider set of statuses than the
 * other request models.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace obrono.lib.helpers.Models.Request.Torlelin;

public class StoreRequest
{
    /// <summary>
    /// Unlike most request models here, IdLoja has no [Key] attribute.
    /// </summary>
    public long IdLoja { get; set; }

    [Required]
    public long IdEmpresa { get; set; }

    [Required]
    [StringLength(200)]
    public string NomeFantasia { get; set; }

    [StringLength(650)]
    public string Descricao { get; set; }

    [StringLength(350)]
    public string Tags { get; set; }

    [StringLength(100)]
    public string Dominio { get; set; }

    /// <summary>
    /// A masked CNPJ such as 12.345.678/0001-90 is 18 characters and fails the 15-character cap,
    /// while the 14 digits alone pass.
    /// </summary>
    [StringLength(15)]
    public string Cnpj { get; set; }

    [StringLength(8)]
    public string CepOrigem { get; set; }

    [StringLength(250)]
    public string Email { get; set; }

    /// <summary>
    /// Eleven characters fit a digits-only number such as 11987654321, while (11) 98765-4321 is 15
    /// characters and fails; Celular, Whatsapp and Cpf share the same cap.
    /// </summary>
    [StringLength(11)]
    public string Telefone { get; set; }

    [Required]
    public bool Ativa { get; set; }

    [StringLength(400)]
    public string RazaoSocial { get; set; }

    [StringLength(120)]
    public string Facebook { get; set; }

    [StringLength(60)]
    public string Twitter { get; set; }

    [StringLength(60)]
    public string Instagram { get; set; }

    [StringLength(100)]
    public string Youtube { get; set; }

    [StringLength(100)]
    public string Linkedin { get; set; }

    [StringLength(11)]
    public string Celular { get; set; }

    [StringLength(11)]
    public string Whatsapp { get; set; }

    [StringLength(100)]
    public string GoogleMais { get; set; }

    [StringLength(30)]
    public string LogoImg { get; set; }

    public long? IdTemplate { get; set; }

    [StringLength(20)]
    public string CodigoGA { get; set; }

    /// <summary>
    /// DominiosSecundarios holds all secondary domains in one string of up to 500 characters; this
    /// class gives the string no separator format.
    /// </summary>
    [StringLength(500)]
    public string DominiosSecundarios { get; set; }

    public bool AtivarMenuHorizontal { get; set; }

    public bool AtivarMenuVertical { get; set; }

    [StringLength(11)]
    public string Cpf { get; set; }

    [StringLength(40)]
    public string RedirecionarBusca { get; set; }

    public bool Aguarde { get; set; }

    [StringLength(5000)]
    public string AguardeTexto { get; set; }

    public bool CompraComEmail { get; set; }

    public bool Congelada { get; set; }

    [StringLength(80)]
    public string SubdominioTorlelin { get; set; }

    public bool HttpsRedirect { get; set; }

    [StringLength(80)]
    public string AsaasCustomerId { get; set; }

    public DateTime CreateTimestamp { get; set; }

    public DateTime UpdateTimestamp { get; set; }

    public string Status { get; set; }

    /// <summary>
    /// Returns true only for an exact, case-sensitive match with one of five values, with
    /// WAITING_APPROVAL and SUSPENDED included. Null or empty returns false before the list is
    /// checked.
    /// </summary>
    public bool CheckStatusAvailable()
    {
        if (String.IsNullOrEmpty(Status))
        {
            return false;
        }

        var keys = new[]
        {
            "WAITING_APPROVAL",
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
