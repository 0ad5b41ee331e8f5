/*
 * Classifies, describes and retries failed server reads. Detail turns an exception chain into one
 * line for display, RetryRead decides whether a failure is worth retrying, and Read runs the work
 * up to three times, using RetryRead to decide and the caller's delegates to wait and to report
 * each failure.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.Security;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Web.Script.Serialization;

public static class Network175 {
    /// <summary>
    /// Walks the InnerException chain, at most 8 levels deep. Each level is written as its type
    /// name and HResult in eight hex digits, plus the web status, socket error code or HTTP status
    /// when present, and the levels are joined with " &gt; ". For example, a WebException wrapping
    /// a SocketException gives two joined entries.
    /// </summary>
    public static string Detail(Exception error) {
        List<string> parts = new List<string>();
        for (Exception current = error; current != null && parts.Count < 8; current = current.InnerException) {
            string item = current.GetType().Name + "(0x" + current.HResult.ToString("X8") + ")";
            WebException web = current as WebException;
            if (web != null) {
                item += "/" + web.Status;
            }
            SocketException socket = current as SocketException;
            if (socket != null) {
                item += "/" + socket.SocketErrorCode;
            }
            ApiFailure173 api = current as ApiFailure173;
            if (api != null) {
                item += "/HTTP_" + api.Status;
            }
            parts.Add(item);
        }
        return string.Join(" > ", parts);
    }

    /// <summary>
    /// An authentication failure or a TLS trust or secure-channel failure anywhere in the chain
    /// rules out a retry. Otherwise only the outermost exception is classified: HTTP 502, 503 and
    /// 504, HttpRequestException, task cancellation, timeouts and connection-level WebException
    /// statuses are retried, and anything else, including other HTTP statuses, is not.
    /// </summary>
    public static bool RetryRead(Exception error) {
        for (Exception current = error; current != null; current = current.InnerException) {
            if (current is AuthenticationException) {
                return false;
            }
            WebException web = current as WebException;
            if (web != null && (web.Status == WebExceptionStatus.TrustFailure || web.Status == WebExceptionStatus.SecureChannelFailure)) {
                return false;
            }
        }
        ApiFailure173 status = error as ApiFailure173;
        if (status != null) {
            return status.Status == 502 || status.Status == 503 || status.Status == 504;
        }
        if (error is HttpRequestException || error is TaskCanceledException || error is TimeoutException) {
            return true;
        }
        WebException wc = error as WebException;
        return wc != null && (wc.Status == WebExceptionStatus.Timeout || wc.Status == WebExceptionStatus.ConnectFailure || wc.Status == WebExceptionStatus.NameResolutionFailure || wc.Status == WebExceptionStatus.ConnectionClosed || wc.Status == WebExceptionStatus.ReceiveFailure || wc.Status == WebExceptionStatus.SendFailure);
    }

    /// <summary>
    /// Calls failed with the exception and the 1-based attempt number on every failure. It rethrows
    /// with the original stack after the third attempt or on a failure that cannot be retried.
    /// Between attempts, delay is called with 1000 after the first failure and 3000 after the
    /// second.
    /// </summary>
    public static async Task<TValue> Read<TValue>(Func<Task<TValue>> work, Func<int, Task> delay, Action<Exception, int> failed) {
        for (int completed = 1; ; completed++) {
            try {
                return await work();
            } catch (Exception error) {
                failed(error, completed);
                if (completed >= 3 || !RetryRead(error)) {
                    throw;
                }
            }
            await delay(completed == 1 ? 1000 : 3000);
        }
    }
}
