namespace MelraFen.Core.Capabilities {
    /// <summary>화면·기능 식별자. 묶음 단위는 이 값들의 집합이다.</summary>
    public enum AppFeature {
        /// <summary>
        /// Members have no explicit values except None. Inserting a member in the middle shifts the
        /// numbers of every member after it, and any stored integer would then point at a different
        /// feature.
        /// </summary>
        None = 0,
        MonitorSession,
        MonitorLock,
        MonitorTablespace,
        DbHeartbeat,
        SessionControl,
        AwrViewer,
        PlanDiff,
        WaitRadar,
        TuneAdvisor,
        AlertStream,
        BindSpy,
        LineProfiler,
        EnvRadar,
        ContextDdl,
        QuickSearchDdl,
        /// <summary>테이블 디자이너 패널(창이 아니라 인접 패널).</summary>
        DesignerPanel,
        DiagramTableInOut,
        DiagramDependency,
        DdlHarvest,
        DdlSnapshot,
        CompilePlSql,
        RecompileChain,
        StatManager,
        /// <summary>테이블 생성 화면(테이블 목록 툴바). CREATE TABLE 권한 등으로 게이트한다.</summary>
        CreateTable,
        /// <summary>객체 생성 화면(객체 탐색기 트리 노드).</summary>
        ObjectForge,
    }
}
