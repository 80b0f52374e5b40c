/*
 * Declares client create, read, update and delete keyed by a string client id. Create returns the
 * ClientResponse, while update and delete return bool.
 */
using obrono.lib.helpers.Models.Request.ZenvaTia;
using obrono.lib.helpers.Models.Response.ZenvaTia;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Interfaces.ZenvaTia;

public interface IClientTableService
{
    Task<IEnumerable<ClientResponse>> GetAllClientsAsync();
    Task<ClientResponse> GetClientByIdAsync(string clientId);
    Task<ClientResponse> CreateClientAsync(ClientRequest client);
    Task<bool> UpdateClientAsync(ClientRequest client);
    Task<bool> DeleteClientAsync(string clientId);
}
