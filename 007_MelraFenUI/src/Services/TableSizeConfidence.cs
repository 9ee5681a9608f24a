/*
 * How reliable a table size is: unknown, estimated or measured.
 */
namespace MelraFen.UI.Services;

public enum TableSizeConfidence
{
    Unknown,
    Estimated,
    Measured
}
