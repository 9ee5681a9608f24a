namespace MelraFen.Core.Models
{
    /// <summary>
    /// Oracle DBA_SOURCE 카탈로그가 쓰는 타입 이름. DBA_SOURCE에는 TABLE이나 VIEW 행이 존재하지 않으므로
    /// 이 제한을 원본 소스 조회(IOracleSession.GetObjectSourceAsync)의 계약으로 삼는다.
    /// PACKAGE와 PACKAGE_BODY는 별개의 타입으로 다루고, 같은 행의 다른 타입을 한 묶음으로 합치지 않는다.
    /// DBA_OBJECTS만 제공하는 타입(INDEX, SEQUENCE)은 원본 소스 조회의 지원 대상이 아니다.
    /// </summary>
    public enum OracleObjectType
    {
        Table,       // DBA_OBJECTS only; DBA_SOURCE has no rows. Source fetch unsupported.
        View,        // DBA_OBJECTS only; DBA_SOURCE has no rows. Source fetch unsupported.
        Procedure,   // DBA_SOURCE TYPE = 'PROCEDURE'
        Function,    // DBA_SOURCE TYPE = 'FUNCTION'
        /// <summary>
        /// PACKAGE and PACKAGE BODY are separate DBA_SOURCE types and must be fetched on their own.
        /// The catalog type name has a space that the member name lacks.
        /// </summary>
        Package,     // DBA_SOURCE TYPE = 'PACKAGE' (specification)
        PackageBody, // DBA_SOURCE TYPE = 'PACKAGE BODY'
        Sequence,    // DBA_OBJECTS only; DBA_SOURCE has no rows. Source fetch unsupported.
        /// <summary>
        /// Synonym and DBLink have no DBA_SOURCE rows either, so source fetch has nothing to read
        /// for them.
        /// </summary>
        Synonym,     // DBA_OBJECTS only; DBA_SOURCE has no rows.
        Trigger,     // DBA_SOURCE TYPE = 'TRIGGER'
        Index,       // DBA_OBJECTS only; DBA_SOURCE has no rows. Source fetch unsupported.
        Type,        // DBA_SOURCE TYPE = 'TYPE'
        DBLink       // DBA_OBJECTS only; DBA_SOURCE has no rows.
    }
}
