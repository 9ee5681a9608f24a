namespace MelraFen.Core.Models
{
    /// <summary>
    /// 로그인 방식 선택지.
    /// Sysdba·Sysoper는 Normal 연결에 접속 모드를 얹어 수행한다(설계 문서 §6.3.1·§6.3.6).
    /// </summary>
    public enum ConnectionMode
    {
        Normal,
        /// <summary>
        /// Sysdba and Sysoper are not separate connection types. They add a privilege mode to a
        /// Normal connection.
        /// </summary>
        Sysdba,
        Sysoper
    }
}
