using System;
using System.Text.Json;

namespace MvcManagerKo.Controllers
{
    public class FileResponseService
    {
        public string GetSuccessRes(string msg = "")
        {
            return GetResultStr("ok", msg);
        }
        
        public string GetErrorRes(string msg)
        {
            return GetResultStr("error", msg);
        }

        /// <summary>
        /// Anonymous object with the same two fields as the string replies, for callers that
        /// serialize it themselves.
        /// </summary>
        public object GetErrorResObj(string msg)
        {
            return new { res = "error", msg = msg };
        }

        private string GetResultStr(string type, string msg)
        {
            // Hand-built JSON; msg is written as a JSON string, so quotes, backslashes, line breaks
            // and control characters are escaped, e.g. say "hi" is written as say \u0022hi\u0022,
            // and a null msg as null.
            return $"{{\"res\":\"{type}\",\"msg\":{JsonSerializer.Serialize(msg)}}}";
        }
    }
}
