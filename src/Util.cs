/*
 * Finds a reachable host by opening TCP connections with a one-second limit, picking HTTPS on port
 * 443 or HTTP on port 80 according to the static ConnectionMode. TimeoutAfter races a task against
 * a delay. IsPortOpenInternal turns every failure into null, so BestCommunicationMethodAsync only
 * looks for the first non-null host.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System;
using System.Net.Sockets;
using System.Threading;

namespace TALDEZA.LanteTro
{
    public static class Util
    {
        [System.Diagnostics.DebuggerHidden]
        public static async Task TimeoutAfter(this Task actualTask, TimeSpan timeout)
        {
            using (var timeoutCancellationTokenSource = new CancellationTokenSource())
            {
                var timeoutTask = Task.Delay(timeout, timeoutCancellationTokenSource.Token);

                // If the delay wins, the connect task keeps running unobserved and only a
                // TimeoutException comes out; if the connect wins, the delay is cancelled and
                // awaiting the task rethrows its own failure.
                var task = await Task.WhenAny(actualTask, timeoutTask);
                if (task == actualTask)
                {
                    timeoutCancellationTokenSource.Cancel();
                    await actualTask;
                }
                else
                {
                    throw new TimeoutException("The operation has timed out.");
                }
            }
        }

        private static async Task<string> IsPortOpenInternal(string host, int port, TimeSpan timeout)
        {
            try
            {
                using (var client = new TcpClient())
                {
                   // Returning the host on success lets callers match results to inputs without
                   // tracking indexes.
                   try { await client.ConnectAsync(host, port).TimeoutAfter(timeout); return host; }
                   catch (TimeoutException) { return null; }
                   catch (System.Net.Sockets.SocketException) { return null; }
                   catch (Exception) { return null; }
                }
            }
            catch
            {
                return null;
            }
        }

        public static ConnectionModes ConnectionMode { get; set; }

        /// <summary>
        /// Probes for a port run in parallel, and WhenAll keeps input order, so the earliest listed
        /// host that answers wins, not the fastest. Example: Secure mode with probablyHasSecure
        /// true tries only 443, and if no host answers it returns an invalid, empty method. Legacy
        /// mode, or probablyHasSecure false, tries only 80.
        /// </summary>
        public static async Task<CommunicationMethod> BestCommunicationMethodAsync(IEnumerable<string> ips, bool probablyHasSecure)
        {
            if ((ConnectionMode == ConnectionModes.Auto || ConnectionMode == ConnectionModes.Secure) && probablyHasSecure)
            {
                var secureHosts = await Task.WhenAll(ips.Select(ip => IsPortOpenInternal(ip, 443, TimeSpan.FromMilliseconds(1000))));
                foreach (var host in secureHosts)
                {
                    if (!string.IsNullOrEmpty(host))
                        return new CommunicationMethod { IP = host, Port = 443, Protocol = "https" };
                }
            }

            if (ConnectionMode == ConnectionModes.Auto || ConnectionMode == ConnectionModes.Legacy || !probablyHasSecure)
            {
                var legacyHosts = await Task.WhenAll(ips.Select(ip => IsPortOpenInternal(ip, 80, TimeSpan.FromMilliseconds(1000))));
                foreach (var host in legacyHosts)
                {
                    if (!string.IsNullOrEmpty(host))
                        return new CommunicationMethod { IP = host, Port = 80, Protocol = "http" };
                }
            }

            return new CommunicationMethod();
        }

        /// <summary>
        /// Blocks on Result, so failures come out wrapped in an AggregateException; the default
        /// false means only port 80 is probed.
        /// </summary>
        public static CommunicationMethod BestCommunicationMethod(IEnumerable<string> ips, bool probablyHasSecure = false)
        {
            return BestCommunicationMethodAsync(ips, probablyHasSecure).Result;
        }

        public enum ConnectionModes
        {
            Auto = 0,
            Legacy = 1,
            Secure = 2
        }
    }
}
