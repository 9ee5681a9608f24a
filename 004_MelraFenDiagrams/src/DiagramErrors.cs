/*
 * Declares diagram kinds, the two output notations and swimlane axes; unset values default to
 * TableIo, Mermaid and Unit.
 */
namespace MelraFen.Diagrams;

public enum DiagramKind
{
    TableIo,
    CallGraph,
    Activity,
    Swimlane,
    Sequence,
    DfdContext,
    DfdLevel1,
    Component,
    Erd,
    State,
    ColumnIo
}

public enum DiagramNotation
{
    Mermaid,
    PlantUml
}

public enum SwimlaneAxis
{
    Unit,
    Depth,
    Data,
    Exception
}
