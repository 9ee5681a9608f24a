namespace MelraFen.Core.RelationalAlgebra
{
    /// <summary>
    /// 집합 연산 종류. UnionAll은 중복을 보존하는 합집합, Minus는 차집합이다.
    /// </summary>
    public enum RaSetOpKind
    {
        Union,
        UnionAll,
        Intersect,
        /// <summary>
        /// Minus is Oracle's name for set difference.
        /// </summary>
        Minus
    }
}
