/*
 * Reads and writes rows of the PostgreSQL table zenvatia.Order, keyed by TxId and often also by
 * AccountId. Most methods build SQL with @ placeholders and hand it, with an anonymous object or
 * the order itself, to IPostgresqlClientService, where the placeholders bind to property names.
 * Create treats a unique-key violation as a repeat and returns the stored row. Delete only changes
 * the status. The paginated query opens its own connection from configuration and runs two
 * statements in one round trip.
 */
using obrono.lib.helpers.Models.Response.ZenvaTia;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Services.Interfaces.ZenvaTia;
using Npgsql;
using Dapper;
using Microsoft.Extensions.Configuration;
using obrono.lib.helpers.Models.Response;
using System.Text.RegularExpressions;

namespace obrono.lib.helpers.Services.Repositories.ZenvaTia;
public class OrderTableService : IOrderTableService
{
    /// <summary>
    /// Used only by GetPaginatedByAccountId, to read the connection string.
    /// </summary>
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Runs the SQL for every method except GetPaginatedByAccountId.
    /// </summary>
    private readonly IPostgresqlClientService _postgresqlClientService;

    public OrderTableService(IConfiguration configuration, IPostgresqlClientService postgresqlClientService)
    {
        _postgresqlClientService = postgresqlClientService;
        _configuration = configuration;
    }


    public async Task<IEnumerable<OrderResponse>> GetAllAsync()
    {
        var sqlCommand = "SELECT * FROM zenvatia.Order";
        return await _postgresqlClientService.GetAllAsync<OrderResponse>(sqlCommand);
    }
    
    /// <summary>
    /// With limit 1, at most the first row matching txId is returned.
    /// </summary>
    public async Task<OrderResponse?> GetByIdAsync(string txId)
    {
        var sqlCommand = "SELECT * FROM zenvatia.Order WHERE txId = @TxId limit 1";
        return await _postgresqlClientService.GetByIdAsync<OrderResponse>(sqlCommand, new { TxId = txId });
    }
    
    public async Task<OrderPoolingResponse?> GetStatusByTxId(string txId)
    {
        // Only these four columns are read, so any other property of OrderPoolingResponse stays at
        // its default.
        var sqlCommand = "SELECT txId, status, E2eId, AccountId FROM zenvatia.Order WHERE txId = @TxId limit 1";
        return await _postgresqlClientService.GetByIdAsync<OrderPoolingResponse>(sqlCommand, new { TxId = txId });
    }

    public async Task<OrderResponse> CreateAsync(OrderResponse order)
    {
        var sqlCommand = @"
            INSERT INTO zenvatia.Order (
                TxId, 
                SourceCurrency, 
                SourceAmount, 
                TargetCurrency, 
                TargetAmount, 
                Emv, 
                Status, 
                CreateTimestamp, 
                UpdateTimestamp, 
                MerchantTaxId, 
                eFxAmountBrl, 
                iOfTaxAmountBrl, 
                eFxTaxAmountBrl, 
                LocalTaxAmountBrl,
                LocalTaxAmount,
                ExpiresIn, 
                ErrorDescription, 
                ErrorCode, 
                E2eId, 
                ProfileId, 
                MerchantTransferQuoteId, 
                MerchantTargetAccountId, 
                MerchantTransferId, 
                InternalTransferQuoteId, 
                PixProvider, 
                eFxProvider,
                ClientId,
                AccountId,
                OrderAmountTotalBrl,
                EfxRateAmountBrl
            ) VALUES (
                @TxId, 
                @SourceCurrency, 
                @SourceAmount, 
                @TargetCurrency, 
                @TargetAmount, 
                @Emv, 
                @Status, 
                @CreateTimestamp, 
                @UpdateTimestamp, 
                @MerchantTaxId, 
                @eFxAmountBrl, 
                @iOfTaxAmountBrl, 
                @eFxTaxAmountBrl, 
                @LocalTaxAmountBrl,
                @LocalTaxAmount,
                @ExpiresIn, 
                @ErrorDescription, 
                @ErrorCode, 
                @E2eId, 
                @ProfileId, 
                @MerchantTransferQuoteId, 
                @MerchantTargetAccountId, 
                @MerchantTransferId, 
                @InternalTransferQuoteId, 
                @PixProvider, 
                @eFxProvider,
                @ClientId,
                @AccountId,
                @OrderAmountTotalBrl,
                @EfxRateAmountBrl
            )";
            
        // Every column comes from the same-named property of order, so the object must carry all
        // thirty values, nulls included.
        try
        {
            await _postgresqlClientService.CreateAsync(sqlCommand, order);
            return order;
        }
        catch (PostgresException ex) when (ex.Message.Contains("23505"))
        {
            // 23505 is the PostgreSQL unique-violation code, found here in the message text. A
            // second insert with an existing TxId returns the row already stored, not the passed
            // order, so the stored values win. The ! assumes that row can be read back.
            return (await GetByIdAsync(order.TxId))!;
        }
        catch (Exception)
        {
            // Any other failure is rethrown with its original stack trace.
            throw;
        }
    }

    public async Task<bool> UpdateAsync(OrderResponse order)
    {
        // TxId only selects the row and CreateTimestamp is not in SET, so neither changes. Every
        // other listed column is overwritten, and a null property clears its column.
        var sqlCommand = @"
            UPDATE zenvatia.Order
            SET 
                SourceCurrency = @SourceCurrency, 
                SourceAmount = @SourceAmount, 
                TargetCurrency = @TargetCurrency, 
                TargetAmount = @TargetAmount, 
                Emv = @Emv, 
                Status = @Status, 
                UpdateTimestamp = @UpdateTimestamp, 
                MerchantTaxId = @MerchantTaxId, 
                eFxAmountBrl = @eFxAmountBrl, 
                iOfTaxAmountBrl = @iOfTaxAmountBrl, 
                eFxTaxAmountBrl = @eFxTaxAmountBrl, 
                LocalTaxAmountBrl = @LocalTaxAmountBrl, 
                LocalTaxAmount = @LocalTaxAmount,
                ExpiresIn = @ExpiresIn, 
                ErrorDescription = @ErrorDescription, 
                ErrorCode = @ErrorCode, 
                E2eId = @E2eId, 
                ProfileId = @ProfileId, 
                MerchantTransferQuoteId = @MerchantTransferQuoteId, 
                MerchantTargetAccountId = @MerchantTargetAccountId, 
                MerchantTransferId = @MerchantTransferId, 
                InternalTransferQuoteId = @InternalTransferQuoteId, 
                PixProvider = @PixProvider, 
                eFxProvider = @eFxProvider,
                ClientId = @ClientId,
                AccountId = @AccountId,
                OrderAmountTotalBrl = @OrderAmountTotalBrl,
                EfxRateAmountBrl = @EfxRateAmountBrl
            WHERE TxId = @TxId";
        return await _postgresqlClientService.UpdateAsync(sqlCommand, order);
    }

    public async Task<bool> UpdateCallbackAsync(string txId, string status, DateTime updateTimestamp, string? errorDescription, string? errorCode, string? e2eId)
    {
        // The status <> @status filter makes a repeated callback with the same status change
        // nothing, so timestamp, error fields and e2eId keep their first values. A row whose
        // stored status is NULL also fails that comparison in SQL and is not updated.
        var sqlCommand = @"UPDATE zenvatia.Order
                                 SET status = @status, updateTimestamp = @updateTimestamp, errorDescription = @errorDescription, errorCode = @errorCode, e2eId = @e2eId
                                 WHERE txId = @txId and status <> @status";

        return await _postgresqlClientService.UpdateAsync(sqlCommand, new { txId, status, updateTimestamp, errorDescription, errorCode, e2eId });
    }



    public async Task<bool> DeleteAsync(string txId)
    {
        // A soft delete: the row stays with status DELETED, and none of the reads in this class
        // filter that status out.
        var sqlCommand = "update zenvatia.Order set status = 'DELETED', updateTimestamp = @UpdateTimestamp WHERE txId = @TxId";
        return await _postgresqlClientService.DeleteAsync(sqlCommand, new { TxId = txId, UpdateTimestamp = DateTime.UtcNow });
    }

    public async Task<PagedResult<OrderResponse>> GetPaginatedByAccountId(
        string accountId,
        int pageNumber = 1,
        int pageSize = 10,
        string orderByField = "CreateTimestamp",
        string orderbyDirection = "DESC",
        int pagesPerSet = 5)
    {
        // A column name cannot be a bound parameter, so it is put into the SQL text. This check
        // lets through only a plain identifier: "Status" is kept, while "Status desc" or null
        // falls back to CreateTimestamp. An identifier that is not a column still passes and makes
        // the query fail.
        if (orderByField is null || !Regex.IsMatch(orderByField, "^[A-Za-z_][A-Za-z0-9_]*$"))
            orderByField = "CreateTimestamp";
        // Only "ASC" in any case, with surrounding spaces trimmed, gives ascending: " asc " gives
        // ASC, while null or "up" gives DESC.
        orderbyDirection = string.Equals(orderbyDirection?.Trim(), "ASC", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";

        // The first statement returns the page and the second the count of all the account's rows,
        // not just this page.
        var sqlCommand = $@"
                            SELECT * 
                            FROM zenvatia.Order 
                            WHERE AccountId = @accountId
                            ORDER BY {orderByField} {orderbyDirection}
                            LIMIT @pageSize OFFSET @offset;

                            SELECT COUNT(*) 
                            FROM zenvatia.Order 
                            WHERE AccountId = @accountId;
    ";

        // Page 3 with size 10 gives offset (3 - 1) * 10 = 20, skipping the first 20 rows.
        var parameters = new
        {
            accountId,
            pageSize,
            offset = (pageNumber - 1) * pageSize
        };

        // The connection and reader are disposed when the method returns.
        using var connection = new NpgsqlConnection(_configuration["Program:PostgresqlConnection"]);
        using var multi = await connection.QueryMultipleAsync(sqlCommand, parameters);

        // Results must be read in statement order: rows first, then the single count.
        var items = await multi.ReadAsync<OrderResponse>().ConfigureAwait(false);
        var totalItems = await multi.ReadSingleAsync<int>().ConfigureAwait(false);

        // CurrentPage echoes the requested pageNumber even when it lies past the last page, in
        // which case Items is empty.
        return new PagedResult<OrderResponse>
        {
            Items = items.ToList(),
            CurrentPage = pageNumber,
            PageSize = pageSize,
            PagesPerSet = pagesPerSet,
            TotalItems = totalItems
        };
    }

    public async Task<IEnumerable<OrderResponse>> GetAllByAccountId(string accountId)
    {
        var sqlCommand = "SELECT * FROM zenvatia.Order where AccountId = @accountId";
        // Returns every row for the account with no paging or ordering, DELETED rows included.
        return await _postgresqlClientService.GetAllAsync<OrderResponse>(sqlCommand, new { accountId = accountId });    
    }

    public async Task<OrderResponse?> GetByAccountIdAndTxIdAsync(string accountId, string txId)
    {
        // Both keys must match, so a txId stored under another account gives no row.
        var sqlCommand = "SELECT * FROM zenvatia.Order WHERE AccountId = @accountId and txId = @TxId limit 1";
        return await _postgresqlClientService.GetByIdAsync<OrderResponse>(sqlCommand, new { accountId = accountId, TxId = txId });
    }

    public async Task<OrderPoolingResponse?> GetStatusByAccountIdAndTxIdAsync(string accountId, string txId)
    {
        // Same four-column status read as GetStatusByTxId, scoped to the account as well.
        var sqlCommand = "SELECT txId, status, E2eId, AccountId FROM zenvatia.Order WHERE AccountId = @accountId and txId = @TxId limit 1";
        return await _postgresqlClientService.GetByIdAsync<OrderPoolingResponse>(sqlCommand, new { accountId = accountId, TxId = txId });
    }

}
