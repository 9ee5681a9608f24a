namespace MelraFen.Core.ObjectParser
{
    /// <summary>IN/OUT 방향. 기본값은 IN.</summary>
    public enum ParameterDirection
    {
        /// <summary>
        /// In is member 0, so it is the default value of the enum.
        /// </summary>
        In,
        Out,
        InOut
    }
}
