/*
 * Record naming a table column with its data type, detected kind, confidence and sample values.
 */
using System.Data.Common;

namespace MelraFen.Core.Services;

public record SensitiveColumn(string TableName, string ColumnName, string DataType,
    DetectedKind Kind, double Confidence,
    IReadOnlyList<string> SampleValues);
