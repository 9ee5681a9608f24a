/*
 * Holds one formal parameter of a routine signature and derives two display forms of its
 * direction, a text label and an arrow glyph.
 */
namespace MelraFen.Core.ObjectParser;

/// <summary>A single formal parameter in a FUNCTION or PROCEDURE signature.</summary>
public class PlSqlParameter
{
    public string Name         { get; set; } = string.Empty;
    public ParameterDirection Direction { get; set; } = ParameterDirection.In;
    public string DataType     { get; set; } = string.Empty;
    public string DefaultValue { get; set; } = string.Empty;
    public int LineNumber      { get; set; }

    /// <summary>
    /// Any direction other than Out or InOut, including the default In, yields "IN"; DirectionArrow
    /// below uses the same fallback.
    /// </summary>
    public string DirectionLabel => Direction switch
    {
        ParameterDirection.Out   => "OUT",
        ParameterDirection.InOut => "IN OUT",
        _                        => "IN"
    };

    public string DirectionArrow => Direction switch
    {
        ParameterDirection.Out   => "◄",
        ParameterDirection.InOut => "◄►",
        _                        => "►"
    };
}
