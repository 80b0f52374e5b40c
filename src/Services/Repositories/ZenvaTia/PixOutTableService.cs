/*
 * Stores and reads outgoing Pix payment records in the zenvatia.PixOut table through an injected
 * PostgreSQL client, using ClientRequestId to pick the row for every single-record read, update
 * and delete. Inserting stamps creation and update times in UTC and sets an empty status to
 * PROCESSING. If the insert hits a duplicate key, the row already stored is returned instead of an
 * error, so repeating an insert with the same ClientRequestId is harmless. A full update rewrites
 * every column except the key and CreateTimestamp, while the callback update changes only status,
 * error fields and a caller-given timestamp. Deleting only flags the row.
 */
using Npgsql;
using obrono.lib.helpers.Models.Response.ZenvaTia;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Services.Interfaces.ZenvaTia;

namespace obrono.lib.helpers.Services.Repositories.ZenvaTia
{
    public class PixOutTableService : IPixOutTableService
    {
        /// <summary>
        /// Runs all SQL for this class, and the @ placeholders in each statement match property
        /// names of the object passed with it.
        /// </summary>
        private readonly IPostgresqlClientService _postgresqlClientService;

        public PixOutTableService(IPostgresqlClientService postgresqlClientService)
        {
            _postgresqlClientService = postgresqlClientService;
        }

        public async Task<PixOutResponse> AddPixOutAsync(PixOutResponse pixOut)
        {
            // Both timestamps come from one UtcNow read, so a new row has identical create and
            // update times, and any timestamps the caller set are overwritten.
            pixOut.CreateTimestamp = DateTime.UtcNow;
            pixOut.UpdateTimestamp = pixOut.CreateTimestamp;
            
            // A null, empty or whitespace-only status becomes PROCESSING, and a status the caller
            // supplied is kept.
            if (string.IsNullOrWhiteSpace(pixOut.Status))
            {
                pixOut.Status = "PROCESSING";
            }

            const string sql = @"
            INSERT INTO zenvatia.PixOut (
                ClientRequestId,
                SourceCurrency, 
                SourceAmount, 
                TargetCurrency, 
                TargetAmount, 
                Emv, 
                Status, 
                CreateTimestamp, 
                UpdateTimestamp, 
                MerchantTaxId, 
                ErrorDescription, 
                ErrorCode, 
                E2eId, 
                ProfileId, 
                InternalTransferQuoteId, 
                InternalTargetAccountId, 
                InternalTransferId, 
                PixProvider, 
                eFxProvider,
                ClientId,
                AccountId
            ) VALUES (
                @ClientRequestId,
                @SourceCurrency, 
                @SourceAmount, 
                @TargetCurrency, 
                @TargetAmount, 
                @Emv, 
                @Status, 
                @CreateTimestamp, 
                @UpdateTimestamp, 
                @MerchantTaxId, 
                @ErrorDescription, 
                @ErrorCode, 
                @E2eId, 
                @ProfileId, 
                @InternalTransferQuoteId, 
                @InternalTargetAccountId, 
                @InternalTransferId, 
                @PixProvider, 
                @eFxProvider,
                @ClientId,
                @AccountId
            )";
            
            // On a duplicate ClientRequestId the stored row is returned, so the caller's new
            // values, including the fresh timestamps, are dropped.
            try
            {
                // Returns the same instance that was passed in, now carrying the generated
                // timestamps and status, rather than re-reading the row.
                await _postgresqlClientService.CreateAsync(sql, pixOut);
                return pixOut;
            }
            catch (PostgresException ex) when (ex.Message.Contains("23505"))
            {
                // Unique constraint violation - return existing record
                return await GetPixOutByIdAsync(pixOut.ClientRequestId);
            }
            catch (Exception)
            {
                // Every other failure reaches the caller unchanged.
                throw;
            }
        }

        public async Task<PixOutResponse> GetPixOutByIdAsync(string clientRequestId)
        {
            // The duplicate-insert path also calls this to fetch the existing row, and rows
            // flagged DELETED still match because Status is not filtered.
            const string sql = "SELECT * FROM zenvatia.PixOut WHERE ClientRequestId = @clientRequestId";
            return await _postgresqlClientService.GetByIdAsync<PixOutResponse>(sql, new { clientRequestId });
        }

        public async Task<IEnumerable<PixOutResponse>> GetAllPixOutsAsync()
        {
            const string sql = "SELECT * FROM zenvatia.PixOut";
            // There is no filter or paging, so every row, including deleted ones, is read in one
            // call.
            return await _postgresqlClientService.GetAllAsync<PixOutResponse>(sql, null);
        }

        public async Task<bool> UpdatePixOutAsync(PixOutResponse pixOut)
        {
            // Only UpdateTimestamp is refreshed here, because CreateTimestamp is not in the SET
            // list and ClientRequestId picks the row rather than being changed.
            pixOut.UpdateTimestamp = DateTime.UtcNow;
            
            const string sql = @"
            UPDATE zenvatia.PixOut SET 
                SourceCurrency = @SourceCurrency,
                SourceAmount = @SourceAmount,
                TargetCurrency = @TargetCurrency,
                TargetAmount = @TargetAmount,
                Emv = @Emv,
                Status = @Status,
                UpdateTimestamp = @UpdateTimestamp,
                MerchantTaxId = @MerchantTaxId,
                ErrorDescription = @ErrorDescription,
                ErrorCode = @ErrorCode,
                E2eId = @E2eId,
                ProfileId = @ProfileId,
                InternalTransferQuoteId = @InternalTransferQuoteId,
                InternalTargetAccountId = @InternalTargetAccountId,
                InternalTransferId = @InternalTransferId,
                PixProvider = @PixProvider,
                eFxProvider = @eFxProvider,
                ClientId = @ClientId,
                AccountId = @AccountId
            WHERE ClientRequestId = @ClientRequestId";

            // Every listed column is written from pixOut's current values, so a partly filled
            // object overwrites stored data.
            return await _postgresqlClientService.UpdateAsync(sql, pixOut);
        }

        /// <summary>
        /// Unlike the other writes, the timestamp comes from the caller rather than UtcNow, and
        /// only status and the error fields change.
        /// </summary>
        public async Task<bool> UpdateCallbackAsync(string status, DateTime updateTimestamp, string errorDescription, string errorCode, string clientRequestId)
        {
            const string sql = @"
            UPDATE zenvatia.PixOut SET 
                Status = @status,
                UpdateTimestamp = @updateTimestamp,
                ErrorDescription = @errorDescription,
                ErrorCode = @errorCode
            WHERE ClientRequestId = @clientRequestId";

            return await _postgresqlClientService.UpdateAsync(sql, new { status, updateTimestamp, errorDescription, errorCode, clientRequestId });
        }

        public async Task<bool> DeletePixOutAsync(string clientRequestId)
        {
            // The row is kept: only Status becomes DELETED and UpdateTimestamp is set to the
            // current UTC time.
            const string sql = @"
            UPDATE zenvatia.PixOut SET 
                Status = 'DELETED',
                UpdateTimestamp = @UpdateTimestamp
            WHERE ClientRequestId = @clientRequestId";
            
            return await _postgresqlClientService.UpdateAsync(sql, new { clientRequestId, UpdateTimestamp = DateTime.UtcNow });
        }
    }
}
