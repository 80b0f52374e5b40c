/*
 * Creates a Pix-funded currency-exchange order for a configured account. Two Wise quotes are
 * requested at the same time: one from the caller's source currency to the merchant's target
 * account, whose id is only stored, and one from BRL to the configured internal account for the
 * target amount plus a fixed local fee. The BRL breakdown comes from the internal quote's payment
 * option. A Pix charge and QR image are then created through the partner service, and the order is
 * saved. Bad input and failed quotes or charges return an error message and status code, while
 * missing configuration or accounts throw ApplicationException.
 */
using System.Globalization;
using System.Net;
using obrono.lib.helpers.Helpers.General;
using obrono.lib.helpers.Models;
using obrono.lib.helpers.Models.Request.ApiPix;
using obrono.lib.helpers.Models.Response.ZenvaTia;
using obrono.lib.helpers.Services.Interfaces.ZenvaTia;
using Microsoft.Extensions.Options;
using Npgsql;
using QRCoder;

namespace obrono.lib.helpers.Services.Repositories.ZenvaTia;

public class ZenvaTiaService : LogBaseService<ZenvaTiaService>, IZenvaTiaService
{
    /// <summary>
    /// The partner service creates the Pix charge, renders the QR image from its payload and
    /// supplies the provider name stored on the order.
    /// </summary>
    private readonly IPartnerService _partnerQrcodeService;
    private readonly IWiseService _wiseService;
    private readonly Config _config;
    private readonly IOrderTableService _orderTableService;
    private readonly IPixOutTableService _pixoutTableService;
    private readonly IAccountTableService _accountTableService;
    public ZenvaTiaService(IOptions<Config> config, IWiseService wiseService, IPartnerService partnerQrcode, IOrderTableService orderTableService,
        IPixOutTableService pixoutTableService, IAccountTableService accountTableService, ILogService<ZenvaTiaService> logger) : base(logger)
    {
        _config = config.Value;
        _partnerQrcodeService = partnerQrcode;
        _orderTableService = orderTableService;
        _pixoutTableService = pixoutTableService;
        _wiseService = wiseService;
        _accountTableService = accountTableService;
    }

    public async Task<(OrderResponse? quoteResponse, string? errorMessage, HttpStatusCode httpStatusCode)> WiseEfiCreate(string accountId, decimal targetAmount, string targetCurrencyCode = "EUR", int expirationInSeconds = 300, string sourceCurrencyCode = "EUR")
    {
        // Any code that is empty, is not exactly three characters long, or is "BRL" is rejected,
        // and all of these cases get the same BRL message.
        if (string.IsNullOrWhiteSpace(targetCurrencyCode) || targetCurrencyCode.Length != 3 || targetCurrencyCode == "BRL")
            return (null, "You can't create with BRL.", HttpStatusCode.BadRequest);
            
        var profileId = _config.WiseProfileId;
        // A profile id of 0 means none is configured, and this case throws rather than returning
        // an error tuple.
        if (profileId == 0)
        {
            throw new ApplicationException("No profileId found");
        }
        var account = await _accountTableService.GetAccountByIdAsync(accountId);

        if (account == null)
            throw new ApplicationException("No account found");

        // The account needs both an IBAN and a positive Wise target account id before any quote is
        // requested.
        if (string.IsNullOrWhiteSpace(account.Iban) || account.WiseTargetAccountId < 1)
            throw new ApplicationException("Account not configured");

        var orderData = new OrderResponse();

        // The fixed 0.40 fee is in the target currency: it is added to the internal quote's target
        // amount, so a target of 100 is quoted as 100.40.
        orderData.LocalTaxAmount = 0.40m;
        
        orderData.TargetAmount = targetAmount;
        var taskMerchant = _wiseService
            .CreateQuote(
                profileId,
                targetCurrencyCode,
                targetAccountId: account.WiseTargetAccountId,
                targetAmount: targetAmount,
                sourceCurrency: sourceCurrencyCode,
                preferredPayIn: "PIX",
                preferredPayOut: "BALANCE"
            );
        
        var taskInternal = _wiseService
            .CreateQuote(
                profileId,
                targetCurrencyCode,
                targetAccountId: _config.WiseTargetAccountId,
                targetAmount: targetAmount + orderData.LocalTaxAmount,
                sourceCurrency: "BRL",
                preferredPayIn: "PIX",
                preferredPayOut: "BALANCE"
            );
        
        // Both quote calls run concurrently, and if either one throws, WhenAll rethrows the
        // exception. The awaits that follow only read the finished results.
        await Task.WhenAll(taskMerchant, taskInternal);
        var quoteMerchant = await taskMerchant;
        var quoteInternal = await taskInternal;
        // Every BRL figure below comes from the internal quote and the order keeps the merchant
        // quote's id, so the order cannot be made without both.
        if (quoteInternal == null || quoteMerchant == null)
            return(null, "Quote can't be calculated.", HttpStatusCode.InternalServerError);

        LogInformation("Quotes from wise. for Internal and for Merchant.", new
        {
            paymentOptionInternal = quoteInternal.paymentOptions?.FirstOrDefault(f => f.payIn == "PIX"),
            paymentOptionMerchant = quoteMerchant.paymentOptions?.FirstOrDefault(f => f.payIn == "PIX")
        });

        var paymentOption = quoteInternal.paymentOptions?.FirstOrDefault(f => f.payIn == "PIX");
        // Outside Production, a quote with no PIX option falls back to its BALANCE option.
        if (_config.EnvironmentName != "Production" && paymentOption == null)
            paymentOption = quoteInternal.paymentOptions?.FirstOrDefault(f => f.payIn == "BALANCE");
            
        if (paymentOption == null)
            return(null, "There is no payment option available.", HttpStatusCode.InternalServerError);
            
        if (paymentOption?.sourceAmount == 0)
            return(null, "Quote can't be 0.", HttpStatusCode.BadRequest);

            
        // Fee items are matched by type, and any missing item counts as 0.
        orderData.EfxTaxAmountBrl = paymentOption?.price?.items?.FirstOrDefault(f => f.type == "TRANSFERWISE")?.value?.amount ?? 0;
        orderData.IofTaxAmountBrl = paymentOption?.price?.items?.FirstOrDefault(f => f.type == "BRL_TAX")?.value?.amount ?? 0;
        // The local fee is converted with the internal quote's rate: at a rate of 0.16, 0.40 /
        // 0.16 gives 2.50 BRL.
        orderData.LocalTaxAmountBrl = Math.Round(orderData.LocalTaxAmount / quoteInternal.rate, 2);
        // The exchange amount is the remainder after fees: with a source amount of 650, fees of 5
        // and 3.50 and a local fee of 2.50, it comes to 639.
        orderData.EfxAmountBrl = paymentOption.sourceAmount - (orderData.EfxTaxAmountBrl + orderData.IofTaxAmountBrl + orderData.LocalTaxAmountBrl);
        // Adding the parts back gives the source amount again, the same value assigned to
        // OrderAmountTotalBrl later.
        orderData.OrderAmountTotalBrl = orderData.EfxAmountBrl + orderData.EfxTaxAmountBrl + orderData.IofTaxAmountBrl + orderData.LocalTaxAmountBrl;
        orderData.SourceAmount = paymentOption.sourceAmount;
        
        // One timestamp is used for creation, update and expiry, so ExpiresIn is exactly
        // expirationInSeconds after CreateTimestamp.
        var now = DateTime.UtcNow;
        var qrcodeResult = await _partnerQrcodeService.CreateQrcode(new()
            {
                calendario = new()
                {
                    expiracao = expirationInSeconds
                },
                chave = _config.EfiPixKey,
                infoAdicionais =
                [
                    new()
                    {
                        // These labels use default interpolation with the current culture, while
                        // the charge amount below uses the invariant two-decimal string.
                        nome = $"Câmbio de {targetAmount} {targetCurrencyCode}",
                        valor = $"R$ {orderData.EfxAmountBrl}"
                    },
                    new()
                    {
                        nome = "Taxas",
                        valor = $"{orderData.EfxTaxAmountBrl + orderData.IofTaxAmountBrl + orderData.LocalTaxAmountBrl}"
                    },
                    new()
                    {
                        nome = "Total",
                        valor = $"{orderData.SourceAmount}"
                    },
                    new()
                    {
                        nome = "Obs",
                        valor = $"Este pix se refere a um pagamento para '{account.Name}'"
                    }
                ],
                valor = new Valor() { original = ConvertToCurrencyString<decimal>(orderData.SourceAmount) }
            },
            Base64QRCode.ImageType.Png
        );

        // A failed charge returns before anything is written to the database.
        if (qrcodeResult == null)
            return(null, "Error to create qrcode", HttpStatusCode.InternalServerError);

        try
        {
            orderData.CreateTimestamp = now;
            orderData.UpdateTimestamp = now;
            orderData.Emv = qrcodeResult.pixCopiaECola;
            orderData.MerchantTransferQuoteId = quoteMerchant.id;
            orderData.InternalTransferQuoteId = quoteInternal.id;
            orderData.SourceCurrency = quoteInternal?.sourceCurrency;
            orderData.Status = "CREATED";
            orderData.TargetCurrency = quoteInternal?.targetCurrency;
            orderData.TxId = qrcodeResult.txid;
            orderData.OrderAmountTotalBrl = orderData.SourceAmount;
            orderData.EfxRateAmountBrl = quoteInternal.rate;
            orderData.ExpiresIn = now.AddSeconds(expirationInSeconds);
            orderData.EmvBase64Image = _partnerQrcodeService.GenerateQRCodeImage(qrcodeResult.pixCopiaECola, Base64QRCode.ImageType.Png);
            orderData.MerchantTargetAccountId = account.WiseTargetAccountId;
            orderData.ProfileId = profileId;
            orderData.eFxProvider = "WISE";
            orderData.PixProvider = _partnerQrcodeService.ProviderName;
            orderData.AccountId = accountId;
            orderData.ClientId = account.ClientId;
            orderData.MerchantTaxId = account.TaxId;

            // The order row is written only after the charge exists, so its TxId comes from the
            // provider.
            await _orderTableService.CreateAsync(orderData);
            return (orderData, null, HttpStatusCode.OK);
        }
        catch (PostgresException ex) when (ex.SqlState == "23505")
        {
            // SqlState 23505 means an order with this txid is already stored, so that row is
            // loaded and returned instead.
            var localData = await _orderTableService.GetByIdAsync(qrcodeResult.txid);

            // The QR image is rebuilt from the new charge's payload and set on the loaded order
            // before it is returned.
            localData.EmvBase64Image = _partnerQrcodeService.GenerateQRCodeImage(qrcodeResult.pixCopiaECola, Base64QRCode.ImageType.Png);
            return (localData, null, HttpStatusCode.OK);
        }
    }
    
    /// <summary>
    /// An int is read as cents, so 1234 becomes "12.34", and a decimal is used as is, so 650
    /// becomes "650.00". Any other type throws, and the output always has two decimals with a dot
    /// separator.
    /// </summary>
    private string ConvertToCurrencyString<T>(T value)
    {
        decimal parsedValue;

        if (typeof(T) == typeof(int))
        {
            var code =  Convert.ToInt32(value);
            parsedValue = Convert.ToDecimal(code) / 100;
        } else if(typeof(T) == typeof(decimal))
        {
            parsedValue = Convert.ToDecimal(value);
        }
        else
        {
            throw new ArgumentException("O tipo fornecido não é suportado");
        }

        return parsedValue.ToString("F2", CultureInfo.InvariantCulture);
    }
}
