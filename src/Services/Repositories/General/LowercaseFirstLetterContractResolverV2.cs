using System.Globalization;
using Newtonsoft.Json.Serialization;

namespace obrono.lib.helpers.Services.Repositories.General;

public class LowercaseFirstLetterContractResolverV2: DefaultContractResolver
{
    /// <summary>
    /// Only the first character is lowered, using the invariant culture: "UserID" becomes "userID".
    /// A one-character name is lowered whole.
    /// </summary>
    protected override string ResolvePropertyName(string propertyName)
    { 
        
        // Custom logic: lowercase first letter then rest of the string must remain the same
        if (!string.IsNullOrEmpty(propertyName) && propertyName.Length > 1)
        {
            char firstChar = char.ToLower(propertyName[0], CultureInfo.InvariantCulture); // Make first letter lowercase
            return firstChar+propertyName[1..]; // Keep the rest unchanged
        }

        return propertyName.ToLowerInvariant();
    }
}
