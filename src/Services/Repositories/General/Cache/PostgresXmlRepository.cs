/*
 * Keeps data-protection key XML in a Postgres table and creates the schema and table when first
 * needed. Every read and write goes through TryUseDatabase, which opens a short-timeout connection
 * per call. After any failure it refuses database work for 30 seconds and records the exception.
 * Writes that cannot reach the database go to an in-memory list, which every read appends after
 * the table rows, and nothing here ever writes that list to the table.
 */
using Microsoft.AspNetCore.DataProtection.Repositories;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml.Linq;

namespace obrono.lib.helpers.Services.Repositories.General.Cache
{
    public sealed class PostgresXmlRepository : IXmlRepository
    {
        private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(30);

        private readonly string _connectionString;
        private readonly string _qualifiedTableName;
        private readonly object _gate = new();
        private readonly List<XElement> _localFallback = new();

        private bool _schemaReady;
        private long _retryAfterTicks;

        public PostgresXmlRepository(string connectionString, string schemaName, string tableName)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new ArgumentException("Connection string cannot be null or empty.", nameof(connectionString));

            var builder = new NpgsqlConnectionStringBuilder(connectionString);
            // This caps the connect timeout at 3 seconds: an unset or zero value counts as 15 and
            // becomes 3, while 2 stays 2. The command timeout likewise becomes at most 5.
            builder.Timeout = Math.Min(builder.Timeout > 0 ? builder.Timeout : 15, 3);
            builder.CommandTimeout = Math.Min(builder.CommandTimeout > 0 ? builder.CommandTimeout : 30, 5);

            _connectionString = builder.ConnectionString;
            // Both names are quoted so they keep their case; GetSchemaNamePart later splits this
            // quoted text.
            _qualifiedTableName = QuoteIdentifier(schemaName) + "." + QuoteIdentifier(tableName);
        }

        public Exception? LastError { get; private set; }

        public IReadOnlyCollection<XElement> GetAllElements()
        {
            var results = new List<XElement>();

            // If reading fails midway, the rows already added stay in results, and the fallback
            // list is still appended below.
            TryUseDatabase(connection =>
            {
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT xml FROM " + _qualifiedTableName + " ORDER BY id";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // A row that is not valid XML throws here, which TryUseDatabase treats like a
                    // connection failure, so the 30-second pause starts.
                    results.Add(XElement.Parse(reader.GetString(0)));
                }
            });

            lock (_gate)
            {
                results.AddRange(_localFallback);
            }

            return results;
        }

        public void StoreElement(XElement element, string? friendlyName)
        {
            if (element is null)
                throw new ArgumentNullException(nameof(element));

            var storedInDatabase = TryUseDatabase(connection =>
            {
                using var command = connection.CreateCommand();
                command.CommandText = "INSERT INTO " + _qualifiedTableName +
                    " (friendly_name, xml, created_utc) VALUES (@friendlyName, @xml, NOW())";
                // A null friendly name is sent as SQL NULL, which the nullable column accepts.
                command.Parameters.AddWithValue("friendlyName", friendlyName ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("xml", element.ToString(SaveOptions.DisableFormatting));
                command.ExecuteNonQuery();
            });

            if (!storedInDatabase)
            {
                lock (_gate)
                {
                    _localFallback.Add(element);
                }
            }
        }

        private bool TryUseDatabase(Action<NpgsqlConnection> action)
        {
            if (Environment.TickCount64 < Interlocked.Read(ref _retryAfterTicks))
                return false;

            try
            {
                using var connection = new NpgsqlConnection(_connectionString);
                connection.Open();
                EnsureSchemaAndTable(connection);
                action(connection);
                LastError = null;
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex;
                Interlocked.Exchange(ref _retryAfterTicks, Environment.TickCount64 + (long)RetryInterval.TotalMilliseconds);
                return false;
            }
        }

        private void EnsureSchemaAndTable(NpgsqlConnection connection)
        {
            // After the first success the DDL is skipped on later connections; if the DDL fails,
            // the flag stays false and it runs again on the next call.
            if (_schemaReady) return;

            using var command = connection.CreateCommand();
            command.CommandText = $@"
CREATE SCHEMA IF NOT EXISTS {GetSchemaNamePart(_qualifiedTableName)};
CREATE TABLE IF NOT EXISTS {_qualifiedTableName} (
    id BIGSERIAL PRIMARY KEY,
    friendly_name TEXT NULL,
    xml TEXT NOT NULL,
    created_utc TIMESTAMPTZ NOT NULL DEFAULT NOW()
);";
            command.ExecuteNonQuery();
            _schemaReady = true;
        }

        private static string QuoteIdentifier(string? value)
        {
            // A blank name becomes public, and embedded double quotes are doubled, so my"tbl
            // becomes "my""tbl".
            var unquoted = string.IsNullOrWhiteSpace(value) ? "public" : value!.Trim();
            return "\"" + unquoted.Replace("\"", "\"\"") + "\"";
        }

        private static string GetSchemaNamePart(string qualifiedTableName)
        {
            var split = qualifiedTableName.IndexOf('.');
            // Takes the text before the first dot, which is the quoted schema, and falls back to
            // "public" when no dot follows the first character.
            return split > 0 ? qualifiedTableName[..split] : "\"public\"";
        }
    }
}
