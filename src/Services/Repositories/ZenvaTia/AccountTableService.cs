/*
 * Reads and writes rows of the zenvatia.account table through IPostgresqlClientService with
 * parameterized SQL. The listing queries share two helpers: QueryStatus adds an optional status
 * filter, and OrderBy builds ORDER BY from a fixed column list, so caller text reaches the SQL
 * only through parameters or that list. Passwords are BCrypt-hashed before insert or update and
 * checked with BCrypt.Verify at login. Deleting an account only sets its status to DELETED.
 */
using obrono.lib.helpers.Models.Request.ZenvaTia;
using obrono.lib.helpers.Models.Response.ZenvaTia;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Services.Interfaces.ZenvaTia;
using obrono.lib.helpers.Services.Repositories.General;
using Microsoft.AspNetCore.Http;
using Npgsql;

namespace obrono.lib.helpers.Services.Repositories.ZenvaTia;

public class AccountTableService : IAccountTableService
{
    /// <summary>
    /// Compared case-insensitively; these are the only column names OrderBy will place in ORDER BY.
    /// </summary>
    private static readonly HashSet<string> OrderableFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "accountid", "clientid", "name", "username", "email", "taxid", "phonenumber",
        "status", "wisetargetaccountid", "iban", "createdtimestamp", "updatedtimestamp"
    };

    private readonly IPostgresqlClientService _postgresqlClientService;

    public AccountTableService(IPostgresqlClientService postgresqlClientService)
    {
        _postgresqlClientService =  postgresqlClientService;
    }

    /// <summary>
    /// A null or blank status returns null, which interpolates as nothing, so the query has no
    /// status filter; the status parameter is still passed and goes unused.
    /// </summary>
    private string QueryStatus(string status)
    {
        return !string.IsNullOrWhiteSpace(status) 
                ? "AND status = @status"
                : null;
    }

    /// <summary>
    /// Trims spaces and double quotes, then lower-cases the field. The direction is kept only when
    /// it is ASC or DESC in any case, and is otherwise empty, which PostgreSQL treats as ascending.
    /// For example, Email with desc gives "email" DESC, and phone with no direction gives
    /// "createdtimestamp" ascending.
    /// </summary>
    private static string OrderBy(string orderByField, string orderByDirection)
    {
        var field = orderByField?.Trim().Trim('"');
        if (string.IsNullOrEmpty(field) || !OrderableFields.Contains(field))
            field = "createdtimestamp";

        var direction = orderByDirection?.Trim();
        if (string.Equals(direction, "ASC", StringComparison.OrdinalIgnoreCase))
            direction = "ASC";
        else if (string.Equals(direction, "DESC", StringComparison.OrdinalIgnoreCase))
            direction = "DESC";
        else
            direction = string.Empty;

        return $"\"{field.ToLowerInvariant()}\" {direction}";
    }

    public async Task<IEnumerable<AccountResponse>> GetAccountsByClientIdAsync(
            string clientId, 
            string status = null,
            string orderByField = "createdtimestamp",
            string orderByDirection = "DESC")
    {
        var queryStatus = QueryStatus(status);
        var query = $@"SELECT accountid, clientid, ""name"", username, email, taxid, phonenumber, status, wisetargetaccountid, iban, createdtimestamp, updatedtimestamp 
                        FROM zenvatia.account 
                        WHERE ClientId = @ClientId 
                        {queryStatus}
                        order by {OrderBy(orderByField, orderByDirection)}";

        var accounts = await _postgresqlClientService.GetAllAsync<AccountResponse>(query, new { ClientId = clientId, status});

        return accounts;
    }

    public async Task<IEnumerable<AccountResponse>> GetAccountsByKeyAsync(
            string keyword, 
            string status = null, 
            string orderByField = "createdtimestamp",
            string orderByDirection = "DESC")
    {
        var queryStatus = QueryStatus(status);
        var query = $@"SELECT accountid, clientid, ""name"", username, email, taxid, phonenumber, status, wisetargetaccountid, iban, createdtimestamp, updatedtimestamp 
                FROM zenvatia.account 
                WHERE (""name"" ILIKE @keyword OR username ILIKE @keyword OR email ILIKE @keyword OR taxid ILIKE @keyword OR phonenumber ILIKE @keyword OR iban ILIKE @keyword) 
                {queryStatus}
                order by {OrderBy(orderByField, orderByDirection)}";

        // Wrapping the keyword in % makes ILIKE a case-insensitive substring match on any of the
        // six columns. A null or empty keyword becomes %%, which matches every row where at least
        // one of them is not null.
        var parameters = new
        {
            keyword = "%" + keyword + "%",
            status
        };

        var accounts = await _postgresqlClientService.GetAllAsync<AccountResponse>(query, parameters);

        return accounts;
    }

    public async Task<bool> CheckAccountExists(string username, string email, string taxId)
    {
        // Each test is skipped when its parameter is null, so passing only an email checks only
        // email; with all three null the count is 0 and the result is false.
        var query = @"SELECT COUNT(*) 
                FROM zenvatia.account 
                WHERE ((@username is not null and username = @username) OR (@email is not null and email = @email) OR (@taxId is not null and taxid = @taxId))";

        var parameters = new
        {
            username = username,
            email = email,
            taxId = taxId
        };
        var result = await _postgresqlClientService.GetByIdAsync<int>(query, parameters);
        return result > 0;
    }

    public async Task<AccountResponse> GetAccountByIdAsync(string accountId, string status = null)
    {
        var queryStatus = QueryStatus(status);
        var query = @"SELECT accountid, clientid, ""name"", username, email, taxid, phonenumber, status, wisetargetaccountid, iban, createdtimestamp, updatedtimestamp 
                            FROM zenvatia.account 
                            WHERE AccountId = @AccountId 
                            " + queryStatus;

        AccountResponse account = await _postgresqlClientService.GetByIdAsync<AccountResponse>(query, new { AccountId = accountId, status });

        return account;
    }

    public async Task<AccountResponse> CreateAccountAsync(AccountRequest account)
    {
        // Hash password before storing
        account.Password = BCrypt.Net.BCrypt.HashPassword(account.Password);

        var query = @"INSERT INTO zenvatia.account 
                    (AccountId, ClientId, Name, Username, Email, TaxId, Password, PhoneNumber, Status, WiseTargetAccountId, Iban)
                    VALUES (@AccountId, @ClientId, @Name, @Username, @Email, @TaxId, @Password, @PhoneNumber, @Status, @WiseTargetAccountId, @Iban)";

        try
        {
            await _postgresqlClientService.CreateAsync(query, account);
            // Built from the request rather than read back, so the timestamps are whatever the
            // caller set and Password holds the hash, which was also written into the caller's
            // request object.
            return new AccountResponse
            {
                AccountId = account.AccountId,
                ClientId = account.ClientId,
                CreatedTimestamp = account.CreatedTimestamp,
                Email = account.Email,
                Iban = account.Iban,
                Name = account.Name,
                Password = account.Password,
                PhoneNumber = account.PhoneNumber,
                Status = account.Status,
                TaxId = account.TaxId,
                UpdatedTimestamp = account.UpdatedTimestamp,
                Username = account.Username,
                WiseTargetAccountId = account.WiseTargetAccountId
            };
        }
        catch (PostgresException ex) when(ex.Message.Contains("23505"))
        {
            // 23505 is PostgreSQL's unique-violation code. On a duplicate insert, the stored row
            // with that AccountId is returned whatever its status.
            return await GetAccountByIdAsync(account.AccountId);
        }
        catch (Exception ex)
        {
            throw;
        }
    }

    public async Task<bool> UpdateAccountAsync(AccountRequest account)
    {
        // Leaves Password, Status and ClientId unchanged; password and status change only through
        // the two methods below.
        var query = @"UPDATE zenvatia.account
                    SET Name = @Name, Username = @Username, Email = @Email, TaxId = @TaxId, 
                        PhoneNumber = @PhoneNumber, WiseTargetAccountId = @WiseTargetAccountId, Iban = @Iban, UpdatedTimestamp = CURRENT_TIMESTAMP
                    WHERE AccountId = @AccountId";

        var result = await _postgresqlClientService.UpdateAsync(query, account);

        return result;
    }

    public async Task<bool> UpdateAccountPasswordAsync(UpdatePasswordRequest updatePassword)
    {
        // Hash new password before updating
        updatePassword.Password = BCrypt.Net.BCrypt.HashPassword(updatePassword.Password);

        // Only ACTIVE accounts get the new password; for any other status, no row is updated.
        var query = @"UPDATE zenvatia.account
                    SET Password = @Password, UpdatedTimestamp = CURRENT_TIMESTAMP
                    WHERE AccountId = @AccountId AND Status = 'ACTIVE'";

        var result = await _postgresqlClientService.UpdateAsync(query, updatePassword);

        return result;
    }

    public async Task<bool> UpdateAccountStatusAsync(UpdateStatusRequest updateStatus)
    {
        var query = @"UPDATE zenvatia.account
                    SET Status = @Status, UpdatedTimestamp = CURRENT_TIMESTAMP
                    WHERE AccountId = @AccountId";

        var result = await _postgresqlClientService.UpdateAsync(query, updateStatus);

        return result;
    }

    /// <summary>
    /// Login através de username ou email ou taxId
    /// </summary>
    public async Task<AccountResponse?> Authenticate(TokenRequest requestData)
    {
        // One input is matched against username, email and tax id, and only ACTIVE accounts
        // qualify. The password hash is selected so BCrypt.Verify can check it.
        var query = @"
                    SELECT accountid, clientid, ""name"", username, password, email, taxid, phonenumber, status, wisetargetaccountid, iban, createdtimestamp, updatedtimestamp
                FROM zenvatia.account
                WHERE ((username = @input)
                   OR (email = @input)
                   OR (taxid = @input))
                  AND (status = 'ACTIVE')";

        var account = await _postgresqlClientService.GetByIdAsync<AccountResponse>(query, new { input = requestData.Username });

        // An unknown user and a wrong password both return null, so the caller cannot tell them
        // apart.
        if (account is null)
            return null;

        if (!BCrypt.Net.BCrypt.Verify(requestData.Password, account.Password))
            return null;

        // Clears the hash before the account is handed back.
        account.Password = null;

        return account;
    }

    public async Task<bool> DeleteAccountAsync(string accountId)
    {
        // The row stays, and queries without a status filter still return it.
        var query = @"UPDATE zenvatia.account
                    SET Status = 'DELETED', UpdatedTimestamp = CURRENT_TIMESTAMP
                    WHERE AccountId = @AccountId";

        var result = await _postgresqlClientService.DeleteAsync(query, new { AccountId = accountId });

        return result;
    }
}
