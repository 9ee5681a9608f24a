namespace MelraFen.Core.ObjectParser
{
    /// <summary>동적 SQL 종류: EXECUTE IMMEDIATE vs DBMS_SQL 패밀리.</summary>
    public enum DynamicSqlType
    {
        /// <summary>
        /// These two cover EXECUTE IMMEDIATE and the DBMS_SQL calls.
        /// </summary>
        ExecuteImmediate,
        DbmsSql
    }
}
