namespace MelraFen.Core.Report
{
    /// <summary>명세서에 들어가는 그림 종류.</summary>
    public enum SpecFigureKind
    {
        /// <summary>
        /// Unknown is 0, so a default-initialized figure is never taken to be an ERD.
        /// </summary>
        Unknown = 0,
        Erd,
    }
}
