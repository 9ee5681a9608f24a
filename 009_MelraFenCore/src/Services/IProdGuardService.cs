/*
 * Holds an enabled flag that is set per connection name, plus two synchronous checks on SQL text.
 */
namespace MelraFen.Core.Services;

public interface IProdGuardService
{
    bool IsEnabled { get; }
    void Enable(string connectionName);
    void Disable();
    bool IsDangerousSql(string sql);
    bool ConfirmExecution(string sql);
}
