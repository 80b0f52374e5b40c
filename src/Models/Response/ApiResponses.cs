/*
 * Defines response envelopes that pair a version string with an int status: a generic one carrying
 * a body, one carrying nothing else, and one carrying a list of error descriptions.
 */
using System.Collections.Generic;

namespace obrono.lib.helpers.Models.Response
{
    public class ApiResponse<T>
    {
        public string Version { get; set; }
        public int Status { get; set; }
        public T Body { get; set; }
    }

    public class ApiEmptyResponse
    {
        public string Version { get; set; }
        public int Status { get; set; }
        public ApiEmptyResponse(string version, int status)
        {
            Version = version;
            Status = status;
        }
    }

    public class Error
    {
        public Error(string description)
        {
            // A null description is stored as an empty string, though the public setter can still
            // put null back later.
            Description = description ?? string.Empty;
        }
        public string Description { get; set; }
    }

    public class ApiResponseErrors
    {
        public string Version { get; set; }
        public int Status { get; set; }
        public List<Error> Errors { get; set; }
        public ApiResponseErrors(string version, int status, List<Error> errors)
        {
            Version = version;
            Status = status;
            // The list is stored as given, so a null list stays null.
            Errors = errors;
        }
    }
}
