namespace SslChain.Core
{
    /// <summary>
    /// Counters and outcome of one repair run; the shown code only declares the fields and assigns
    /// no meaning to them.
    /// </summary>
    public sealed class RepairResult
    {
        public int Checked;
        public int Completed;
        public int Failed;
        public int Skipped;
        public int Installed;
        public int Removed;
        public bool Changed;
        public string RecoveryId;
    }
}
