/*
 * Holds AppCommand entries that can be listed, added one at a time, and searched by query text.
 */
namespace MelraFen.Core.Services;

public interface ICommandHubService
{
    IReadOnlyList<AppCommand> GetCommands();
    void RegisterCommand(AppCommand command);

    IReadOnlyList<AppCommand> Search(string query);
}
