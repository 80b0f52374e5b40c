/*
 * A generic response whose one constructor fills the Version, Status and Body it inherits from
 * ApiResponse.
 */
namespace obrono.lib.helpers.Models.Response
{
    public class ApiMiddlewareResponse<T> : ApiResponse<T>
    {
        public ApiMiddlewareResponse(string version, int status, T body)
        {
            Version = version;
            Status = status;
            Body = body;
        }
    }
}
