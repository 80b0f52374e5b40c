/*
 * Holds application settings as plain get/set properties: connection strings, queue names, batch
 * and retrieval limits, service tokens and URLs, Redis and HTTP client timing values, and
 * user-agent lists. Nothing here checks or defaults a value, so each stays null or zero until
 * something sets it.
 */
namespace obrono.lib.helpers.Models;

public class Config
{
    public string AppVersion { get; set; }
    public string EnvironmentName { get; set; }
    public string ServiceBusConnection { get; set; }
    public string ElasticSearchConnection { get; set; }
    public string PostgresqlConnection { get; set; }
    public string WebhookValidationToken { get; set; }
    public string ServiceBusQueueName { get; set; }
    public int MaxMessageRetrieve { get; set; }
    public int MaxDlqMessageRetrieve { get; set; }
    public int MaxInBatch { get; set; }
    public int MaxUsersInBatch { get; set; }
    public string WiseToken { get; set; }
    public string WiseUrlBase { get; set; }
    public int WiseProfileId { get; set; }
    public string EfiClientId { get; set; }
    public string EfiSecret { get; set; }
    public string EfiUrlBase { get; set; }
    public string EfiPixKey { get; set; }
    public string EfiCertificatePath { get; set; }
    public string RedisConnection { get; set; }
    public string RedisPassword { get; set; }
    public int RedisTimeout { get; set; }
    public int WiseTargetAccountId { get; set; }
    public string QueueNameTransferToMerchantAccount { get; set; }
    public string QueueNameBrlToInternationalAccount { get; set; }
    public int QueueRedisDatabaseId { get; set; }
    public string ShortEnvironmentName { get; set; }
    public double HardCacheExpirationInSeconds { get; set; }
    public string XTraceIdName { get; set; }
    public string MasterToken { get; set; }
    public string BadSqlKeywords { get; set; }
    /// <summary>
    /// This is split on ';' every time it is read, and empty entries are kept, so "a;b;" yields
    /// "a", "b" and an empty string. When BadSqlKeywords is null the result is null, not an empty
    /// array.
    /// </summary>
    public string[] ArrayBadSqlKeywords { get { return BadSqlKeywords?.Split(';'); } }
    public int HttpClientRetryCount { get; set; }
    public int HttpClientRetryTimeInMilliseconds { get; set; }
    public double HttpClientGetTimeoutInSeconds { get; set; }

    /// <summary>
    /// These user-agent lists stay raw strings; unlike BadSqlKeywords, no split array is offered
    /// for them.
    /// </summary>
    public string AllowedUserAgentsBots { get; set; }
    public string BlockedUserAgentsBrowsers { get; set; }

    public string BlockedUserAgentsKeywords { get; set; }
}
