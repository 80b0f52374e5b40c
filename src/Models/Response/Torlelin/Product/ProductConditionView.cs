/*
 * Describes a product condition: a numeric id, a name of up to 60 characters, and a Google
 * Merchant name with the same limit.
 */
using System.ComponentModel.DataAnnotations;

namespace obrono.lib.helpers.Models.Response.Torlelin.Product
{
    public class ProductConditionView
    {
        [Key]
        public int IdCondicao { get; set; }

        [StringLength(60)]
        public string Nome { get; set; } = null!;

        [StringLength(60)]
        public string GoogleMerchatName { get; set; }
    }
}
