using MelraFen.Core.Diagnostics;
using MelraFen.Core.Models;

namespace MelraFen.Core.Capabilities.Oracle;

/// <summary>Clasificador de errores Oracle → DbFailureKind + ObjectVerdict
/// (bipartisi). Tabla fija cerrada. ORA-00942/01031/01039/04043/01720/31603 =>
/// Absence-of-object. La familia de defecto/CAPACIDAD (ORA-00904/00907/00913/00918
/// /920/923/932/933/934/936/937/979/1008/1722/1745/1795/6550 → Defect) degrada
/// intencion sin marcar el objeto Absent. Cualquier OTRO error, o la falta de
/// codigo, clasifica como Unknown → Indeterminate.
/// Inmutable, sin estado, thread-safe.</summary>
public sealed class OracleErrorClassifier : IDbErrorClassifier
{
    private static readonly IReadOnlyDictionary<int, DbFailureKind> Table =
        new Dictionary<int, DbFailureKind>
        {
            // Absence-of-object.
            [942]   = DbFailureKind.MissingObject,   // table or view does not exist
            [1031]  = DbFailureKind.MissingObject,   // insufficient privileges
            [1039]  = DbFailureKind.MissingObject,   // insufficient privileges on underlying objects of the view
            [4043]  = DbFailureKind.MissingObject,   // object does not exist
            [1720]  = DbFailureKind.MissingObject,   // grant option does not exist
            [31603] = DbFailureKind.MissingObject,   // object not found in schema
            // Defecto / CAPACIDAD (degrada intencion, NO marca objeto Absent).
            [904]   = DbFailureKind.Defect,          // invalid identifier
            [907]   = DbFailureKind.Defect,          // missing right parenthesis
            [913]   = DbFailureKind.Defect,          // too many values
            [918]   = DbFailureKind.Defect,          // column ambiguously defined
            [920]   = DbFailureKind.Defect,          // invalid relational operator
            [923]   = DbFailureKind.Defect,          // FROM keyword not found
            [932]   = DbFailureKind.Defect,          // inconsistent datatypes
            [933]   = DbFailureKind.Defect,          // SQL command not properly ended
            [934]   = DbFailureKind.Defect,          // group function is not allowed here
            [936]   = DbFailureKind.Defect,          // missing expression
            [937]   = DbFailureKind.Defect,          // not a single-group group function
            [979]   = DbFailureKind.Defect,          // not a GROUP BY expression
            [1008]  = DbFailureKind.Defect,          // not all variables bound
            [1722]  = DbFailureKind.Defect,          // invalid number
            [1745]  = DbFailureKind.Defect,          // invalid host/bind variable name
            [1795]  = DbFailureKind.Defect,          // maximum number of expressions in a list
            [6550]  = DbFailureKind.Defect,          // PLS compilation error
        };

    public DbFailureKind Classify(int? errorCode)
    {
        if (errorCode is null) return DbFailureKind.Unknown;
        return Table.TryGetValue(errorCode.Value, out var kind)
            ? kind
            : DbFailureKind.Unknown;
    }

    /// <summary>Veredicto OBJETO dicotomico del error de sondeo. SOLO el conjunto de
    /// ausencia-demostrada concluye <see cref="ObjectVerdict.Absent"/>; la capacidad
    /// (familia de defecto) degrada INTENCION sin marcar el objeto Ausente; cualquier
    /// otro error queda Indeterminate. ANCLADO: presencia ⇒ Present.</summary>
    public ObjectVerdict ClassifyObject(QueryResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (result.IsSuccess) return ObjectVerdict.Present;
        return ToVerdict(Classify(result.ErrorCode));
    }

    private static ObjectVerdict ToVerdict(DbFailureKind kind) => kind switch
    {
        DbFailureKind.None => ObjectVerdict.Present,
        DbFailureKind.MissingObject => ObjectVerdict.Absent,   // demostrado por el motor
        DbFailureKind.Defect => ObjectVerdict.Defect,          // capacidad ≠ ausencia
        _ => ObjectVerdict.Indeterminate,
    };
}
