namespace MelraFen.Core.Services
{
    /// <summary>접속 환경 라벨(항목 9).</summary>
    public enum ConnectEnvironment { Dev, Stg, Prd, Custom }
}
