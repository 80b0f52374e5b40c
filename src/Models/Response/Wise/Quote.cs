namespace obrono.lib.helpers.Models.Response.Wise;

/// <summary>
/// A quote read back by its id: the same resource as the one its creation answers.
/// </summary>
public class Quote : Root
{
}
