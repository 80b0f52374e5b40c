using System;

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
            // Hand-built JSON; backslashes and double quotes in msg are escaped, e.g. say "hi" is
            // written as say \"hi\" and C:\x as C:\\x.
            return $"{{\"res\":\"{type}\",\"msg\":\"{msg.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"}}";
        }
    }
}
