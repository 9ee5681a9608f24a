namespace MelraFen.Diagrams.Export;

/// <summary>PlantUML 으로 내보낸 결과와 그림이 담기기 전에 접힌 군집·끊긴 순환·묶인 간선 수.</summary>
public sealed class PlantUmlExportResult
{
    /// <summary>클래스로 옮긴 상자 수.</summary>
    public int NodeCount { get; init; }

    /// <summary>그리는 법이 정해진 간선 수.</summary>
    public int EdgeCount { get; init; }

    /// <summary><c>folder</c> 로 접힌 군집 수.</summary>
    public int ClusterCount { get; init; }

    /// <summary>군집에 넣어 접힌 상자 수.</summary>
    public int ClusteredNodeCount { get; init; }

    /// <summary>순환을 이루던 뒤집힌 간선 수 — 가리키는 쪽이 원래와 반대가 됩니다.</summary>
    public int CycleEdgeCount { get; init; }

    /// <summary>한 줄로 묶인 간선 수.</summary>
    public int BundledEdgeCount { get; init; }

    /// <summary>그림을 펼쳐 보이기 전 간선 교차 수.</summary>
    public int CrossingsBefore { get; init; }

    /// <summary>배치를 마친 뒤 간선 교차 수.</summary>
    public int CrossingsAfter { get; init; }

    /// <summary>PlantUML 코드 — @startuml ~ @enduml.</summary>
    public string Source { get; init; } = string.Empty;
}
