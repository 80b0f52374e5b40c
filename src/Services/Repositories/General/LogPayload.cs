using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace obrono.lib.helpers.Services.Repositories.General
{
    /// <summary>
    /// Produces a serialized JSON snapshot of a value intended for log output.
    /// Secret-named members and dictionary entries keep their name but have their
    /// value replaced by a marker.
    /// <see cref="Serialize"/> never throws. A payload that cannot be produced in full
    /// is written truncated, and one that cannot be produced at all is replaced by an
    /// explicit marker, because a log or trace call must not be able to fail a
    /// business operation and must say that it could not take the value.
    /// </summary>
    internal static class LogPayload
    {
        /// <summary>
        /// Hard ceiling on the size of a single log payload, in characters. Chosen to
        /// comfortably exceed any legitimate request or reply body without allowing
        /// an unbounded object graph, or a badly behaved string conversion, to
        /// produce hundreds of kilobytes of text per log call.
        /// </summary>
        public const int MaxChars = 8_000;

        /// <summary>Replaces the value of every secret-named member, at any depth.</summary>
        private const string Redacted = "[REDACTED]";

        /// <summary>
        /// Matches names that carry a credential: passwords, secrets, tokens, authorization
        /// headers, API keys, cookies, connection strings, credentials, bearer tokens, JWTs and
        /// private keys. A bare <c>key</c> is deliberately absent: it also names benign
        /// identifiers such as <c>public_key</c>, <c>cache_key</c> and <c>primary_key</c>.
        /// </summary>
        private static readonly Regex SecretName =
            new ( "pass(word)?|pwd|senha|secret|token|authorization|api[-_]?key|cookie|"
                + "connection[-_]?string|credential|bearer|jwt|private[-_]?key" 
                , RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant
                );

        /// <summary>
        /// Value provider that always reads the redaction marker and ignores writes.
        /// </summary>
        private sealed class RedactedValueProvider : IValueProvider
        {
            /// <summary>
            /// The marker is returned for every target, so the real member is never read and its
            /// getter never runs.
            /// </summary>
            public object GetValue(object target) => Redacted;
            /// <summary>
            /// Writes are dropped because this provider only serves serialization; nothing is ever
            /// deserialized through it.
            /// </summary>
            public void SetValue(object target, object value) { }
        }

        /// <summary>
        /// Replaces the VALUE reader of every secret-named member with the marker.
        /// Decorating a reader rather than renaming the member keeps the property
        /// name itself visible, which the log consumer needs, and keeps the output
        /// valid JSON.
        /// </summary>
        private sealed class RedactingContractResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty( MemberInfo member, MemberSerialization memberSerialization ) {
                JsonProperty property = base.CreateProperty( member, memberSerialization );
                // The match is on the serialized name, so a member renamed by an attribute is
                // judged by its JSON name, not its CLR name. A match anywhere in the name counts,
                // so "userPassword" and "accessToken" are both redacted.
                if( SecretName.IsMatch( property.PropertyName ?? string.Empty ) ) {
                    property.ValueProvider = new RedactedValueProvider();
                }
                return property;
            }
        }

        /// <summary>
        /// Redacts dictionary-shaped values by entry key name, which the contract resolver
        /// cannot see because no member exists to carry a secret-named identifier.
        /// Read is never invoked because <see cref="CanRead"/> is false.
        /// </summary>
        private sealed class DictionaryRedactionConverter : JsonConverter
        {
            /// <summary>
            /// With reading disabled the serializer never routes deserialization here, which is why
            /// ReadJson can simply throw.
            /// </summary>
            public override bool CanRead => false;

            public override bool CanConvert( Type objectType ) {
                // String is excluded explicitly because it is enumerable, and the check must never
                // treat text as a collection.
                return objectType != typeof( string ) && IsStringKeyedDictionary( objectType );
            }

            public override object ReadJson( JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer ) {
                throw new NotSupportedException();
            }

            public override void WriteJson( JsonWriter writer, object value, JsonSerializer serializer ) {
                writer.WriteStartObject();
                // The non-generic case comes first because many generic dictionaries also
                // implement IDictionary; the pair-enumerating branch then only handles types that
                // expose key/value pairs without it.
                switch( value ) {
                    case IDictionary plain:
                        foreach( DictionaryEntry entry in plain ) {
                            // A null key becomes null here and is written as an empty property
                            // name by WriteEntry.
                            WriteEntry( writer, serializer, Convert.ToString( entry.Key ), entry.Value );
                        }
                        break;
                    case IEnumerable pairs:
                        foreach( object entry in pairs ) {
                            // Key and Value are read by reflection because the pair's generic
                            // arguments are not known at compile time; a missing property yields
                            // null rather than an exception.
                            Type kind = entry.GetType();
                            WriteEntry( writer,
                                        serializer,
                                        Convert.ToString( kind.GetProperty( "Key" )?.GetValue( entry ) ),
                                        kind.GetProperty( "Value" )?.GetValue( entry ) );
                        }
                        break;
                }
                writer.WriteEndObject();
            }

            private static void WriteEntry( JsonWriter writer, JsonSerializer serializer, string key, object value ) {
                // An empty name still produces valid JSON, and an empty string never matches the
                // secret pattern, so the value is serialized normally.
                key ??= string.Empty;
                writer.WritePropertyName( key );
                if( SecretName.IsMatch( key ) ) {
                    writer.WriteValue( Redacted );
                    return;
                }
                // Serializing through the same serializer keeps nested values under the resolver
                // and this converter, so secrets inside nested dictionaries are redacted too.
                serializer.Serialize( writer, value );
            }
        }

        /// <summary>
        /// Raised internally to stop serializing at the cap. Never escapes
        /// <see cref="Serialize"/>.
        /// </summary>
        private sealed class PayloadLimitException : Exception
        {
        }

        /// <summary>
        /// A <see cref="StringWriter"/> that refuses to grow past <c>limit</c>
        /// characters, throwing <see cref="PayloadLimitException"/> on the first
        /// write that would exceed it. This is what bounds the serializer: without
        /// it, an unbounded object graph is materialised into a string in full
        /// before it can be measured.
        /// </summary>
        private sealed class BoundedStringWriter : StringWriter
        {
            private readonly int _limit;

            public BoundedStringWriter( int limit )
                : base( CultureInfo.InvariantCulture ) {
                _limit = limit;
            }

            public override void Write( char value ) {
                // At the cap even a single further character throws, so the buffer never exceeds
                // the limit.
                if( GetStringBuilder().Length >= _limit ) {
                    throw new PayloadLimitException();
                }
                base.Write( value );
            }

            public override void Write( char[] buffer, int index, int count ) {
                int remaining = _limit - GetStringBuilder().Length;
                if( remaining <= 0 ) {
                    throw new PayloadLimitException();
                }
                // The part that fits is written before throwing, so the truncated output fills
                // exactly up to the limit. For example, with a limit of 8000, a buffer of 7990
                // characters and 30 incoming, 10 are written, then the exception is raised.
                base.Write( buffer, index, Math.Min( count, remaining ) );
                if( count > remaining ) {
                    throw new PayloadLimitException();
                }
            }

            public override void Write( string value ) {
                if( value == null ) {
                    return;
                }
                int remaining = _limit - GetStringBuilder().Length;
                if( remaining <= 0 ) {
                    throw new PayloadLimitException();
                }
                // This applies the same fill-then-throw rule as the char array overload.
                base.Write( value.Substring( 0, Math.Min( value.Length, remaining ) ) );
                if( value.Length > remaining ) {
                    throw new PayloadLimitException();
                }
            }
        }

        /// <summary>
        /// Caches the decision of <see cref="IsStringKeyedDictionary"/>, which reflects over
        /// the type's whole interface set. The condition reads nothing from the instance,
        /// so the answer is a constant of the type.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, bool> StringKeyedDictionaries = new();

        /// <summary>
        /// Reference loops are skipped rather than thrown, so a cyclic object graph
        /// degrades to output rather than an exception, and any other serialization
        /// error is marked handled so the remaining members are still written. The cap is not
        /// such an error: it ends the serialization so that Serialize marks the cut.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new () {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            ContractResolver = new RedactingContractResolver(),
            Converters = { new DictionaryRedactionConverter() },
            Error = ( _ , args ) => args.ErrorContext.Handled = args.ErrorContext.Error is not PayloadLimitException
        };

        /// <summary>
        /// Whether a value is a non-generic dictionary or an enumerable of key/value pairs
        /// with string keys.
        /// </summary>
        private static bool IsStringKeyedDictionary( Type type ) {
            // The dictionary is concurrent because Serialize may run on many threads at once;
            // GetOrAdd may evaluate the factory more than once under a race, which is harmless
            // because the result depends only on the type.
            return StringKeyedDictionaries.GetOrAdd( type,
                t => typeof( IDictionary ).IsAssignableFrom( t )
                  || t.GetInterfaces().Any( i =>
                         i.IsGenericType && i.GetGenericTypeDefinition() == typeof( IEnumerable<> ) &&
                         i.GetGenericArguments()[ 0 ] is { IsGenericType: true } pair &&
                         pair.GetGenericTypeDefinition() == typeof( KeyValuePair<,> ) &&
                         pair.GetGenericArguments()[ 0 ] == typeof( string ) ) );
        }

        public static string Serialize( object data ) {
            // The sink is declared outside the try so both catch blocks can still read what was
            // written before the failure.
            using var sink = new BoundedStringWriter( MaxChars );
            try {
                using var writer = new JsonTextWriter( sink );
                // Simplify runs before serialization, so HTTP message graphs never reach the
                // serializer at all.
                JsonSerializer.Create( Settings ).Serialize( writer, Simplify( data ) );
                // Flush pushes buffered writer output into the sink; this can itself hit the cap,
                // which is handled by the truncation catch.
                writer.Flush();
                return sink.ToString();
            }
            catch( PayloadLimitException ) {
                // Cut, not failed: the caller still gets the opening of the value,
                // which is what distinguishes a truncated diagnostic from a lost one.
                return sink.ToString() + "...[truncated]";
            }
            catch( Exception ) {
                // Must not throw out of a logging call, and must say it could not
                // produce the value rather than let a caller assume otherwise.
                return "{\"serializationError\":\"" + data?.GetType().Name + "\"}";
            }
        }

        /// <summary>
        /// A small flat view stands in for HTTP messages. Their object graphs carry
        /// the request headers, including Authorization, and content. The useful
        /// fields are kept; the rest are never materialised into the log payload.
        /// </summary>
        private static object Simplify( object data ) {
            // Response is matched before request; the two types are unrelated, so the order does
            // not change which case applies.
            switch( data ) {
                case HttpResponseMessage response:
                    return new {
                        statusCode = (int)response.StatusCode,
                        reason = response.ReasonPhrase,
                        method = response.RequestMessage?.Method?.Method,
                        uri = SafeUri( response.RequestMessage?.RequestUri )
                    };
                case HttpRequestMessage request:
                    return new {
                        method = request.Method?.Method,
                        uri = SafeUri( request.RequestUri )
                    };
                default:
                    return data;
            }
        }

        /// <summary>
        /// A URI without its query. Absolute URIs keep scheme, host, port and path, but
        /// not a user name and password, and a marker shows that a query was omitted.
        /// Relative URIs keep everything before the first question mark.
        /// </summary>
        private static string SafeUri( Uri uri ) {
            if( uri == null ) {
                return null;
            }
            if( !uri.IsAbsoluteUri ) {
                // Relative URIs do not support GetLeftPart, so the query is cut by hand at the
                // first question mark.
                return uri.OriginalString.Split( '?' )[ 0 ];
            }
            return uri.GetComponents( UriComponents.SchemeAndServer | UriComponents.Path, UriFormat.UriEscaped ) + ( string.IsNullOrEmpty( uri.Query ) ? string.Empty : "?[query omitted]" );
        }
    }
}
