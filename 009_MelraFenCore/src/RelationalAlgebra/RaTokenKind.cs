namespace MelraFen.Core.RelationalAlgebra
{
    /// <summary>
    /// 렉서 토큰 종류. QuotedName은 큰따옴표 식별자, Symbol은 단일 문자 기호다.
    /// String은 작은따옴표 리터럴로 내용(원본 그대로)을 값에 둔다.
    /// </summary>
    public enum RaTokenKind
    {
        /// <summary>
        /// Word covers both keywords and unquoted identifiers.
        /// </summary>
        Word,
        Number,
        String,
        QuotedName,
        Symbol
    }
}
