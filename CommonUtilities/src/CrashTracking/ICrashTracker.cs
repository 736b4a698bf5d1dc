using System;
using System.Collections.Generic;

namespace Common.Utilities.CrashTracking
{
    /// <summary>
    /// Implements a contract for tracking crashes based on the Sentry
    /// interface - it is contrived to try and regain loose coupling with
    /// Sentry assumptions and make it easier to unit test the use cases
    /// within this codebase.
    /// </summary>
    public interface ICrashTracker // Required for unit testing deps.
    {
        /// <summary>
        /// Implementations may skip some exceptions, so a call is no proof that anything was sent.
        /// </summary>
        void Track<T>(T ex) where T : Exception;
        void Track<T>(T ex, IReadOnlyDictionary<string, object> data) where T : Exception;

        /// <summary>
        /// Sets extra data attached to every later Track call.
        /// </summary>
        void Configure(IReadOnlyDictionary<string, object> data);
    }
}
