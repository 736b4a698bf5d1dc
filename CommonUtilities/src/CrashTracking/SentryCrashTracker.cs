/*
 * Reports exceptions to Sentry, except when the environment is exactly "Development" or the
 * exception is a SqlException whose number is in the ignored set. The constructor settles the
 * environment, release and client once. Configure builds up a dictionary of extras that is shared
 * across calls, and each Track call copies it into a fresh scope together with any per-call data.
 * Track(ex) just forwards to Track(ex, data) with null data.
 */
using Contracts;
using Sentry;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;

namespace Common.Utilities.CrashTracking
{
    public class SentryCrashTracker : ICrashTracker
    {
        private const string DEVELOPMENT_ENVIRONMENT = "Development";
        /// <summary>
        /// SqlException.Number values for which Filter returns true, so Track drops those
        /// exceptions without sending them.
        /// </summary>
        private readonly HashSet<int> SQLEXCEPTION_IGNORED_NUMBERS =
            new HashSet<int>(new int[] { 26, -1, 2, 53, 17142 });
        private readonly ISentryClient _client;
        private readonly string _environment;
        private readonly SentryOptions _options;
        private readonly IDictionary<string, object> _post_init_config;
        private readonly string _version;
        /// <summary>
        /// An explicit environment argument wins. Otherwise, if the SENTRY_ENVIRONMENT variable is
        /// unset or blank, "Production" is used. If that variable does hold a value, _environment
        /// stays empty and Environment is left off the options.
        /// </summary>
        public SentryCrashTracker(ISentryClient client, string current_environment)
        {
            _environment = string.Empty;
            _version = $"{Assembly.GetExecutingAssembly().GetName().Version}";

            if (!string.IsNullOrWhiteSpace(current_environment))
            {
                _environment = current_environment;
            }
            else if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SENTRY_ENVIRONMENT")))
            {
                // Can get set at the global level if you have PowerBi pointing
                // at Development data
                _environment = "Production";
            }

            _options = new SentryOptions
            {
                Dsn = "https://SENTRY_PUBLIC_KEY@o0.ingest.sentry.io/0",
                Release = _version,
                AutoSessionTracking = true,
            };

            if (!string.IsNullOrWhiteSpace(_environment))
            {
                _options.Environment = _environment;
            }

            // An injected client, such as a test double, is used as given; only a null client
            // causes a SentryClient to be built from _options.
            _client = client ?? new SentryClient(_options);
            _post_init_config = new Dictionary<string, object>();
        }

        public SentryCrashTracker(ISentryClient client)
            : this(client, null)
        { }

        public SentryCrashTracker()
            : this(null)
        { }

        public void Track<T>(T ex) where T : Exception
        {
            Track<T>(ex, null);
        }
        public void Track<T>(T ex, IReadOnlyDictionary<string, object> data) where T : Exception
        {
            // The comparison is exact and case-sensitive, so "development" in lower case is still
            // reported.
            if (!string.IsNullOrWhiteSpace(_environment)
                && _environment.Equals(DEVELOPMENT_ENVIRONMENT))
            {
                return;
            }

            if (Filter(ex))
            {
                return;
            }

            // A new scope is built per call, so extras passed to one Track call never carry over
            // to the next.
            var scope = new Scope(_options);
            if (_post_init_config.Any())
            {
                scope.SetExtras(_post_init_config);
            }
            if (data != null && data.Any())
            {
                // Per-call data is set after the configured extras, so a per-call key is applied
                // second.
                scope.SetExtras(data);
            }
            _client.CaptureEvent(new SentryEvent(ex), scope);
        }
        public void Configure(IReadOnlyDictionary<string, object> data)
        {
            // Null input is treated as empty and leaves the stored extras unchanged.
            data = data ?? new Dictionary<string, object>();
            foreach (var d in data)
            {
                DictionaryHelper.TryAdd(_post_init_config, d.Key, d.Value, replace: true);
            }
        }

        public bool Filter(Exception ex)
        {
            if (ex is SqlException cast_ex
                && SQLEXCEPTION_IGNORED_NUMBERS.Contains(cast_ex.Number))
            {
                return true;
            }
            return false;
        }
    }
}
