namespace MelraFen.Core.ObjectParser;

/// <summary>A variable, constant, cursor, or type declared in a package body or member block.</summary>
public class PlSqlDeclaration
{
    /// <summary>Variable/constant name, cursor name, or type name.</summary>
    public string Name      { get; set; } = string.Empty;
    /// <summary>
    /// New declarations default to Variable until a kind is set.
    /// </summary>
    public PlSqlDeclKind Kind { get; set; } = PlSqlDeclKind.Variable;
    /// <summary>Declared data type before DEFAULT/:=. For cursors: contained RECORD or %ROWTYPE hint.</summary>
    public string DataType  { get; set; } = string.Empty;
    public int LineNumber   { get; set; }
}
