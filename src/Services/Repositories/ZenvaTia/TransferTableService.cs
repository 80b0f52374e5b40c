/*
 * Reads and writes rows of zenvatia.transfer through the injected PostgreSQL client, binding each
 * @Name parameter to the same-named property of a TransferResponse or an anonymous object.
 * ClientRequestId is the lookup key for reads, updates and deletes. CreateAsync is idempotent on
 * that key: a duplicate insert returns the stored row instead of failing.
 */
using obrono.lib.helpers.Models.Response.ZenvaTia;
using Npgsql;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Services.Interfaces.ZenvaTia;

namespace obrono.lib.helpers.Services.Repositories.ZenvaTia;

/// <summary>
/// Stores payout transfer rows in zenvatia.transfer, keyed by ClientRequestId.
/// </summary>
public class TransferTableService : ITransferTableService
{
    private readonly IPostgresqlClientService _postgresqlClientService;

    public TransferTableService(IPostgresqlClientService postgresqlClientService)
    {
        _postgresqlClientService = postgresqlClientService;
    }

    public async Task<IEnumerable<TransferResponse>> GetAllAsync()
    {
        var query = "SELECT * FROM zenvatia.transfer";
        return await _postgresqlClientService.GetAllAsync<TransferResponse>(query);
    }

    public async Task<TransferResponse> GetByIdAsync(string clientRequestId)
    {
        // The @ClientRequestId placeholder is bound from the anonymous object's property of the
        // same name, so the two names must stay identical.
        var query = "SELECT * FROM zenvatia.transfer WHERE ClientRequestId = @ClientRequestId";
        return await _postgresqlClientService.GetByIdAsync<TransferResponse>(query, new { ClientRequestId = clientRequestId });
    }

    public async Task<TransferResponse> CreateAsync(TransferResponse transfer)
    {
        // Timestamp columns are not listed, so any value they get on insert comes from the table,
        // not from the passed object.
        var query = @"
            INSERT INTO zenvatia.transfer (ClientRequestId, ClientId, AccountId, Status, ProfileId, MerchantTransferQuoteId, MerchantTargetAccountId, MerchantTransferId, PixProvider, EFxProvider, ErrorDescription, ErrorCode)
            VALUES (@ClientRequestId, @ClientId, @AccountId, @Status, @ProfileId, @MerchantTransferQuoteId, @MerchantTargetAccountId, @MerchantTransferId, @PixProvider, @EFxProvider, @ErrorDescription, @ErrorCode)";
        
        try
        {
            await _postgresqlClientService.CreateAsync(query, transfer);
            return transfer;
        }
        catch (PostgresException ex) when (ex.Message.Contains("23505"))
        {
            // 23505 is PostgreSQL's unique-violation code, so a repeated ClientRequestId returns
            // the row already stored, which can differ from the object the caller passed in.
            return await GetByIdAsync(transfer.ClientRequestId);
        }
        catch (Exception)
        {
            throw;
        }
    }

    public async Task<bool> UpdateAsync(TransferResponse transfer)
    {
        // ClientRequestId appears only in the WHERE clause, so it selects the row but is never
        // changed, and UpdatedTimestamp is set by the database clock through NOW().
        var query = @"
            UPDATE zenvatia.transfer
            SET ClientId = @ClientId, AccountId = @AccountId, Status = @Status, ProfileId = @ProfileId, 
                MerchantTransferQuoteId = @MerchantTransferQuoteId, MerchantTargetAccountId = @MerchantTargetAccountId, 
                MerchantTransferId = @MerchantTransferId, PixProvider = @PixProvider, EFxProvider = @EFxProvider, 
                ErrorDescription = @ErrorDescription, ErrorCode = @ErrorCode, UpdatedTimestamp = NOW()
            WHERE ClientRequestId = @ClientRequestId";
        return await _postgresqlClientService.UpdateAsync(query, transfer);
    }

    public async Task<bool> DeleteAsync(string clientRequestId)
    {
        var query = "DELETE FROM zenvatia.transfer WHERE ClientRequestId = @ClientRequestId";
        // The DELETE statement runs through UpdateAsync, and the method returns whatever bool that
        // call gives back.
        return await _postgresqlClientService.UpdateAsync(query, new { ClientRequestId = clientRequestId });
    }
}
