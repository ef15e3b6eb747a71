namespace SslChain.Core
{
    /// <summary>
    /// Counters and outcome of one repair run.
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
