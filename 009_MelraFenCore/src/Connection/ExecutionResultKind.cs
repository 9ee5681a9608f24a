namespace MelraFen.Core.Connection
{
    /// <summary>실행 종류. 빠진 값을 '성공'으로 치지 않는다.</summary>
    public enum ExecutionResultKind { Unknown, Rows, NonQuery, Error }
}
