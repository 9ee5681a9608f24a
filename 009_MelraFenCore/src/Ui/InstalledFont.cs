namespace MelraFen.Core.Ui;

/// <summary>확정 요소 Yes/No/Unknown 3값.</summary>
public enum Tri
{
    /// <summary>
    /// The resolver treats Unknown as a pass. Only No triggers a script or monospace warning.
    /// </summary>
    Unknown = 0,
    No = 1,
    Yes = 2,
}

/// <summary>★ 설치 글꼴 항목 — 글꼴 관리 요소의 단일 입력.</summary>
public sealed record InstalledFont(
    string FamilyName,
    string DisplayName,
    Tri IsMonospaced,
    Tri HasHangul,
    Tri HasKana,
    Tri HasLatin,
    bool IsSymbolFont);
