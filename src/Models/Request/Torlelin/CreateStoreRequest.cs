/*
 * Gathers the business and user details used to create a store. Six fields are Required, while
 * Domain and Subdomain may be left out. Every field has a maximum length, checked when
 * DataAnnotations validation runs.
 */
using System.ComponentModel.DataAnnotations;

namespace obrono.lib.helpers.Models.Request.Torlelin;

public class CreateStoreRequest
{
    [Required]
    [StringLength(300)]
    public string BusinessName { get; set; }


    [Required]
    [StringLength(200)]
    public string UserName { get; set; }


    [Required]
    [StringLength(200)]
    public string UserLastName { get; set; }


    [Required]
    [StringLength(30)]
    public string UserPassword { get; set; }


    [StringLength(200)]
    public string Domain { get; set; }


    [StringLength(200)]
    public string Subdomain { get; set; }


    [Required]
    [StringLength(250)]
    public string UserEmail { get; set; }


    [Required]
    [StringLength(20)]
    public string UserCellphone { get; set; }
}
