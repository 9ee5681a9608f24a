using MelraFen.Core.SqlAnalysis;

namespace MelraFen.Core.Services;

/// <summary>
/// The enabled state lives in this instance, so each instance guards independently.
/// </summary>
public class ProdGuardService : IProdGuardService
{
    private bool _enabled = false;
    private string _connectionName = string.Empty;

    public bool IsEnabled => _enabled;

    public void Enable(string connectionName)
    {
        _enabled = true;
        _connectionName = connectionName;
    }

    public void Disable()
    {
        _enabled = false;
        _connectionName = string.Empty;
    }

    public bool IsDangerousSql(string sql)
    {
        if (!_enabled) return false;
        // Only warnings marked IsBlocking count as dangerous. Non-blocking warnings still pass.
        return DangerSqlDetector.Analyze(sql).Any(w => w.IsBlocking);
    }

    // - Guard가 꺼져 있으면 확인 없이 통과한다.
    // - Guard가 켜져 있으면 위험 SQL이 아닐 때만 통과하고, 위험 SQL은 여기서 자동 확정하지 않고 거부한다.
    public bool ConfirmExecution(string sql)
    {
        if (!_enabled) return true;
        return !IsDangerousSql(sql);
    }
}
