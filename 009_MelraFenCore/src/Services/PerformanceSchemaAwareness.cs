namespace MelraFen.Core.Services;

/// <summary>Snapshot of an Oracle session.</summary>
public record SessionInfo(
    string Sid,
    string Username,
    string Status,
    string Program,
    string SqlId,
    string WaitEvent);

/// <summary>Tablespace space-usage snapshot.</summary>
public record TablespaceInfo(
    string Name,
    double TotalMb,
    double UsedMb,
    double UsePct,
    double FreeMb);

/// <summary>Top-SQL entry.</summary>
public record TopSqlInfo(
    string SqlId,
    long Executions,
    double CpuSec,
    double ElapsedSec,
    string SqlText);

/// <summary>Detailed session info.</summary>
public record SessionDetail(
    string Sid,
    string Serial,
    string Username,
    string Status,
    string OsUser,
    string Machine,
    string Program,
    string SqlText);

/// <summary>Active SQL entry.</summary>
public record ActiveSqlInfo(
    string SqlId,
    string Sid,
    string Username,
    string Status,
    string WaitEvent,
    double CpuSec,
    double ElapsedSec,
    long BufferGets,
    long DiskReads,
    string SqlText);
