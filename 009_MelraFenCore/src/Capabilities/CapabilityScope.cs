namespace MelraFen.Core.Capabilities
{
    /// <summary>접근 가능 범위 종류.</summary>
    public enum CapabilityScope
    {
        /// <summary>
        /// Instance covers the whole database, while OwnerScoped is limited to a single schema.
        /// </summary>
        Instance,
        OwnerScoped,
    }
}
