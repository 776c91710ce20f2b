/*
 * Reduces any failure during an update to an UpdateException carrying a short code; each code
 * Classify creates, prefixed with "err_", names an entry in both string tables. Checks run in
 * order: existing UpdateException, cancellation, WebException status, IOException error code,
 * access denial, then "unknown", and each new exception keeps the original as InnerException.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;

namespace CalreLio.Updater
{
    // One exception type for everything that can fail, carrying a key into the
    // Strings table.
    public sealed class UpdateException : Exception
    {
        /// <summary>
        /// Also becomes the exception's Message, since the base constructor receives the same
        /// string.
        /// </summary>
        public readonly string Code;
        public UpdateException(string code, Exception inner = null) : base(code, inner)
        {
            Code = code;
        }
    }

    public static class UpdateError
    {
        // Map a raw exception into one of the error keys.
        public static UpdateException Classify(Exception ex)
        {
            // Passing an UpdateException through unchanged keeps its code if Classify runs on it
            // twice.
            var already = ex as UpdateException;
            if (already != null) return already;
            // TaskCanceledException derives from this type, so it lands here too.
            if (ex is OperationCanceledException) return new UpdateException("cancelled", ex);

            var web = ex as WebException;
            if (web != null)
            {
                switch (web.Status)
                {
                    case WebExceptionStatus.NameResolutionFailure:
                    case WebExceptionStatus.ProxyNameResolutionFailure:
                        return new UpdateException("offline", ex);
                    case WebExceptionStatus.ConnectFailure:
                    case WebExceptionStatus.ReceiveFailure:
                    case WebExceptionStatus.SendFailure:
                    case WebExceptionStatus.PipelineFailure:
                    case WebExceptionStatus.ConnectionClosed:
                    case WebExceptionStatus.KeepAliveFailure:
                        return new UpdateException("connection", ex);
                    case WebExceptionStatus.Timeout:
                        return new UpdateException("timeout", ex);
                    case WebExceptionStatus.RequestCanceled:
                        return new UpdateException("cancelled", ex);
                    case WebExceptionStatus.TrustFailure:
                    case WebExceptionStatus.SecureChannelFailure:
                        return new UpdateException("tls", ex);
                    // Without an HttpWebResponse the status is 0, giving "http". For example, 404
                    // gives "notfound", 503 gives "server" and 403 gives "http".
                    case WebExceptionStatus.ProtocolError:
                        var resp = web.Response as HttpWebResponse;
                        int status = resp != null ? (int)resp.StatusCode : 0;
                        if (status == 404) return new UpdateException("notfound", ex);
                        if (status >= 500) return new UpdateException("server", ex);
                        return new UpdateException("http", ex);
                    // Any status not listed above is treated as a dropped connection.
                    default:
                        return new UpdateException("connection", ex);
                }
            }

            var io = ex as IOException;
            if (io != null)
            {
                // Win32 errors surface as HRESULTs whose low 16 bits hold the error code:
                // 0x80070070 & 0xFFFF = 112.
                int code = Marshal.GetHRForException(io) & 0xFFFF;
                // ERROR_DISK_FULL / ERROR_HANDLE_DISK_FULL
                if (code == 39 || code == 112) return new UpdateException("disk_full", ex);
                return new UpdateException("disk", ex);
            }

            // This exception does not derive from IOException, so it needs its own test.
            if (ex is UnauthorizedAccessException) return new UpdateException("disk", ex);

            return new UpdateException("unknown", ex);
        }
    }
}
