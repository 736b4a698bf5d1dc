/*
 * Declares shared contract types: enums for element and service kinds, empty data-contract classes
 * for CAD, server graph and responses, and the logging interface that a connected client
 * implements.
 */
using System;
using Contracts.Data;

namespace Contracts.Data
{
    public enum TDElementType
    {
        Model,
        TIN,
        View,
        Template,
        Function,
    }
}

namespace Contracts.CAD
{
    [System.Runtime.Serialization.DataContract]
    public class CADField
    {
    }

    [System.Runtime.Serialization.DataContract]
    public class CADLayoutInfo
    {
    }
}

namespace Contracts.ServiceContracts
{
    public interface ILogger
    {
        /// <summary>
        /// LogLevel is declared in Contracts.Data, so that namespace is imported at the top of this
        /// file for this signature.
        /// </summary>
        void LogMessage(string message, LogLevel level);
        void LogException(string message, Exception ex);
        void LogException(Exception exception);
    }

    /// <summary>
    /// A connected client, which receives the log of the work done for it.
    /// </summary>
    public interface IClient : ILogger
    {
    }

    public enum ServiceType
    {
        FileServer,
        DataMining,
    }
}

namespace Contracts.Databases
{
    public interface IDatabase
    {
    }
}

namespace Contracts.ServerGraph
{
    [System.Runtime.Serialization.DataContract]
    public class ServerGraphData
    {
    }
}

namespace Contracts.Responses
{
    public class DataOperationResponse<T>
    {
    }
}
