/*
 * Holds a string, a double, a long and two integers for one file manager entry.
 */
using Newtonsoft.Json;

namespace obrono.lib.helpers.Models.Response.Torlelin;

public class FileManagerView
{
    public string P { get; set; }

    public double T { get; set; }

    public long S { get; set; }

    public int W { get; set; }

    public int H { get; set; }
}
