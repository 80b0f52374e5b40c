/*
 * Tests the payment services end to end against PostgreSQL and the StandInServer endpoints under
 * /wise and /efi. Each test builds a fresh ServiceProvider and seeds rows whose ids carry a
 * per-test random suffix. Merchant creates the client and account that the order and payment tests
 * build on. WiseEfiCreate ties account lookup, quotes, a Pix charge and an order row together, and
 * the tests read that row back to recompute its derived amounts. The transfer and pix-out tests
 * chain each partner call's returned ids into the next call and into the stored records.
 */
using System.Net;
using Npgsql;
using obrono.lib.helpers.Models;
using obrono.lib.helpers.Models.Request.ZenvaTia;
using obrono.lib.helpers.Models.Response.Wise;
using Charge = obrono.lib.helpers.Models.Request.ApiPix.Root;
using TransferDetails = obrono.lib.helpers.Models.Request.Wise.TransferDetails;
using obrono.lib.helpers.Models.Response.ZenvaTia;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Services.Interfaces.ZenvaTia;
using obrono.lib.helpers.Services.Repositories.General;
using obrono.lib.helpers.Services.Repositories.ZenvaTia;
using obrono.lib.helpers.Tests.Support;
using StandIns;
using static QRCoder.Base64QRCode;

namespace obrono.lib.helpers.Tests;

/// <summary>J40-J45: the payments services against PostgreSQL and the Efi and Wise stand-ins.</summary>
public class PaymentTests(StandInServer standIns) : IClassFixture<StandInServer>
{
    /// <summary>
    /// The merchant's default IBAN. J45 contrasts it with the same number whose check digits are
    /// 00, and recipient creation returns null for that one.
    /// </summary>
    private const string Iban = "DE89370400440532013000";
    /// <summary>
    /// Ten hex characters of a new GUID. xUnit builds a new class instance for each test, so every
    /// test gets its own ids, usernames, emails and tax id, and reruns don't collide on existing
    /// rows.
    /// </summary>
    private readonly string _run = Guid.NewGuid().ToString("N")[..10];

    /// <summary>
    /// Loads zenvatia.sql first so the tables exist before any repository queries them. It then
    /// binds Config from the Program section, which points the partner URLs and credentials at
    /// StandInServer, and registers each service as transient over one NpgsqlDataSource.
    /// </summary>
    private async Task<ServiceProvider> Payments()
    {
        await Library.LoadSchema("zenvatia.sql");
        var configuration = Library.Configuration(
            ("Program:PostgresqlConnection", Library.Postgres),
            ("Program:EnvironmentName", "Development"),
            ("Program:WiseUrlBase", standIns.BaseUrl + "/wise"),
            ("Program:WiseToken", StandInServer.WiseToken),
            ("Program:WiseProfileId", StandInServer.WiseProfileId.ToString()),
            ("Program:WiseTargetAccountId", "9"),
            ("Program:EfiUrlBase", standIns.BaseUrl + "/efi"),
            ("Program:EfiClientId", StandInServer.EfiClientId),
            ("Program:EfiSecret", StandInServer.EfiSecret),
            ("Program:EfiPixKey", StandInServer.EfiPixKey));
        return Library.Services(configuration, wire: services => services
            .Configure<Config>(configuration.GetSection("Program"))
            .AddSingleton(NpgsqlDataSource.Create(Library.Postgres))
            .AddTransient<IPostgresqlClientService, PostgresqlClientService>()
            .AddTransient<IClientTableService, ClientTableService>()
            .AddTransient<IAccountTableService, AccountTableService>()
            .AddTransient<IOrderTableService, OrderTableService>()
            .AddTransient<IPixOutTableService, PixOutTableService>()
            .AddTransient<ITransferTableService, TransferTableService>()
            .AddTransient<IWiseService, WiseService>()
            .AddTransient<IPartnerService, PartnerEfiService>()
            .AddTransient<IZenvaTiaService, ZenvaTiaService>());
    }

    /// <summary>
    /// Creates a client, then an ACTIVE account under it with password s3cret and
    /// WiseTargetAccountId 77. Both ids derive from _run, so a second call within the same test
    /// hits the duplicate rules. Passing a null iban yields an account that exists but can't be
    /// priced.
    /// </summary>
    private async Task<AccountResponse> Merchant(ServiceProvider provider, string iban = Iban)
    {
        var client = await provider.GetRequiredService<IClientTableService>().CreateClientAsync(new ClientRequest { ClientId = "c-" + _run, Name = "Acme", Status = "ACTIVE" });
        return await provider.GetRequiredService<IAccountTableService>().CreateAccountAsync(new AccountRequest
        {
            AccountId = "a-" + _run, ClientId = client.ClientId, Name = "Acme Shop", Username = "acme-" + _run, Email = _run + "@acme.test", TaxId = _run,
            Password = "s3cret", PhoneNumber = "5511", Status = "ACTIVE", Iban = iban, WiseTargetAccountId = 77
        });
    }

    /// <summary>
    /// Requires a PNG data URI, strips its prefix, decodes the Base64 and returns the first four
    /// bytes as uppercase hex. Callers therefore compare only the leading bytes of the image.
    /// </summary>
    private static string Png(string dataUri)
    {
        Assert.StartsWith("data:image/png;base64,", dataUri);
        return Convert.ToHexString(Convert.FromBase64String(dataUri["data:image/png;base64,".Length..])[..4]);
    }

    [Fact]
    public async Task J40_clients_are_created_listed_renamed_and_soft_deleted()
    {
        var clients = (await Payments()).GetRequiredService<IClientTableService>();

        var created = await clients.CreateClientAsync(new ClientRequest { ClientId = "c-" + _run, Name = "Acme", Status = "ACTIVE" });
        Assert.Equal("Acme", created.Name);
        // The creation time is set on the storage side, so it is only checked to be within the
        // last five minutes of the test clock.
        Assert.True(created.CreatedTimestamp > DateTime.UtcNow.AddMinutes(-5));
        Assert.Contains(await clients.GetAllClientsAsync(), c => c.ClientId == created.ClientId);
        // The update sends no Status, and the client stays readable afterwards.
        Assert.True(await clients.UpdateClientAsync(new ClientRequest { ClientId = created.ClientId, Name = "Acme Ltd" }));
        Assert.Equal("Acme Ltd", (await clients.GetClientByIdAsync(created.ClientId)).Name);
        // Deletion is soft: the client disappears from reads, and creating it again with the same
        // id returns null instead of reviving the row.
        Assert.True(await clients.DeleteClientAsync(created.ClientId));
        Assert.Null(await clients.GetClientByIdAsync(created.ClientId));
        Assert.Null(await clients.CreateClientAsync(new ClientRequest { ClientId = created.ClientId, Name = "Again", Status = "ACTIVE" }));
    }

    [Fact]
    public async Task J41_accounts_are_kept_with_a_hashed_password_found_updated_and_log_in()
    {
        var provider = await Payments();
        var accounts = provider.GetRequiredService<IAccountTableService>();
        var account = await Merchant(provider);

        // The stored password comes back as a hash starting with $2, not as the plain text.
        Assert.StartsWith("$2", account.Password);
        // The email works as the login name, and the returned account has its Password set to
        // null.
        var login = await accounts.Authenticate(new TokenRequest { Username = account.Email, Password = "s3cret" });
        Assert.Equal((account.AccountId, null), (login.AccountId, login.Password));
        // With null client id and username, a match on the tax id alone is enough.
        Assert.True(await accounts.CheckAccountExists(null!, null!, account.TaxId));
        Assert.Equal(account.AccountId, Assert.Single(await accounts.GetAccountsByClientIdAsync(account.ClientId, "ACTIVE")).AccountId);
        Assert.Equal(account.AccountId, Assert.Single(await accounts.GetAccountsByKeyAsync("acme-" + _run)).AccountId);

        account.Name = "Acme Store";
        Assert.True(await accounts.UpdateAccountAsync(account));
        Assert.True(await accounts.UpdateAccountPasswordAsync(new UpdatePasswordRequest { AccountId = account.AccountId, Password = "n3w" }));
        // After the password change, the username logs in with the new password and returns the
        // renamed account.
        Assert.Equal("Acme Store", (await accounts.Authenticate(new TokenRequest { Username = account.Username, Password = "n3w" })).Name);
        Assert.True(await accounts.UpdateAccountStatusAsync(new UpdateStatusRequest { AccountId = account.AccountId, Status = "BLOCKED" }));
        // A BLOCKED account can't authenticate, even with the correct password.
        Assert.Null(await accounts.Authenticate(new TokenRequest { Username = account.Username, Password = "n3w" }));
        Assert.True(await accounts.DeleteAccountAsync(account.AccountId));
        // Account deletion is soft: the row stays readable with status DELETED, and only the
        // lookup filtered to ACTIVE misses it.
        Assert.Equal("DELETED", (await accounts.GetAccountByIdAsync(account.AccountId)).Status);
        Assert.Null(await accounts.GetAccountByIdAsync(account.AccountId, "ACTIVE"));
    }

    [Fact]
    public async Task J42_an_order_is_priced_from_the_internal_quote_charged_by_pix_and_stored_with_its_qr_image()
    {
        var provider = await Payments();
        var account = await Merchant(provider);

        // The result tuple holds the order, an error message and an HTTP status. A successful call
        // gives OK with no error.
        var (order, error, status) = await provider.GetRequiredService<IZenvaTiaService>().WiseEfiCreate(account.AccountId, 100m, "EUR");
        Assert.Equal((HttpStatusCode.OK, null), (status, error));
        // The order keeps the id of the internal quote. Fetching that quote again lets the test
        // recompute the stored amounts from its PIX payment option.
        var quote = (await provider.GetRequiredService<IWiseService>().GetQuote(order!.InternalTransferQuoteId))!;
        var pix = quote.paymentOptions.Single(o => o.payIn == "PIX");
        // Reads one typed fee from the PIX option's price items. Single throws unless exactly one
        // item has that type.
        decimal Fee(string type) => pix.price.items.Single(i => i.type == type).value.amount;

        var stored = await provider.GetRequiredService<IOrderTableService>().GetByIdAsync(order.TxId);
        Assert.Equal(("BRL", "EUR", 100.40m, 0.16m), (quote.sourceCurrency, quote.targetCurrency, quote.targetAmount, quote.rate));
        // The PIX source amount is split into two quoted fees, a fixed 2.50 local tax and the
        // exchange amount that remains. For example, a source of 700 with fees 5 and 3 leaves 700
        // - 5 - 3 - 2.50 = 689.50.
        Assert.Equal((pix.sourceAmount, Fee("TRANSFERWISE"), Fee("BRL_TAX"), 2.50m), (stored.SourceAmount, stored.EfxTaxAmountBrl, stored.IofTaxAmountBrl, stored.LocalTaxAmountBrl));
        Assert.Equal(pix.sourceAmount - Fee("TRANSFERWISE") - Fee("BRL_TAX") - 2.50m, stored.EfxAmountBrl);
        // The order total equals the PIX source amount, and the rate repeats the quote's 0.16. The
        // target account 77 comes from the account that Merchant created.
        Assert.Equal((0.16m, pix.sourceAmount, "CREATED", account.AccountId, "EFI", 77), (stored.EfxRateAmountBrl, stored.OrderAmountTotalBrl, stored.Status, stored.AccountId, stored.PixProvider, stored.MerchantTargetAccountId));
        Assert.Contains("br.gov.bcb.pix", stored.Emv);
        // The amount must appear in the EMV with two decimals in the invariant culture, so 512.3
        // is written as 512.30 whatever the machine's culture.
        Assert.Contains(pix.sourceAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), stored.Emv);
        Assert.Equal("89504E47", Png(order.EmvBase64Image));

        // No rate from USD: the merchant's quote fails while the internal one, from BRL, is priced.
        var (none, unpriced, unpricedStatus) = await provider.GetRequiredService<IZenvaTiaService>().WiseEfiCreate(account.AccountId, 100m, "EUR", sourceCurrencyCode: "USD");
        // This failure comes back as a null order, the message and status 500 rather than as an
        // exception.
        Assert.Equal((null, "Quote can't be calculated.", HttpStatusCode.InternalServerError), (none, unpriced, unpricedStatus));
    }

    [Fact]
    public async Task J43_an_order_moves_through_a_callback_and_its_status_is_polled()
    {
        var provider = await Payments();
        var account = await Merchant(provider);
        var orders = provider.GetRequiredService<IOrderTableService>();
        var (order, _, _) = await provider.GetRequiredService<IZenvaTiaService>().WiseEfiCreate(account.AccountId, 10m, "EUR");

        Assert.Equal("CREATED", (await orders.GetStatusByTxId(order!.TxId)).Status);
        // The first PAID callback succeeds. A second one for the same order returns false, and the
        // poll below still shows the first end-to-end id.
        Assert.True(await orders.UpdateCallbackAsync(order.TxId, "PAID", DateTime.UtcNow, null!, null!, "E2E" + _run));
        Assert.False(await orders.UpdateCallbackAsync(order.TxId, "PAID", DateTime.UtcNow, null!, null!, "E2E-other"));
        var polled = await orders.GetStatusByAccountIdAndTxIdAsync(account.AccountId, order.TxId);
        Assert.Equal(("PAID", "E2E" + _run), (polled.Status, polled.E2eId));
        // Polling is scoped to the account: another account id gets null for the same txid.
        Assert.Null(await orders.GetStatusByAccountIdAndTxIdAsync("someone-else", order.TxId));
        var page = await orders.GetPaginatedByAccountId(account.AccountId);
        // The page holds exactly this order because the account was created in this test.
        Assert.Equal((1, order.TxId), (page.TotalItems, Assert.Single(page.Items).TxId));
        Assert.True(await orders.DeleteAsync(order.TxId));
        // Deleting an order marks it DELETED, and a read by account and txid still returns it.
        Assert.Equal("DELETED", (await orders.GetByAccountIdAndTxIdAsync(account.AccountId, order.TxId)).Status);
    }

    [Fact]
    public async Task J44_a_pix_qr_code_is_paid_once_and_recorded_and_webhooks_are_set_read_and_mocked()
    {
        var provider = await Payments();
        var efi = provider.GetRequiredService<IPartnerService>();
        var pixOuts = provider.GetRequiredService<IPixOutTableService>();

        // Creates a 600-second charge of 12.30 on the configured key with a PNG image, which comes
        // back in status ATIVA.
        var charge = await efi.CreateQrcode(new Charge { calendario = new() { expiracao = 600 }, chave = StandInServer.EfiPixKey, valor = new() { original = "12.30" } }, ImageType.Png);
        Assert.Equal(("ATIVA", "89504E47"), (charge.status, Png(charge.imagem.qrcodeImage)));
        var payment = new { pagador = new { chave = "payer@bank.test", infoPagador = "Order " + _run }, pixCopiaECola = charge.pixCopiaECola };
        var paid = await efi.PayQrcode("p" + _run, payment);
        Assert.Equal(("EM_PROCESSAMENTO", 12.30m), (paid.Status, paid.Valor));
        // Paying the same copy-and-paste code a second time returns null, even under a new request
        // id.
        Assert.Null(await efi.PayQrcode("q" + _run, payment));

        var recorded = await pixOuts.AddPixOutAsync(new PixOutResponse { ClientRequestId = "p" + _run, Emv = charge.pixCopiaECola, SourceCurrency = "BRL", SourceAmount = paid.Valor, E2eId = paid.E2eId, PixProvider = efi.ProviderName });
        // With no status given, the recorded pix-out starts as PROCESSING. The callback below
        // finds it by client request id and moves it to COMPLETED.
        Assert.Equal("PROCESSING", recorded.Status);
        Assert.True(await pixOuts.UpdateCallbackAsync("COMPLETED", DateTime.UtcNow, null!, null!, "p" + _run));
        var completed = await pixOuts.GetPixOutByIdAsync("p" + _run);
        Assert.Equal(("COMPLETED", paid.E2eId, 12.30m), (completed.Status, completed.E2eId, completed.SourceAmount));

        // Setting and reading the webhook both return the given URL with an ignorar query
        // parameter appended.
        Assert.Contains("https://hooks.test/pix?ignorar=", await efi.SetWebhookByKey(StandInServer.EfiPixKey, "https://hooks.test/pix"));
        Assert.Contains("https://hooks.test/pix?ignorar=", await efi.GetWebhookByKey(StandInServer.EfiPixKey));
        await efi.MockPixPayment(standIns.BaseUrl, "E2E" + _run, charge.txid);
        // Picks, from the cash-out webhooks that EfiStandIn captured, the one whose txid matches
        // this charge.
        var mocked = standIns.Part<EfiStandIn>().CashoutWebhooks.Select(w => w!["pix"]![0]!).Single(p => (string?)p["txid"] == charge.txid);
        // The mocked webhook carries a value of 0.02, not the charge's 12.30, along with the
        // end-to-end id that was passed in.
        Assert.Equal(("CONFIRMADO", "0.02", "E2E" + _run), ((string?)mocked["status"], (string?)mocked["valor"], (string?)mocked["endToEndId"]));
        // GenerateQRCodeImage returns raw image bytes, and only the first two bytes are compared.
        Assert.Equal("424D", Convert.ToHexString(efi.GenerateQRCodeImage(charge.pixCopiaECola)[..2]));

        // PartnerWooviService isn't registered above, so ActivatorUtilities builds it from the
        // provider. Its charge omits the image type and still returns a PNG data URI.
        IPartnerService woovi = ActivatorUtilities.CreateInstance<PartnerWooviService>(provider);
        Assert.Equal("WOOVI", woovi.ProviderName);
        Assert.Equal("89504E47", Png((await woovi.CreateQrcode(new Charge { calendario = new() { expiracao = 60 }, chave = StandInServer.EfiPixKey, valor = new() { original = "1.00" } })).imagem.qrcodeImage));
    }

    [Fact]
    public async Task J45_a_transfer_is_quoted_made_funded_and_recorded()
    {
        var provider = await Payments();
        var wise = provider.GetRequiredService<IWiseService>();
        var transfers = provider.GetRequiredService<ITransferTableService>();
        const int profile = StandInServer.WiseProfileId;

        Assert.Equal(profile, Assert.Single(await wise.GetProfiles())!.Id);
        var recipient = (await wise.CreateExternalSavedAccount(profile, "a-" + _run, Iban, "Acme GmbH"))!;
        // The same name with the altered IBAN returns null rather than throwing.
        Assert.Null(await wise.CreateExternalSavedAccount(profile, "a-" + _run, "DE00370400440532013000", "Bad"));
        Assert.Contains((await wise.GetExternalSavedAccounts())!.content, a => a.id == recipient.id && a.accountHolderName == "Acme GmbH");
        // The BRL balance is read once. It is compared with the multi-currency view here and later
        // used to check the funding debit.
        var brl = Assert.Single(await wise.ListBalances(profile), b => b.Currency == "BRL").Amount.Value;
        Assert.Equal(brl, Assert.Single(Assert.Single(await wise.GetMultiCurrencyAccount(profile))!.Balances, b => b.Currency == "BRL").Amount.Value);

        var quote = (await wise.CreateQuote(profile, "EUR", recipient.id, targetAmount: 20m))!;
        // Giving both a target and a source amount makes CreateQuote throw.
        await Assert.ThrowsAsync<ApplicationException>(() => wise.CreateQuote(profile, "EUR", recipient.id, targetAmount: 1m, sourceAmount: 1m));
        var details = new TransferDetails { reference = _run, sourceOfFunds = "business" };
        Assert.Equal("reference", Assert.Single(await wise.TransferRequirements(recipient.id, quote.id, _run, Guid.NewGuid(), details))!.Fields[0].Group[0].Key);
        var transfer = (await wise.CreateTransfer(recipient.id, quote.id, _run, Guid.NewGuid(), details))!;
        // A new transfer is waiting for incoming payment, and its source value equals the quote's
        // source amount.
        Assert.Equal(("incoming_payment_waiting", quote.sourceAmount), (transfer.status, transfer.sourceValue));
        Assert.Equal(_run, (await wise.GetTransferDetails(profile, transfer.id))!.details.reference);
        Assert.Equal("BRL", (await wise.GetDepositDetails(profile, transfer.id))!.Currency);

        Assert.True(await wise.FundTransfer(profile, transfer.id));
        // Funding succeeds once. A second call on the same transfer returns false.
        Assert.False(await wise.FundTransfer(profile, transfer.id));
        Assert.Contains("COMPLETED", await wise.GetPayoutInformation(transfer.id));
        // Funding debits exactly the quote's source amount from BRL. For example, a balance of
        // 1000 and a quote source of 120 leave 880.
        Assert.Equal(brl - quote.sourceAmount, Assert.Single(await wise.ListBalances(profile), b => b.Currency == "BRL").Amount.Value);
        Assert.Contains(await wise.GetTransfers(targetCurrency: "EUR"), t => t!.id == transfer.id && t.status == "processing");
        Assert.Equal(quote.rate, (await wise.GetQuote(quote.id))!.rate);

        var large = (await wise.CreateQuote(profile, "EUR", recipient.id, sourceAmount: 5000m))!;
        var thirdParty = (await wise.CreateTransfer(recipient.id, large.id, _run + "x", Guid.NewGuid(), details, new Originator { legalEntityType = "BUSINESS", reference = "c-" + _run, name = new() { fullName = "Acme" } }))!;
        // A 5000 source quote paired with a business Originator creates a transfer whose funding
        // is refused.
        Assert.False(await wise.FundTransfer(profile, thirdParty.id));

        // The stored record is keyed by ClientRequestId _run and holds the ids returned by the
        // partner calls above. The read, update and delete that follow all use that key.
        await transfers.CreateAsync(new TransferResponse { ClientRequestId = _run, AccountId = "a-" + _run, Status = transfer.status, ProfileId = profile, MerchantTransferQuoteId = quote.id, MerchantTargetAccountId = recipient.id, MerchantTransferId = transfer.id, EFxProvider = "WISE" });
        var record = await transfers.GetByIdAsync(_run);
        Assert.Equal((transfer.id, quote.id), (record!.MerchantTransferId, record.MerchantTransferQuoteId));
        record.Status = "outgoing_payment_sent";
        Assert.True(await transfers.UpdateAsync(record));
        Assert.Equal("outgoing_payment_sent", (await transfers.GetByIdAsync(_run))!.Status);
        Assert.True(await transfers.DeleteAsync(_run));
        // Unlike orders and accounts, a deleted transfer can no longer be read.
        Assert.Null(await transfers.GetByIdAsync(_run));
    }

    [Fact]
    public async Task Payments_refuse_a_wrong_password_keep_the_first_of_two_accounts_and_price_no_order_for_an_unknown_or_unready_account()
    {
        var provider = await Payments();
        var accounts = provider.GetRequiredService<IAccountTableService>();
        var payments = provider.GetRequiredService<IZenvaTiaService>();
        // A null IBAN creates an account that exists but isn't configured for pricing.
        var account = await Merchant(provider, iban: null!);

        Assert.Null(await accounts.Authenticate(new TokenRequest { Username = account.Username, Password = "wrong" }));
        Assert.Null(await accounts.Authenticate(new TokenRequest { Username = "nobody-" + _run, Password = "s3cret" }));
        var duplicate = await accounts.CreateAccountAsync(new AccountRequest { AccountId = account.AccountId, Name = "Impostor", Password = "x", Status = "ACTIVE" });
        // Creating an account with an existing AccountId returns the stored account, so the first
        // one is kept.
        Assert.Equal("Acme Shop", duplicate.Name);

        Assert.Equal("No account found", (await Assert.ThrowsAsync<ApplicationException>(() => payments.WiseEfiCreate("missing-" + _run, 10m))).Message);
        Assert.Equal("Account not configured", (await Assert.ThrowsAsync<ApplicationException>(() => payments.WiseEfiCreate(account.AccountId, 10m))).Message);
        // A BRL target returns BadRequest with no quote for this same account. That currency check
        // therefore runs before the configuration check that threw above.
        var toBrl = await payments.WiseEfiCreate(account.AccountId, 10m, "BRL");
        Assert.Equal((null, HttpStatusCode.BadRequest), (toBrl.quoteResponse, toBrl.httpStatusCode));
    }
}
