/*
 * Plain data records for parse results: a table access with its kind and line, a routine call, a
 * dynamic SQL site with its own list of table accesses, and a package member that carries its own
 * parameters, local declarations, table accesses and calls. Only FullName and MemberType compute
 * anything.
 */
namespace MelraFen.Core.ObjectParser;

public class TableAccess
{
    public string TableName { get; set; } = string.Empty;
    public TableAccessType AccessType { get; set; }
    public int LineNumber { get; set; }
    public bool IsDynamic { get; set; }
    public string SqlFragment { get; set; } = string.Empty;
}

public class ProcedureCall
{
    public string PackageName { get; set; } = string.Empty;
    public string ProcedureName { get; set; } = string.Empty;
    public int LineNumber { get; set; }

    /// <summary>
    /// A null or empty PackageName leaves the name bare, e.g. ProcedureName "LOG_ERR" with
    /// PackageName "" gives "LOG_ERR", while PackageName "PKG_A" gives "PKG_A.LOG_ERR".
    /// </summary>
    public string FullName => string.IsNullOrEmpty(PackageName) ? ProcedureName : $"{PackageName}.{ProcedureName}";
}

public class DynamicSqlAccess
{
    public DynamicSqlType DynType { get; set; }
    public string SqlFragment { get; set; } = string.Empty;
    public int LineNumber { get; set; }
    public bool IsLiteral { get; set; }
    public List<TableAccess> InferredAccesses { get; set; } = new();
}

/// <summary>A member (function or procedure) declared in a package spec or defined in a package body.</summary>
public class PlSqlMember
{
    public string Name { get; set; } = string.Empty;
    public bool IsFunction { get; set; }
    public string ReturnType { get; set; } = string.Empty;
    public int LineNumber { get; set; }
    public bool IsPublic { get; set; }
    /// <summary>
    /// Computed from IsFunction on every read, so it always agrees with that flag and cannot be set
    /// separately.
    /// </summary>
    public string MemberType => IsFunction ? "FUNCTION" : "PROCEDURE";
    /// <summary>Ordered list of parameters for this member.</summary>
    public List<PlSqlParameter> Parameters { get; set; } = new();
    /// <summary>Variables/constants/cursors/types declared in this member's execution block (not package-level).</summary>
    public List<PlSqlDeclaration> LocalDeclarations { get; set; } = new();
    public List<TableAccess> TableAccesses { get; set; } = new();
    public List<ProcedureCall> ProcedureCalls { get; set; } = new();
}
