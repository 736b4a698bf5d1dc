/*
 * Tests SentryCrashTracker through a fake ISentryClient that records every captured event with a
 * snapshot of its scope extras. The tests check three things: extras from successive Configure
 * calls merge with the data passed to Track, the "Development" environment sends nothing, and a
 * set of SqlException numbers is filtered out while other numbers still get through. SqlExceptions
 * are built by reflection, because the type can't be constructed from outside its library.
 */
using Common.Utilities.CrashTracking;
using Sentry;
using Sentry.Protocol.Envelopes;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace CommonUtilities.Tests
{
    public class SentryCrashTrackerTests
    {
        // Records each captured event with a copy of its scope's extras.
        private class RecordingClient : ISentryClient
        {
            public readonly List<(SentryEvent evt, Dictionary<string, object> extra)> Events = new List<(SentryEvent, Dictionary<string, object>)>();
            public SentryId CaptureEvent(SentryEvent evt, Scope scope = null, SentryHint hint = null)
            {
                // Copies the extras when the event is captured, so later changes to the scope
                // can't alter what a test sees. A null scope would throw here, so these tests also
                // require the tracker to always pass a scope.
                Events.Add((evt, scope.Extra.ToDictionary(k => k.Key, k => k.Value)));
                return evt.EventId;
            }
            // The rest of the interface is unused by the tracker.
            public bool IsEnabled => true;
            public SentryId CaptureCheckIn(string s, CheckInStatus c, SentryId? i, TimeSpan? d, Scope sc, Action<SentryMonitorOptions> o) => SentryId.Empty;
            public bool CaptureEnvelope(Envelope e) => false;
            public SentryId CaptureFeedback(SentryFeedback f, out CaptureFeedbackResult r, Scope s, SentryHint h) { r = default; return SentryId.Empty; }
            public void CaptureSession(SessionUpdate u) { }
            public void CaptureTransaction(SentryTransaction t) { }
            public void CaptureTransaction(SentryTransaction t, Scope s, SentryHint h) { }
            public Task FlushAsync(TimeSpan t) => Task.CompletedTask;
        }

        // SqlException has no public constructor: build one with the given error number.
        private static SqlException MakeSqlException(int number)
        {
            const BindingFlags any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
            // Uses the internal eight-parameter SqlError constructor: number, state, class,
            // server, message, procedure, line number and inner exception. If no constructor has
            // eight parameters, First throws and the test fails before Track runs.
            var error = (SqlError)typeof(SqlError).GetConstructors(any).First(c => c.GetParameters().Length == 8)
                .Invoke(new object[] { number, (byte)0, (byte)10, "srv", "failed", "", 0, null });
            var errors = (SqlErrorCollection)typeof(SqlErrorCollection).GetConstructor(any, null, Type.EmptyTypes, null).Invoke(null);
            typeof(SqlErrorCollection).GetMethod("Add", any).Invoke(errors, new object[] { error });
            // CreateException is the internal static factory, and its second argument is the
            // server version. SqlException.Number reports the first error's number, so the
            // exception carries the given number.
            return (SqlException)typeof(SqlException).GetMethod("CreateException", any, null, new[] { typeof(SqlErrorCollection), typeof(string) }, null)
                .Invoke(null, new object[] { errors, "1" });
        }

        [Fact]
        public void Track_SendsEventWithConfiguredExtrasMergedWithCallData()
        {
            var client = new RecordingClient();
            var tracker = new SentryCrashTracker(client, "Staging");
            // The second Configure overrides "user" but keeps "site". The call data then overrides
            // "user" again and adds "file", giving site=x, user=call, file=f.dwg.
            tracker.Configure(new Dictionary<string, object> { ["site"] = "x", ["user"] = "old" });
            tracker.Configure(new Dictionary<string, object> { ["user"] = "configured" });
            var ex = new InvalidOperationException("boom");
            tracker.Track(ex, new Dictionary<string, object> { ["user"] = "call", ["file"] = "f.dwg" });

            var e = Assert.Single(client.Events);
            // The exception object is passed through unchanged, not wrapped or copied.
            Assert.Same(ex, e.evt.Exception);
            Assert.Equal(new Dictionary<string, object> { ["site"] = "x", ["user"] = "call", ["file"] = "f.dwg" }, e.extra);
        }

        [Fact]
        public void Track_SkipsDevelopmentEnvironment()
        {
            var client = new RecordingClient();
            new SentryCrashTracker(client, "Development").Track(new Exception("dev"));
            Assert.Empty(client.Events);
        }

        [Fact]
        public void Track_FiltersConnectionSqlExceptionNumbersOnly()
        {
            var client = new RecordingClient();
            // No environment is given here. Whatever the default is, it doesn't suppress events,
            // since the 1205 event below is sent.
            var tracker = new SentryCrashTracker(client);
            foreach (var n in new[] { 26, -1, 2, 53, 17142 })
            {
                tracker.Track(MakeSqlException(n));
            }
            // All five numbers are dropped silently.
            Assert.Empty(client.Events);
            tracker.Track(MakeSqlException(1205));
            // 1205 is not in the filtered set, so it arrives as the single event with its number
            // intact.
            Assert.Equal(1205, ((SqlException)Assert.Single(client.Events).evt.Exception).Number);
        }
    }
}
