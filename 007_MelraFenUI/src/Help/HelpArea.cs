/*
 * Three help areas: general topics, tuning and PL/SQL.
 */
namespace MelraFen.UI.Help;

public enum HelpArea
{
    General,
    Tuning,
    Plsql
}
