namespace MelraFen.Core.ObjectParser;

/// <summary>
/// Internal abstraction for a parsed PL/SQL source object.
/// </summary>
public class PlSqlObject
{
    public PlSqlObjectType Type { get; set; }
    public string Owner { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string SourceCode { get; set; } = string.Empty;

    /// <summary>
    /// Table accesses collected for the object as a whole.
    /// </summary>
    public List<TableAccess> TableAccesses { get; set; } = new();
    public List<ProcedureCall> ProcedureCalls { get; set; } = new();
    public List<string> Dependencies { get; set; } = new();
    public List<DynamicSqlAccess> DynamicSqlAccesses { get; set; } = new();

    /// <summary>Members of a package spec/body (functions, procedures). Empty for standalone objects.</summary>
    public List<PlSqlMember> Members { get; set; } = new();

    /// <summary>Parameters for a FUNCTION/PROCEDURE type object. Empty for PACKAGE types.</summary>
    public List<PlSqlParameter> Parameters { get; set; } = new();

    /// <summary>Package-level private declarations (variables, constants, cursors).</summary>
    public List<PlSqlDeclaration> PackageDeclarations { get; set; } = new();
}
