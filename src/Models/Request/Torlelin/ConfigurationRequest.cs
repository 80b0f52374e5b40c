/*
 * Carries one store's configuration: provider data blobs, store address, SMTP settings, policy
 * texts, home-page listing counts, feature flags and redirect patterns. StringLength attributes
 * only cap text when the object goes through DataAnnotations validation, and strings without the
 * attribute have no limit at all. Property initializers run when an instance is constructed, so
 * the three flags given a default stay true unless the input sets them.
 */
using System.ComponentModel.DataAnnotations;

namespace obrono.lib.helpers.Models.Request.Torlelin;
public class ConfigurationRequest
{
    /// <summary>
    /// [Key] marks IdConfiguracao as this record's identifier for key-aware tools such as
    /// validators and mappers.
    /// </summary>
    [Key]
    public long IdConfiguracao { get; set; }

    public long IdLoja { get; set; }

    [StringLength(3000)]
    public string CadastroMsgSucesso { get; set; }

    public bool CorreioAtivo { get; set; }

    [StringLength(400)]
    public string CorreioMsgCepNaoEncontrado { get; set; }

    /// <summary>
    /// The Dados* strings carry no length attribute, so each can hold a payload of any size; their
    /// inner format is not defined by this class.
    /// </summary>
    public string DadosBoletoFacil { get; set; }

    public string DadosCorreios { get; set; }

    public string DadosItauShopline { get; set; }

    public string DadosJadLog { get; set; }

    public string DadosMelhorEnvio { get; set; }

    public string DadosCryptoKaMoney { get; set; }

    public string DadosCallMeBot { get; set; }

    public string DadosMercadoPago { get; set; }

    public string DadosPagseguro { get; set; }

    public string DadosPaypal { get; set; }

    public string DadosZenvia { get; set; }

    [StringLength(500)]
    public string DescDeposito { get; set; }

    [StringLength(500)]
    public string DescPoliticaPrivacidade { get; set; }

    [StringLength(500)]
    public string DescTransferencia { get; set; }

    [StringLength(500)]
    public string EmailPedidos { get; set; }

    [StringLength(100)]
    public string EndBairro { get; set; }

    /// <summary>
    /// The cap is eight characters, so a postal code written as digits only, such as 01310100,
    /// passes; the hyphenated 01310-100 is nine characters and fails validation.
    /// </summary>
    [StringLength(8)]
    public string EndCEP { get; set; }

    [StringLength(200)]
    public string EndCidade { get; set; }

    [StringLength(2)]
    public string EndEstado { get; set; }

    [StringLength(500)]
    public string EndLogradouro { get; set; }

    [StringLength(16)]
    public string EndNumero { get; set; }

    [StringLength(5000)]
    public string Estilos { get; set; }

    public bool GoogleMerchantAtivo { get; set; }

    public bool JadLogAtivo { get; set; }

    public bool MelhorEnvioAtivo { get; set; }

    /// <summary>
    /// These counts and periods are nullable, so a request can leave them unset, and null stays
    /// distinct from zero; SmtpPorta below works the same way.
    /// </summary>
    public int? PeriodoDiasMaisVendidosHome { get; set; }

    public int? PeriodoHorasMaisVisitadosHome { get; set; }

    public bool PesoCubadoAtivo { get; set; }

    public int? QuantidadeItensMaisVendidosHome { get; set; }

    public int? QuantidadeItensMaisVisitadosHome { get; set; }

    public bool RetirarLojaAtivo { get; set; }

    [StringLength(6000)]
    public string Scripts { get; set; }

    public bool SmsAtivo { get; set; }

    public int? SmtpPorta { get; set; }

    [StringLength(50)]
    public string SmtpSenha { get; set; }

    [StringLength(600)]
    public string SmtpServidor { get; set; }

    public bool SmtpSsl { get; set; }

    [StringLength(200)]
    public string SmtpUsuario { get; set; }

    public string TextoPoliticaEntrega { get; set; }

    public string TextoPoliticaPagamento { get; set; }

    public string TextoPoliticaPrivacidade { get; set; }

    public string TextoPoliticaTroca { get; set; }

    public string TextoQuemSomos { get; set; }

    public string TextoTermosUso { get; set; }

    public bool TransportadoraAtivo { get; set; }

    /// <summary>
    /// Defaults to true, as do the next two flags, so a new instance has all three enabled until
    /// the input sets them to false.
    /// </summary>
    public bool SitemapAtivo { get; set; } = true;

    public bool MostrarSimuladorFreteProduto { get; set; } = true;

    public bool CadastroSimplificado { get; set; } = true;

    /// <summary>
    /// The four Redirect*Pattern strings have no length cap or format check in this class.
    /// </summary>
    public string RedirectPostPattern { get; set; }

    public string RedirectEditorialPattern { get; set; }

    public string RedirectTagPattern { get; set; }

    public string RedirectSearchPattern { get; set; }

}
