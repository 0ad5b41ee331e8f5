/*
 * Decides whether a transfer may proceed, based on the gate's settings and the latest network
 * sample. A sample source pushes readings through Update, which stamps them with the gate's clock.
 * State classifies the reading and treats anything older than 15 seconds, or stamped in the
 * future, as UNKNOWN. Require and RequireRequest throw NetworkPaused76 unless the state is ALLOWED
 * or DISABLED; since that type derives from OperationCanceledException, a pause travels the same
 * path as a cancellation.
 */
using System;
using System.Diagnostics;

    public sealed class NetworkPaused76 : OperationCanceledException
    {
        public readonly string Reason;
        public NetworkPaused76(string reason)
            : base(NetworkGate76.Message(reason))
        {
            Reason = reason;
        }
    }

    public sealed class NetworkSample76
    {
        public readonly bool Available, Mobile, CostKnown;
        public readonly uint Cost;
        public readonly string Probe;
        public NetworkSample76(bool available, bool mobile, bool known, uint cost, string probe)
        {
            Available = available;
            Mobile = mobile;
            CostKnown = known;
            Cost = cost;
            Probe = probe;
        }

        public static NetworkSample76 Unknown()
        {
            return new NetworkSample76(true, false, false, 0, "UNAVAILABLE");
        }
    }

    public sealed class NetworkGate76
    {
        private readonly object mutex = new object();
        private readonly Func<double> milliseconds;
        private NetworkSample76 sample = NetworkSample76.Unknown();
        /// <summary>
        /// Negative infinity makes the age infinite, so State reports UNKNOWN until the first
        /// Update.
        /// </summary>
        private double sampled = double.NegativeInfinity;
        private bool enabled, invalid;

        public NetworkGate76()
            : this(Clock()) { }
        internal NetworkGate76(Func<double> clock)
        {
            milliseconds = clock;
        }

        /// <summary>
        /// Milliseconds since the gate was built, read from a Stopwatch, so wall-clock changes do
        /// not affect it.
        /// </summary>
        private static Func<double> Clock()
        {
            var watch = Stopwatch.StartNew();
            return delegate { return watch.Elapsed.TotalMilliseconds; };
        }

        public bool Enabled
        {
            get { lock (mutex) return enabled; }
        }
        /// <summary>
        /// Turning the gate on discards the stamp of any earlier sample, so a stale reading cannot
        /// allow transfers; every call also clears the invalid-settings hold.
        /// </summary>
        public void Configure(bool value)
        {
            lock (mutex)
            {
                if (value && !enabled) sampled = double.NegativeInfinity;
                enabled = value;
                invalid = false;
            }
        }
        public void InvalidSettings()
        {
            lock (mutex) invalid = true;
        }
        public void Update(NetworkSample76 value)
        {
            if (value == null) throw new ArgumentNullException("value");
            lock (mutex)
            {
                sample = value;
                sampled = milliseconds();
            }
        }

        public string State()
        {
            lock (mutex)
            {
                // Checked first, so invalid settings hold transfers even when the gate is
                // disabled, until Configure is called.
                if (invalid) return "SETTINGS_INVALID";
                if (!enabled) return "DISABLED";
                var age = milliseconds() - sampled;
                if (age < 0 || age > 15000) return "UNKNOWN";
                if (!sample.Available) return "OFFLINE";
                if (sample.Mobile) return "MOBILE";
                if (!sample.CostKnown) return "UNKNOWN";
                // Cost bits are tested against fixed masks: any bit of the first mask gives
                // METERED; otherwise only a cost equal to 1 after masking with the second gives
                // ALLOWED.
                if ((sample.Cost & 0x000d0006u) != 0) return "METERED";
                return (sample.Cost & 0xfffdffffu) == 0x00000001u ? "ALLOWED" : "UNKNOWN";
            }
        }

        public static bool Allowed(string state)
        {
            return state == "ALLOWED" || state == "DISABLED";
        }
        public void Require()
        {
            var state = State();
            if (!Allowed(state)) throw new NetworkPaused76(state);
        }
        public void RequireRequest(string path, bool hasBytes)
        {
            if (IsTransferRequest(path, hasBytes)) Require();
        }

        /// <summary>
        /// A request is a transfer when it carries bytes, when its path starts with an upload
        /// prefix, or when it lies under /api/v1/files/ and contains /download/; prefixes compare
        /// ordinally, and a null path without bytes is not a transfer.
        /// </summary>
        public static bool IsTransferRequest(string path, bool hasBytes)
        {
            return hasBytes ||
                (path != null && (
                    path.StartsWith(
                        "/api/v1/uploads/",
                        StringComparison.Ordinal
                    ) || path.StartsWith(
                        "/api/v1/photos/uploads/",
                        StringComparison.Ordinal
                    ) || (path.StartsWith(
                        "/api/v1/files/",
                        StringComparison.Ordinal
                    ) && path.Contains("/download/"))
                ));
        }
        /// <summary>
        /// User-facing text for each state; any unrecognized state, UNKNOWN included, gets the
        /// default text.
        /// </summary>
        public static string Message(string state)
        {
            switch (state)
            {
                case "DISABLED": return "Jeda otomatis nonaktif.";
                case "ALLOWED":
                    return "Jaringan tanpa pembatasan biaya. Transfer diizinkan.";
                case "MOBILE":
                    return "Transfer dijeda: adaptor seluler aktif.";
                case "METERED":
                    return "Transfer dijeda: jaringan berbayar, roaming, atau kuota terbatas.";
                case "OFFLINE":
                    return "Transfer dijeda: jaringan tidak tersedia.";
                case "SETTINGS_INVALID":
                    return "Transfer ditahan: pengaturan jeda perlu disimpan kembali.";
                default:
                    return "Transfer dijeda: status biaya jaringan belum dapat dipastikan.";
            }
        }
    }
