namespace MelraFen.Core.RelationalAlgebra
{
    /// <summary>
    /// 보수성 등급. 숫자가 클수록 공격적이다.
    /// Moderate는 Conservative의 상위집합이고 Strong은 Moderate를 다시 포함한다.
    /// </summary>
    public enum RaStrength
    {
        /// <summary>
        /// The value order matters: a larger value allows every rewrite that a smaller one allows.
        /// </summary>
        Conservative,
        Moderate,
        Strong
    }
}
