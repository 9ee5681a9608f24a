/*
 * Query tab languages: plain SQL or PL/SQL.
 */
namespace MelraFen.UI.ViewModels;

public enum QueryTabType
{
    SQL,
    PLSQL
}
