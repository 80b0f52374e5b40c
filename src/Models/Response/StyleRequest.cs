/*
 * Describes a style record with a name, optional colour strings and CSS code, an active flag, a
 * store id, a date and a status. Data-annotation attributes mark the key and limit the name.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace obrono.lib.helpers.Models.Response
{
    /// <summary>
    /// Corpo de request/response para Style.
    /// </summary>
    public class StyleRequest
    {
        [Key]
        public long IdEstilo { get; set; }

        /// <summary>
        /// Validation through data annotations rejects a missing name or one longer than 120
        /// characters.
        /// </summary>
        [Required]
        [StringLength(120)]
        public string Nome { get; set; }

        public string? CorRgbPrincipal { get; set; }
        public string? CorRgbPrincipalAntagonica { get; set; }

        public string? CorRgbSecundaria { get; set; }
        public string? CorRgbSecundariaAntagonica { get; set; }

        public string? CorRgbFundoSuave { get; set; }
        public string? CorRgbFundoForte { get; set; }

        public string? CodigoCss { get; set; }

        public bool Ativa { get; set; }

        public long IdLoja { get; set; }

        public DateTime Data { get; set; }

        public string Status { get; set; }
    }
}
