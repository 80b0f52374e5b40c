/*
 * Holds one string and two integer values for a directory tree entry.
 */
using Newtonsoft.Json;

namespace obrono.lib.helpers.Models.Response.Torlelin;

public class DirectoryTreeManagerView
{
    public string P { get; set; }

    public int F { get; set; }

    public int D { get; set; }
}
