namespace MelraFen.Core.Optimization.PlSql;

/// <summary>공용 정규식 상수 — 여러 규칙·슬라이서가 같은 판정을 쓰도록 한 곳에 모은다.</summary>
public static class PlSqlPatterns
{
    /// <summary>
    /// 빈 예외 처리기 — <c>WHEN OTHERS THEN</c> 뒤에 <c>NULL;</c> 하나만 있는 것.
    /// <c>NULL</c> 은 대문자 또는 소문자로 쓴 것을 잡는다.
    /// </summary>
    public const string WhenOthersThenNull = @"EXCEPTION\s+WHEN\s+OTHERS\s+THEN\s*\n?\s*(NULL|null)\s*;";

    /// <summary><c>GOTO</c> 문.</summary>
    public const string Goto = @"\bGOTO\b";

    /// <summary>20글자 이상인 문자열 상수.</summary>
    public const string LongLiteral = @"'[^']{20,}'";

    /// <summary>디버그용 <c>DBMS_OUTPUT.PUT_LINE</c> (<c>\b</c> 경계).</summary>
    public const string DbmsOutputPutLine = @"\bDBMS_OUTPUT\.PUT_LINE\b";

    /// <summary><c>EXCEPTION … WHEN OTHERS</c>.</summary>
    public const string WhenOthers = @"EXCEPTION\s+WHEN\s+OTHERS";

    /// <summary>의도 표기 주석 — <c>-- intentional</c>/<c>-- 의도</c> 계열.</summary>
    public const string IntentionalMarker = @"--\s*(intentional|의도|의도적|deliberate)";

    /// <summary>스칼라(값) 타입 키워드.</summary>
    public static readonly string[] ScalarTypes =
    {
        "NUMBER", "INTEGER", "INT", "PLS_INTEGER", "BINARY_INTEGER", "SIMPLE_INTEGER",
        "VARCHAR2", "VARCHAR", "NVARCHAR2", "CHAR", "NCHAR", "DATE", "TIMESTAMP", "BOOLEAN",
        "FLOAT", "DOUBLE", "BINARY_DOUBLE", "BINARY_FLOAT", "RAW", "ROWID", "UROWID", "LONG",
    };
}
