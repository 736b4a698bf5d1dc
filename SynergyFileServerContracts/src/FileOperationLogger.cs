using Contracts.Data;
using Contracts.ServiceContracts;
using System;
using System.Threading;

namespace SynergyFileServerContracts
{
    /// <summary>
    /// Implementation of logger to wrap an inner logger and an IClient.
    /// Used to log data during a file operation job when logs are sent
    /// to both the client and a local file.
    /// </summary>
    public class FileOperationLogger : ILogger, IDisposable
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="inner_logger">The inner logger</param>
        /// <param name="client">The client</param>
        public FileOperationLogger(ILogger inner_logger, IClient client = null)
        {
            // Either target may be null; each logging call skips a missing target.
            InnerLogger = inner_logger;
            Client = client;
        }

        /// <summary>
        /// The inner logger
        /// </summary>
        private ILogger InnerLogger { get; }

        /// <summary>
        /// The client
        /// </summary>
        private IClient Client { get; }

        /// <summary>
        /// Log a message
        /// </summary>
        /// <param name="message">The message to log</param>
        /// <param name="level">The log level</param>
        public void LogMessage(string message, LogLevel level)
        {
            if (InnerLogger != null)
            {
                // Only the local log gets the thread suffix. The client receives the message
                // unchanged.
                InnerLogger.LogMessage(GetContextString(message), level);
            }
            if (Client != null)
            {
                Client.LogMessage(message, level);
            }
        }

        /// <summary>
        /// Log an exception with an additional message.
        /// </summary>
        /// <param name="message">Additional scope message</param>
        /// <param name="ex">The Exception to log</param>
        public void LogException(string message, Exception ex)
        {
            if (InnerLogger != null)
            {
                InnerLogger.LogException(GetContextString(message), ex);
            }
            if (Client != null)
            {
                // The client gets the scope message without the thread ID, so its text differs
                // from the local log line.
                Client.LogException(message, ex);
            }
        }

        /// <summary>
        /// Log an exception.
        /// </summary>
        /// <param name="exception">The Exception to log</param>
        public void LogException(Exception exception)
        {
            // This overload has no message, so the local log gets no thread ID for it.
            if (InnerLogger != null)
            {
                InnerLogger.LogException(exception);
            }
            if (Client != null)
            {
                Client.LogException(exception);
            }
        }

        /// <summary>
        /// Does nothing.
        /// We don't want to delegate this as we don't want to close the inner log.
        /// </summary>
        public void Dispose()
        {
            
        }

        /// <summary>
        /// Add to the count of completed files
        /// </summary>
        public void AddCompletedFile()
        {
            // These counts are only reported by LogOperationComplete and are never reset.
            Interlocked.Increment(ref _num_completed);
        }

        /// <summary>
        /// Add to the count of failed files
        /// </summary>
        public void AddFailedFile()
        {
            Interlocked.Increment(ref _num_failed);
        }

        /// <summary>
        /// Indicate that the operation is complete
        /// </summary>
        public void LogOperationComplete()
        {
            // Example: three completed and one failed gives "Operation finished - Completed: 3
            // Failed: 1". It goes to both targets.
            LogMessage("Operation finished - Completed: " + _num_completed + " Failed: " + _num_failed, LogLevel.DEBUG_LEVEL2);
        }

        /// <summary>
        /// Appends the current thread ID to the message
        /// </summary>
        /// <param name="message">The message</param>
        /// <returns>The message with the thread ID</returns>
        private string GetContextString(string message)
        {
            // Example: "Copy started" logged on managed thread 12 becomes "Copy started [Thr 12]".
            return message +" [Thr " + Thread.CurrentThread.ManagedThreadId + "]";
        }

        /// <summary>
        /// volatile makes each read see the latest written count across threads.
        /// </summary>
        private volatile int _num_completed;
        private volatile int _num_failed;
    }
}
