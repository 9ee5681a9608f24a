namespace MelraFen.Core.Workspace;

/// <summary>
/// 저장(Ctrl+S) 한 번에 필요한 사실들.
/// </summary>
/// <param name="LinkedWorkId">편집 중인 탭이 열려 온 사용자 작업의 Id. 작업에서 열지 않았으면 null.</param>
/// <param name="LinkedWorkName">그 작업의 이름. 작업이 없어졌으면 null.</param>
/// <param name="LinkedWorkExists">그 작업이 아직 사용자 작업 트리에 있는지.</param>
/// <param name="SelectedWorkId">트리에서 고른 작업의 Id(폴더를 골랐거나 아무것도 안 골랐으면 null).</param>
/// <param name="SelectedWorkName">트리에서 고른 작업의 이름.</param>
/// <param name="Preference">설정의 저장 기본값.</param>
public sealed record SaveContext(
    string? LinkedWorkId,
    string? LinkedWorkName,
    bool LinkedWorkExists,
    string? SelectedWorkId,
    string? SelectedWorkName,
    SaveDefaultPreference Preference);

/// <summary>
/// 저장할 곳. <see cref="SaveTargetKind.Work"/> 이면 <see cref="WorkId"/> 의 작업에 — Id 가 null 이면 새 작업을 만든다.
/// <see cref="SaveTargetKind.Ask"/> 이면 사용자에게 묻고, 답이 Kind 만 바꾼다(작업 칸은 그대로).
/// </summary>
public sealed record SaveRoute(SaveTargetKind Kind, string? WorkId, string? WorkName);

/// <summary>
/// 저장할 곳 정하기. 탭이 열려 온 작업이 아직 있으면 그 작업에 바로 저장한다(물을 필요가 없다).
/// 그 밖에는 설정의 기본값을 따르고, 작업에 저장할 때의 대상은 트리에서 고른 작업(없으면 새 작업)이다.
/// </summary>
public static class SaveTargetResolver
{
    public static SaveRoute Resolve(SaveContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        if (context.LinkedWorkExists && !string.IsNullOrWhiteSpace(context.LinkedWorkId))
            return new SaveRoute(SaveTargetKind.Work, context.LinkedWorkId, context.LinkedWorkName);

        var kind = context.Preference switch
        {
            SaveDefaultPreference.AlwaysWorkspace => SaveTargetKind.Work,
            SaveDefaultPreference.AlwaysFile => SaveTargetKind.File,
            _ => SaveTargetKind.Ask,
        };
        return new SaveRoute(kind, context.SelectedWorkId, context.SelectedWorkName);
    }
}

/// <summary>
/// 저장 기본값의 설정 파일 표기("AskEveryTime" / "Workspace" / "File" — 설정 창 라디오 단추의 Tag 와 같다)와
/// <see cref="SaveDefaultPreference"/> 사이의 변환.
/// </summary>
public static class SaveDefaultPreferences
{
    public const string AskEveryTimeValue = "AskEveryTime";
    public const string WorkspaceValue = "Workspace";
    public const string FileValue = "File";

    /// <summary>
    /// 설정 값을 읽는다. 대소문자는 가리지 않고, 열거형 이름(Ask/AlwaysWorkspace/AlwaysFile)도 받는다.
    /// 모르는 값·빈 값은 <paramref name="recognized"/>=false 와 함께 '매번 묻기'를 돌려준다.
    /// </summary>
    public static SaveDefaultPreference Parse(string? stored, out bool recognized)
    {
        recognized = true;
        switch (stored?.Trim().ToUpperInvariant())
        {
            case "ASKEVERYTIME":
            case "ASK":
                return SaveDefaultPreference.Ask;
            case "WORKSPACE":
            case "ALWAYSWORKSPACE":
                return SaveDefaultPreference.AlwaysWorkspace;
            case "FILE":
            case "ALWAYSFILE":
                return SaveDefaultPreference.AlwaysFile;
            default:
                recognized = false;
                return SaveDefaultPreference.Ask;
        }
    }

    /// <summary>설정 파일에 쓰는 표기.</summary>
    public static string ToStorageValue(SaveDefaultPreference preference) => preference switch
    {
        SaveDefaultPreference.AlwaysWorkspace => WorkspaceValue,
        SaveDefaultPreference.AlwaysFile => FileValue,
        _ => AskEveryTimeValue,
    };
}
