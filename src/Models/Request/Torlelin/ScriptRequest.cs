/*
 * Describes a store script: its name, code, target pages, head-tag placement, active flag, date
 * and status. Nome and Codigo are Required. CheckStatusAvailable accepts only three status values.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace obrono.lib.helpers.Models.Request.Torlelin;

public class ScriptRequest
{

    [Key]
    public long IdScript { get; set; }

    public long IdLoja { get; set; }

    [Required]
    [StringLength(50)]
    public string Nome { get; set; }

    [Required]
    public string Codigo { get; set; }

    public string Paginas { get; set; }

    public bool HeadTag { get; set; }

    public bool Ativo { get; set; }

    public DateTime Data { get; set; }

    public string Status { get; set; }

    /// <summary>
    /// Accepts ACTIVE, DELETED or INACTIVE by exact, case-sensitive match; "Active", null or empty
    /// returns false.
    /// </summary>
    public bool CheckStatusAvailable()
    {
        if (String.IsNullOrEmpty(Status))
        {
            return false;
        }

        var keys = new[]
        {
            "ACTIVE",
            "DELETED",
            "INACTIVE",
        };
        if (!keys.Any(a => Status == a))
        {
            return false; ;
        }

        return true;
    }
}
