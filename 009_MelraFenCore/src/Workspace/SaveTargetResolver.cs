namespace MelraFen.Core.Workspace;

/// <summary>
/// 저장(Ctrl+S) 한 번의 사정 — 탭이 이어진 작업, 문서함에서 고른 작업, 저장 기본값 선호.
/// </summary>
/// <param name="LinkedWorkId">탭이 이어진 작업 id(없으면 null).</param>
/// <param name="LinkedWorkName">이어진 작업의 이름(작업을 찾았을 때만).</param>
/// <param name="LinkedWorkExists">이어진 작업이 문서함에 아직 있는지.</param>
/// <param name="SelectedWorkId">문서함에서 고른 작업 id(폴더를 골랐거나 아무것도 안 골랐으면 null).</param>
/// <param name="SelectedWorkName">고른 작업의 이름.</param>
/// <param name="Preference">저장 기본값 선호.</param>
public sealed record SaveContext(
    string? LinkedWorkId,
    string? LinkedWorkName,
    bool LinkedWorkExists,
    string? SelectedWorkId,
    string? SelectedWorkName,
    SaveDefaultPreference Preference);

/// <summary>
/// 저장 경로 — 어디에(<see cref="Kind"/>) 저장할지와, 작업에 저장한다면 어느 작업인지.
/// 작업 id 가 없으면 새 작업을 만든다는 뜻이다.
/// </summary>
public sealed record SaveRoute(SaveTargetKind Kind, string? WorkId, string? WorkName);

/// <summary>저장 사정에서 저장 경로를 정한다 — 화면 없이 규칙만.</summary>
public static class SaveTargetResolver
{
    /// <summary>
    /// 대상 작업은 이어진 작업이 있으면 그것, 없으면 고른 작업, 둘 다 없으면 새 작업이다.
    /// 종류는 선호를 따르되, 탭이 이어졌던 작업이 사라졌으면 선호와 상관없이 묻는다(조용히 새 작업이나 파일로 가지 않게).
    /// </summary>
    public static SaveRoute Resolve(SaveContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        string? workId = null;
        string? workName = null;
        if (context.LinkedWorkExists && !string.IsNullOrWhiteSpace(context.LinkedWorkId))
        {
            workId = context.LinkedWorkId;
            workName = context.LinkedWorkName;
        }
        else if (!string.IsNullOrWhiteSpace(context.SelectedWorkId))
        {
            workId = context.SelectedWorkId;
            workName = context.SelectedWorkName;
        }

        bool linkBroken = !string.IsNullOrWhiteSpace(context.LinkedWorkId) && !context.LinkedWorkExists;
        var kind = linkBroken
            ? SaveTargetKind.Ask
            : context.Preference switch
            {
                SaveDefaultPreference.AlwaysWorkspace => SaveTargetKind.Work,
                SaveDefaultPreference.AlwaysFile => SaveTargetKind.File,
                _ => SaveTargetKind.Ask,
            };
        return new SaveRoute(kind, workId, workName);
    }
}

/// <summary>
/// 저장 기본값 선호를 설정 글자로 읽고 쓴다. 설정 글자는 "AskEveryTime" · "Workspace" · "File".
/// </summary>
public static class SaveDefaultPreferences
{
    private const string AskValue = "AskEveryTime";
    private const string WorkspaceValue = "Workspace";
    private const string FileValue = "File";

    /// <summary>
    /// 설정 글자를 선호로 읽는다(대소문자 무시). 비었으면 묻기(알아들음), 모르는 글자면 묻기로 돌아가고
    /// <paramref name="recognized"/> 를 false 로 알린다.
    /// </summary>
    public static SaveDefaultPreference Parse(string? raw, out bool recognized)
    {
        recognized = true;
        var value = raw?.Trim();
        if (string.IsNullOrEmpty(value))
            return SaveDefaultPreference.Ask;
        if (string.Equals(value, AskValue, StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, nameof(SaveDefaultPreference.Ask), StringComparison.OrdinalIgnoreCase))
            return SaveDefaultPreference.Ask;
        if (string.Equals(value, WorkspaceValue, StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, nameof(SaveDefaultPreference.AlwaysWorkspace), StringComparison.OrdinalIgnoreCase))
            return SaveDefaultPreference.AlwaysWorkspace;
        if (string.Equals(value, FileValue, StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, nameof(SaveDefaultPreference.AlwaysFile), StringComparison.OrdinalIgnoreCase))
            return SaveDefaultPreference.AlwaysFile;
        recognized = false;
        return SaveDefaultPreference.Ask;
    }

    /// <summary>선호를 설정 글자로 쓴다 — <see cref="Parse"/> 가 다시 읽을 수 있는 글자다.</summary>
    public static string ToStorageValue(SaveDefaultPreference preference) => preference switch
    {
        SaveDefaultPreference.AlwaysWorkspace => WorkspaceValue,
        SaveDefaultPreference.AlwaysFile => FileValue,
        _ => AskValue,
    };
}
