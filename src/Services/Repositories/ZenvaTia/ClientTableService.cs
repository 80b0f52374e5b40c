/*
 * Reads and writes rows of the zenvatia.client table through IPostgresqlClientService with
 * parameterized SQL. Reads return only ACTIVE clients, creation reads the row back after the
 * insert, and deletion marks the row DELETED instead of removing it.
 */
using obrono.lib.helpers.Models.Request.ZenvaTia;
using obrono.lib.helpers.Models.Response.ZenvaTia;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Services.Interfaces.ZenvaTia;
using obrono.lib.helpers.Services.Repositories.General;
using Microsoft.AspNetCore.Http;
using Npgsql;

namespace obrono.lib.helpers.Services.Repositories.ZenvaTia;

public class ClientTableService : IClientTableService
{
    private readonly IPostgresqlClientService _postgresqlClientService;

    public ClientTableService(IPostgresqlClientService postgresqlClientService)
    {
        _postgresqlClientService = postgresqlClientService;
    }

    public async Task<IEnumerable<ClientResponse>> GetAllClientsAsync()
    {
        var query = @"SELECT * FROM zenvatia.client WHERE Status = 'ACTIVE'";

        var clients = await _postgresqlClientService.GetAllAsync<ClientResponse>(query, null);

        return clients;
    }

    public async Task<ClientResponse> GetClientByIdAsync(string clientId)
    {
        var query = @"SELECT * FROM zenvatia.client WHERE ClientId = @ClientId AND Status = 'ACTIVE'";

        var client = await _postgresqlClientService.GetByIdAsync<ClientResponse>(query, new { ClientId = clientId });

        return client;
    }

    public async Task<ClientResponse> CreateClientAsync(ClientRequest client)
    {
        var query = @"INSERT INTO zenvatia.client (ClientId, Name, Status)
                    VALUES (@ClientId, @Name, @Status)";

        try
        {
            await _postgresqlClientService.CreateAsync(query, client);
            // The read-back filters on ACTIVE, so a client inserted with another status comes back
            // as null.
            return await GetClientByIdAsync(client.ClientId);
        }
        catch (PostgresException ex) when(ex.Message.Contains("23505"))
        {
            // 23505 is PostgreSQL's unique-violation code. A duplicate insert returns the stored
            // client, or null if that client is not ACTIVE.
            return await GetClientByIdAsync(client.ClientId);
        }
        catch (Exception ex)
        {
            throw;
        }
    }

    public async Task<bool> UpdateClientAsync(ClientRequest client)
    {
        // Updates the name regardless of status, so a deleted client can still be renamed.
        var query = @"UPDATE zenvatia.client
                    SET Name = @Name, UpdatedTimestamp = CURRENT_TIMESTAMP
                    WHERE ClientId = @ClientId";

        var result = await _postgresqlClientService.UpdateAsync(query, client);

        return result;
    }

    public async Task<bool> DeleteClientAsync(string clientId)
    {
        // After this, GetClientByIdAsync returns null for the client and GetAllClientsAsync omits
        // it.
        var query = @"UPDATE zenvatia.client
                    SET Status = 'DELETED', UpdatedTimestamp = CURRENT_TIMESTAMP
                    WHERE ClientId = @ClientId";

        var result = await _postgresqlClientService.DeleteAsync(query, new { ClientId = clientId });

        return result;
    }
}
