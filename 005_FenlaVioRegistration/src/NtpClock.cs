/*
 * Keeps a UTC time taken from an NTP server and advances it with a Stopwatch between queries, so
 * UtcNow does not follow the machine clock. The static constructor starts a one-shot timer whose
 * handler queries the server, re-arms itself and logs each outcome as an NtpClockEvent. Those
 * logged events also decide whether the clock stays enabled. Polling runs every 30 seconds until a
 * query succeeds, then every 15 minutes, and falls back to 30 seconds with the clock disabled once
 * no query has succeeded in the past two hours.
 */
namespace FenlaVio.Registration
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Timers;

    public static class NtpClock
    {
        private static readonly TimeSpan _thirtySeconds = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan _fifteenMinutes = TimeSpan.FromMinutes(15);
        private static readonly TimeSpan _twoHours = TimeSpan.FromHours(2);
        private static readonly Timer _callNtpServerTimer;
        private static readonly Stopwatch _ntpClockLifeTimeStopWatch;
        private static readonly List<NtpClockEvent> _events;
        private static DateTime? _lastNtpTime;
        private static Stopwatch _lastNtpTimeStopWatch;

        static NtpClock()
        {
            _ntpClockLifeTimeStopWatch = Stopwatch.StartNew();
            _events = new List<NtpClockEvent>();

            AddEvent(true, false, $"NtpClock initializing (SystemTime: {DateTime.UtcNow:u})");

            // Without a high-resolution Stopwatch the timer is never created, so IsEnabled stays
            // false and UtcNow always returns null.
            if (Stopwatch.IsHighResolution)
            {
                // Not auto-resetting: the handler restarts the timer at its end, so queries never
                // overlap. The first tick uses the timer's default 100 ms interval.
                _callNtpServerTimer = new Timer { AutoReset = false };

                _callNtpServerTimer.Elapsed += CallNtpServerTimer_Elapsed;

                _callNtpServerTimer.Start();

                AddEvent(true, false, "NTP Clock has been successfully initialized.");
            }
            else
            {
                AddEvent(false, false, "StopWatch is not high resolution, NTP Clock is permanently disabled");
            }
        }

        public static bool IsEnabled { get; private set; }

        public static IReadOnlyList<NtpClockEvent> Events => _events;

        public static DateTime? UtcNow
        {
            get
            {
                if (IsEnabled)
                {
                    // Example: a query that returned 12:00:00, read 90,000 ms later, gives
                    // 12:01:30.
                    return _lastNtpTime?.AddMilliseconds(_lastNtpTimeStopWatch.ElapsedMilliseconds);
                }
                else
                {
                    return null;
                }
            }
        }

        private static void AddEvent(bool success, bool timeRetrieved, string message, Exception error = null)
        {
            _events.Add(new NtpClockEvent(_ntpClockLifeTimeStopWatch.Elapsed, success, timeRetrieved, message, error));
        }

        private static DateTime GetNetworkTime(string ntpServer = "time.windows.com")
        {
            // The request is 48 bytes, and only the first byte is non-zero. It goes over UDP port
            // 123 to the first address the DNS lookup returns.
            var ntpData = new byte[48];

            ntpData[0] = 0x1B;

            var addresses = Dns.GetHostEntry(ntpServer).AddressList;

            if (addresses == null || addresses.Length <= 0)
            {
                throw new ArgumentException("Could not resolve ip address from '" + ntpServer + "'.", "ntpServer");
            }

            var ipEndPoint = new IPEndPoint(addresses[0], 123);

            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // After 20 seconds without a reply, Receive throws, and the timer handler records
                // that as a failed event.
                socket.ReceiveTimeout = 20000;

                socket.Connect(ipEndPoint);
                socket.Send(ntpData);
                socket.Receive(ntpData);
                socket.Close();
            }

            // Bytes 40 to 43 of the reply are read as a big-endian unsigned count of whole seconds
            // since the 1900 epoch below. Later bytes are ignored, so the time is truncated to the
            // second. Example: bytes 00 00 01 00 give 256 seconds.
            long intPart = 0;

            for (var i = 40; i <= 43; i++)
            {
                intPart = (intPart * 256) + ntpData[i];
            }

            var networkDateTime = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)
            .AddTicks(intPart * TimeSpan.TicksPerSecond);

            return networkDateTime;
        }

        private static void CallNtpServerTimer_Elapsed(object sender, ElapsedEventArgs args)
        {
            // Lifts the 100 ms startup interval to 30 seconds, so a failed first query is retried
            // every 30 seconds.
            if (_callNtpServerTimer.Interval < _thirtySeconds.TotalMilliseconds)
            {
                _callNtpServerTimer.Interval = _thirtySeconds.TotalMilliseconds;
            }

            try
            {
                _lastNtpTime = GetNetworkTime("time.windows.com");

                _lastNtpTimeStopWatch = Stopwatch.StartNew();

                IsEnabled = true;

                AddEvent(true, true, $"Successfully retrieved NTP time: {_lastNtpTime:u}, System Time {DateTime.UtcNow:u}");

                // Only ever raises the interval, so it settles at 15 minutes after the first
                // success.
                if (_callNtpServerTimer.Interval < _fifteenMinutes.TotalMilliseconds)
                {
                    _callNtpServerTimer.Interval = _fifteenMinutes.TotalMilliseconds;
                }
            }
            catch (Exception e)
            {
                AddEvent(false, false, e.Message, e);
            }

            // Counts retrievals logged within the last two hours of clock lifetime. A success just
            // logged always counts. Example: with a success at 0:00 and failures every 15 minutes
            // after it, the first tick past 2:00 disables the clock.
            if (Events.Count(e => e.ElapsedTime > _ntpClockLifeTimeStopWatch.Elapsed - _twoHours && e.TimeRetrieved) <= 0)
            {
                IsEnabled = false;

                _lastNtpTime = null;

                _callNtpServerTimer.Interval = _thirtySeconds.TotalMilliseconds;

                AddEvent(false, false, "Disabling NTP Clock, there has been no successful NTP server responses in the last hour");
            }

            // Re-arms the one-shot timer whether the query succeeded or failed.
            _callNtpServerTimer.Start();
        }
    }

    /// <summary>
    /// One logged outcome. ElapsedTime is measured from class initialization, and TimeRetrieved is
    /// true only when a server time was obtained.
    /// </summary>
    public class NtpClockEvent
    {
        public NtpClockEvent(TimeSpan elapsedTime, bool success, bool timeRetrieved, string message, Exception error)
        {
            this.ElapsedTime = elapsedTime;
            this.Error = error;
            this.Message = message;
            this.Success = success;
            this.TimeRetrieved = timeRetrieved;
        }

        public TimeSpan ElapsedTime { get; }

        public Exception Error { get; }

        public string Message { get; }

        public bool Success { get; }

        public bool TimeRetrieved { get; }
    }
}
