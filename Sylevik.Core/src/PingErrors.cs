using System;
using System.Net.Sockets;

namespace Sylevik.Core
{
    /// <summary>
    /// Maps a failed connect to the PingError the pinger ranks and reports.
    /// </summary>
    public static class PingErrors
    {
        /// <summary>Null for a null exception; unknown failures are Other.</summary>
        public static PingError? Classify(Exception error)
        {
            if (error == null)
            {
                return null;
            }
            // Wrappers (AggregateException from a task, the inner socket error of an IOException)
            // are unwrapped to the exception that names the cause.
            AggregateException aggregate = error as AggregateException;
            if (aggregate != null && aggregate.InnerExceptions.Count == 1)
            {
                return Classify(aggregate.InnerExceptions[0]);
            }
            if (error is TimeoutException)
            {
                return PingError.Timeout;
            }
            SocketException socket = error as SocketException;
            if (socket == null)
            {
                return error.InnerException != null ? Classify(error.InnerException) : PingError.Other;
            }
            switch (socket.SocketErrorCode)
            {
                case SocketError.TimedOut:
                    return PingError.Timeout;
                case SocketError.ConnectionRefused:
                    return PingError.Refused;
                case SocketError.ConnectionReset:
                case SocketError.ConnectionAborted:
                    return PingError.Reset;
                case SocketError.NetworkUnreachable:
                case SocketError.HostUnreachable:
                case SocketError.NetworkDown:
                case SocketError.AddressNotAvailable:
                    return PingError.Unreach;
                case SocketError.HostNotFound:
                case SocketError.TryAgain:
                case SocketError.NoData:
                    return PingError.Dns;
                default:
                    return PingError.Other;
            }
        }
    }
}
