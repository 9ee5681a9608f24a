/*
 * Holds one constraint row and maps its one-letter type code to a label.
 */
namespace MelraFen.UI.Views;

public record ConstraintRow(string ConstraintName, string Type, string Columns, string RefTable)
{
    public string TypeLabel => Type switch { "P" => "PK", "U" => "UNIQUE", "R" => "FK", "C" => "CHECK", _ => Type };
}
