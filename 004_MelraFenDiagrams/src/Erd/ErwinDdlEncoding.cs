namespace MelraFen.Diagrams.Erd;

public enum ErwinDdlEncoding
{
    /// <summary>KS X 1001 / Windows-949.</summary>
    Cp949 = 0,
    /// <summary>
    /// Implicit values continue from Cp949, giving Ascii 1 and Utf8 2.
    /// </summary>
    Ascii,
    Utf8
}
