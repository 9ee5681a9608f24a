namespace MelraFen.Core.Ui;

/// <summary>폰트 축: UI 글꼴과 코드 글꼴.</summary>
public enum FontAxis { Ui, Code }

/// <summary>폰트 목록 그룹.</summary>
public enum FontListGroup { Recommended, ScriptOk, All, Monospace, Other }

/// <summary>폰트 태그.</summary>
public enum FontListTag { Symbol, NoScript, Monospace }

/// <summary>폰트 조정 이유.</summary>
public enum FontAdjustReason
{
    /// <summary>섹션 없음.</summary>
    MissingSection = 0,

    /// <summary>범위 벗어남.</summary>
    OutOfRange = 1,

    /// <summary>숫자 아님.</summary>
    NotANumber = 2,

    /// <summary>알 수 없는 폰트.</summary>
    UnknownFont = 3,

    /// <summary>고정폭 아님.</summary>
    NotMonospaced = 4,

    /// <summary>스크립트 글리프 누락.</summary>
    MissingScriptGlyph = 5,

    /// <summary>심볼 폰트.</summary>
    SymbolFont = 6
}

/// <summary>
/// 폰트 카탈로그: 설치된 폰트 목록.
/// </summary>
public interface IInstalledFontCatalog
{
    /// <summary>설치된 폰트 목록.</summary>
    IReadOnlyList<InstalledFont> List();
}

