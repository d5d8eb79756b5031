using System;

namespace EnlaceLAN
{
    public sealed class Candidate
    {
        /// <summary>
        /// PublicKey is null for a version-1 announcement. Seen is UTC.
        /// </summary>
        public string Id, Name, Address, PublicKey;
        public DateTime Seen;
    }

    public sealed class PendingConnect
    {
        private readonly DateTime started = DateTime.UtcNow;
        public Candidate Target;
        public bool Completed, Busy;
        public string Error;
        public readonly string Nonce = Crypto.RandomHex(16);
        public TimeSpan Lifetime = TimeSpan.FromSeconds(180);

        /// <summary>
        /// Whole seconds left, rounded up, so a request that has just begun shows its full lifetime.
        /// </summary>
        public int Remaining
        {
            get { return Math.Max(0, (int)Math.Ceiling((Lifetime - (DateTime.UtcNow - started)).TotalSeconds)); }
        }
    }

    public sealed class ControlRequest
    {
        public string Id, Name, Address, Mode, Fingerprint;
    }
}
