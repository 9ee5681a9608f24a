namespace MelraFen.Core.RelationalAlgebra
{
    /// <summary>
    /// 조인 종류. Cross는 조건 없는 카르테시안(FROM 목록 쉼표 조인과 CROSS JOIN), Natural은 공통 열 이름으로 짝짓는 모양이다.
    /// </summary>
    public enum RaJoinKind
    {
        /// <summary>
        /// Members have no explicit values, so adding one in the middle shifts the ordinals of
        /// every member after it.
        /// </summary>
        Inner,
        LeftOuter,
        RightOuter,
        FullOuter,
        Cross,
        /// <summary>
        /// Natural has no explicit condition. The columns it joins on are not known from the
        /// syntax.
        /// </summary>
        Natural
    }
}
