namespace MelraFen.Core.Capabilities
{
    /// <summary>가용성 진단을 시작한 계기.</summary>
    public enum ProbeMode
    {
        /// <summary>
        /// This records what triggered the probe. It does not change what the probe reads.
        /// </summary>
        Connect,
        OnDemand,
        Verify,
    }
}
