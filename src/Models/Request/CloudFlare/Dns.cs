using System;

namespace obrono.lib.helpers.Models.Request.CloudFlare
{
    /// <summary>
    /// Nothing here restricts Type to the listed values.
    /// </summary>
    public class Dns
    {
        /// <summary>
        /// tipo DNS | "A" / "AAAA" / "CNAME" / "CERT" / "DNSKEY" / "DS" / "HTTPS" / "LOC" / "MX" / "NAPTR" / "NS" / "SMIMEA" / "SRV" / "SSHFP" / "SVCB" / "SPF" / "TLSA" / "URI" / "TXT"
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Subdomínio
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Valor de DNS, pode ser o IP do servidor, etc
        /// </summary>
        public string Content { get; set; }

        /// <summary>
        /// Tempo em segundos
        /// </summary>
        public int Ttl { get; set; }

        /// <summary>
        /// Reads false when not set; none of these fields are validated here.
        /// </summary>
        public bool Proxied { get; set; }
    }
}
