/*
 * Static helpers over HttpContext session values, ClaimsPrincipal claims, process memory and time
 * zones. A static constructor builds a configuration from appsettings files and environment
 * variables, and the parameterless GetConfig reads it. Session helpers store the selected store as
 * JSON under "store" and the time zone id under "timezoneId". GetStoreId, ValidatePermission and
 * GetTimezoneInfo read those values back. Time zone helpers convert between IANA and Windows ids
 * with TimeZoneConverter and fall back to TimeZoneInfo lookups when a direct conversion throws.
 */
using System.Diagnostics;
using System.Security.Claims;
using obrono.lib.helpers.Json;
using obrono.lib.helpers.Models;
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Services.Interfaces.Torlelin.General;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Services.Repositories.Torlelin.General;
using obrono.lib.helpers.Services.Repositories.General;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using TimeZoneConverter;

namespace obrono.lib.helpers.Extensions;

public static class ContextExtensions
{
  /// <summary>
  /// Set once by the static constructor and read only by the parameterless GetConfig.
  /// </summary>
  private static readonly IConfiguration _configuration;
  private static readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings
  {
    NullValueHandling = NullValueHandling.Ignore,
    Formatting = Formatting.Indented,
    DateFormatHandling = DateFormatHandling.IsoDateFormat, // ISO 8601 padrão .NET com "T"
    DateTimeZoneHandling = DateTimeZoneHandling.Utc,
    ContractResolver = new DefaultContractResolver()
  };

  /// <summary>
  /// Runs once, before any member of the class is first used, and resolves files against the
  /// process working directory.
  /// </summary>
  static ContextExtensions()
  {
    var environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
    var currentDirectory = Environment.CurrentDirectory;

    // Later sources win: the environment-specific appsettings overrides appsettings.json, and
    // environment variables override both. Either file may be missing.
    var builder = new ConfigurationBuilder()
        .SetBasePath(currentDirectory)
        .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
        .AddJsonFile($"appsettings.{environment}.json", optional: true, reloadOnChange: false)
        .AddEnvironmentVariables();

    var configuration = builder.Build();

    var serviceProvider = new ServiceCollection()
        // Logging para o console
        .AddLogging(logging =>
        {
          logging.AddConsole(options =>
          {
            options.FormatterName = "customJsonFormatter";
          });

          logging.AddConsoleFormatter<CustomJsonConsoleFormatter, Microsoft.Extensions.Logging.Console.ConsoleFormatterOptions>();
        })
        .AddHttpClient() // Adiciona o suporte a IHttpClientFactory
        .AddTransient<IHttpClientService, HttpClientServiceV2>() // <-- registro
        .AddTransient<IElasticSearchLogAnalyticsService, ElasticSearchLogAnalyticsService>() // <-- registro
        .BuildServiceProvider();

    _configuration = configuration;
  }

  /// <summary>
  /// Binds the "Program" section to Config; any exception during binding yields null, as does a
  /// missing section.
  /// </summary>
  public static Config GetConfig()
  {
    try
    {
      return _configuration
        .GetSection("Program")
        .Get<Config>();
    }
    catch (System.Exception)
    {
      return null;
    }
  }

  /// <summary>
  /// Same binding as the parameterless overload, but against a caller-supplied configuration.
  /// </summary>
  public static Config GetConfig(this IConfiguration configuration)
  {
    try
    {
      return configuration
        .GetSection("Program")
        .Get<Config>();
    }
    catch (System.Exception)
    {
      return null;
    }
  }

  public static string SanitizeFieldForSql(this string v)
  {
    // Trims the value and doubles each single quote, so " O'Neil " becomes "O''Neil"; null input
    // returns null.
    return v?.Trim()?.Replace("'", "''");
  }

  public static long GetPrivateMemoryUsageMB(this Process currentProcess)
  {
    // Integer division drops any remainder below a full MiB; for example, 1,572,864,000 bytes
    // gives 1500.
    return currentProcess.PrivateMemorySize64 / (1024L * 1024L);
  }

  public static long GetPhysicalMemoryUsageMB(this Process currentProcess)
  {
    return currentProcess.WorkingSet64 / (1024L * 1024L);
  }

  /// <summary>
  /// Returns null for a null context or when no "store" entry exists; otherwise it deserializes the
  /// JSON written by SetSessionStore.
  /// </summary>
  public static StoreView GetSessionStore(this HttpContext context)
  {
    var json = context?.Session?.GetString("store");
    if (json == null)
      return null;

    return JsonConvert.DeserializeObject<StoreView>(json);
  }

  /// <summary>
  /// Returns the instance passed in, so callers can use the stored value directly.
  /// </summary>
  public static StoreView SetSessionStore(this HttpContext context, StoreView value)
  {
    context.Session.SetString("store", JsonConvert.SerializeObject(value));
    return value;
  }

  /// <summary>
  /// The result comes from GetTimezoneId, so an empty or whitespace id comes back as "UTC".
  /// </summary>
  public static string SetTimezoneId(this HttpContext context, string timezoneId)
  {
    context.Session.SetString("timezoneId", timezoneId);

    return GetTimezoneId(context);
  }

  public static void ClearSessionStore(this HttpContext context)
  {
    context.Session.Remove("store");
  }

  /// <summary>
  /// Zero stands for no store: both a missing session entry and a non-positive id give 0.
  /// </summary>
  public static long GetStoreId(this HttpContext context)
  {
    var session = context.GetSessionStore();
    long storeId = session?.IdLoja ?? 0;

    if (storeId > 0)
      return storeId;

    return 0;
  }

  /// <summary>
  /// ToDictionary throws when a claim type repeats, for example two role claims.
  /// </summary>
  public static Dictionary<string, string> GetUserClaims(this System.Security.Claims.ClaimsPrincipal user)
  {
    return user
      ?.Claims
      ?.ToDictionary(c => c.Type, c => c.Value);
  }

  /// <summary>
  /// Returns the first claim of that type, or null when the user or the claim is missing.
  /// </summary>
  public static string GetClaimValue(this System.Security.Claims.ClaimsPrincipal user, string claimName)
  {
    return user
      ?.Claims
      ?.FirstOrDefault(c => c.Type == claimName)?.Value;
  }

  /// <summary>
  /// A missing or blank claim gives false even when claimValue is blank; the comparison is ordinal
  /// and case-sensitive.
  /// </summary>
  public static bool CheckClaimValueExists(this System.Security.Claims.ClaimsPrincipal user, string claimName, string claimValue)
  {
    var val = user
      ?.Claims
      ?.FirstOrDefault(c => c.Type == claimName)?.Value;

    if (string.IsNullOrWhiteSpace(val))
      return false;

    return val == claimValue;
  }

  public static string GetClientId(this System.Security.Claims.ClaimsPrincipal user)
  {
    return user
      ?.Claims
      ?.FirstOrDefault(c => c.Type == "client-id")?.Value;
  }

  /// <summary>
  /// Prefers the standard Name claim and falls back to "account-id" only when Name is absent or
  /// blank.
  /// </summary>
  public static string GetAccountId(this System.Security.Claims.ClaimsPrincipal user)
  {
    var accountId = user
      ?.Claims
      ?.FirstOrDefault(c => c.Type == ClaimTypes.Name)?.Value;

    if (string.IsNullOrWhiteSpace(accountId))
    {
      accountId = user
      ?.Claims
      ?.FirstOrDefault(c => c.Type == "account-id")?.Value;
    }

    return accountId;
  }

  /// <summary>
  /// Users whose "user-type" claim is "Master" pass. Others need a "store-id-{id}" claim for the
  /// store in session, using id 0 when there is none. That claim holds comma-separated permission
  /// numbers. For example, a claim of "3,7,9" passes for permissions [7, 12] because 7 matches, but
  /// fails for [12]. An empty permissions array always fails for non-master users.
  /// </summary>
  public static bool ValidatePermission(this System.Security.Claims.ClaimsPrincipal user, HttpContext context, long[] permissions)
  {
    var isMaster = user.Claims.FirstOrDefault(c => c.Type == "user-type").Value.Equals("Master");
    if (!isMaster)
    {
      var storeId = context.GetSessionStore()?.IdLoja ?? 0;
      var storeClaim = user
        ?.Claims
        ?.FirstOrDefault(c => c.Type == $"store-id-{storeId}");

      if (storeClaim == null)
        return false;

      var storePermissions = storeClaim.Value.Split(',').Select(long.Parse).ToList();

      var hasPermission = permissions.Any(rp => storePermissions.Contains(rp));

      if (!hasPermission)
        return false;
    }

    return true;
  }

  /// <summary>
  /// Collects every role claim value, keeping duplicates and order.
  /// </summary>
  public static List<string> GetUserRoles(this System.Security.Claims.ClaimsPrincipal user)
  {
    return user?
      .Claims?
      .Where(c => c.Type == ClaimTypes.Role)?
      .Select(c => c.Value)?
      .ToList();
  }

  /// <summary>
  /// Falls back to "UTC" when the session holds nothing or only whitespace.
  /// </summary>
  public static string GetTimezoneId(this HttpContext context)
  {
    // Tenta obter o valor salvo na sessão
    var timezoneId = context.Session.GetString("timezoneId");

    if (!string.IsNullOrWhiteSpace(timezoneId))
      return timezoneId;

    return "UTC";
  }

  /// <summary>
  /// Maps each suffix from IanaListTimezones to a Windows id. If TZConvert throws, the Id of the
  /// zone found by GetTimeZoneConversion is used instead. If that also throws, the suffix is left
  /// out and both errors are written to the console.
  /// </summary>
  public static Dictionary<string, string> ConvertIanaToWindows(this HttpContext context)
  {
    var dict = context.IanaListTimezones();
    var result = new Dictionary<string, string>();
    foreach (var kv in dict)
    {
      try
      {
        var windows = TZConvert.IanaToWindows(kv.Value);

        result.Add(kv.Key, windows);
      }
      catch (Exception ex)
      {
        try
        {
          var windows2 = GetTimeZoneConversion(kv.Value).Id;

          result.Add(kv.Key, windows2);

          Console.WriteLine($"Erro ao converter 1 {kv.Value}: {ex.Message}");
        }
        catch (Exception ex2)
        {
          Console.WriteLine($"Erro ao converter 2 {kv.Value}: {ex2.Message}");
        }
      }
    }

    return result;
  }

  /// <summary>
  /// Returns the converted IANA id, or on failure the Id of the zone GetTimeZoneConversion finds,
  /// or null when both attempts throw.
  /// </summary>
  public static string ConvertWindowsToIana(this HttpContext context, string timezoneWindowsFormat)
  {
    try
    {
      return TZConvert.WindowsToIana(timezoneWindowsFormat, "001");
    }
    catch (Exception ex)
    {
      try
      {
        var timeZone = GetTimeZoneConversion(timezoneWindowsFormat);

        Console.WriteLine($"Erro ao converter 1 {timezoneWindowsFormat}: {ex.Message}");

        return timeZone.Id;
      }
      catch (Exception ex2)
      {
        Console.WriteLine($"Erro ao converter 2 {timezoneWindowsFormat}: {ex2.Message}");
      }
    }

    return null;
  }

  /// <summary>
  /// Tries three lookups in turn: the id as given, then the id converted from IANA to Windows, then
  /// from Windows to IANA. An exception from the last lookup reaches the caller.
  /// </summary>
  private static TimeZoneInfo GetTimeZoneConversion(string timeZoneId)
  {
    try
    {
      return TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
    }
    catch (Exception)
    {
      try
      {
        return TimeZoneInfo.FindSystemTimeZoneById(TZConvert.IanaToWindows(timeZoneId));
      }
      catch
      {
        return TimeZoneInfo.FindSystemTimeZoneById(TZConvert.WindowsToIana(timeZoneId, "001"));
      }
    }

  }

  /// <summary>
  /// Builds a new dictionary on every call, keyed by country suffix with a leading dot.
  /// </summary>
  public static Dictionary<string, string> IanaListTimezones(this HttpContext context)
  {
    return new Dictionary<string, string>
    {
      { ".br", "America/Sao_Paulo" },
      { ".ar", "America/Argentina/Buenos_Aires" },
      { ".uk", "Europe/London" },
      { ".de", "Europe/Berlin" },
      { ".fr", "Europe/Paris" },
      { ".es", "Europe/Madrid" },
      { ".it", "Europe/Rome" },
      { ".jp", "Asia/Tokyo" },
      { ".cn", "Asia/Shanghai" },
      { ".au", "Australia/Sydney" },
      { ".us", "America/New_York" },
      { ".ca", "America/Toronto" },
      { ".ru", "Europe/Moscow" },
      { ".in", "Asia/Kolkata" },
      { ".za", "Africa/Johannesburg" },
      { ".mx", "America/Mexico_City" },
      { ".co", "America/Bogota" },
      { ".cl", "America/Santiago" },
      { ".pt", "Europe/Lisbon" },
      { ".pl", "Europe/Warsaw" },
      { ".kr", "Asia/Seoul" },
      { ".nz", "Pacific/Auckland" },
      { ".sg", "Asia/Singapore" },
      { ".my", "Asia/Kuala_Lumpur" },
      { ".ng", "Africa/Lagos" },
      { ".eg", "Africa/Cairo" },
      { ".sa", "Asia/Riyadh" },
      { ".tr", "Europe/Istanbul" },
      { ".gr", "Europe/Athens" },
      { ".nl", "Europe/Amsterdam" },
      { ".se", "Europe/Stockholm" },
      { ".ch", "Europe/Zurich" },
      { ".dk", "Europe/Copenhagen" },
    };
  }

  /// <summary>
  /// Resolves the session time zone id, falling back to UTC when the host does not know the id or
  /// its data is invalid.
  /// </summary>
  public static TimeZoneInfo GetTimezoneInfo(this HttpContext context)
  {
    try
    {
      return TimeZoneInfo.FindSystemTimeZoneById(context.GetTimezoneId());
    }
    catch (TimeZoneNotFoundException)
    {
      return TimeZoneInfo.Utc;
    }
    catch (InvalidTimeZoneException)
    {
      return TimeZoneInfo.Utc;
    }
  }
}
