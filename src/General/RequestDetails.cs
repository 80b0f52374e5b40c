/*
 * Holds one HTTP request as strings: headers, query values and form fields keyed by name, plus the
 * raw body text.
 */
using System.Collections.Generic;

namespace obrono.lib.helpers.General {
    public class RequestDetails {
        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> QueryParameters { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> FormData { get; set; } = new Dictionary<string, string>();
        public string Body { get; set; }
    
    }
}
