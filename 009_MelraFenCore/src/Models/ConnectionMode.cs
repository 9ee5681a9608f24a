namespace MelraFen.Core.Models
{
    /// <summary>
    /// 로그인 방식 선택지.
    /// Sysdba·Sysoper는 Normal 연결에 접속 모드를 얹어 수행한다.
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
