using MelraFen.Core.Grid;

namespace MelraFen.UI.Services;

/// <summary>
/// 파일 내보내기 한 번 — 쓰기를 실행하고, 실패하면 예외를 <see cref="ExportFailureClassifier"/> 로 분류해
/// <see cref="ExportFailure"/> 로 넘긴다(화면이 종류에 맞는 안내를 고른다). 연결·DB 상태는 건드리지 않는다.
/// </summary>
public static class ExportFileWriter
{
    /// <summary>
    /// True when <paramref name="write"/> finished; false after <paramref name="onFailure"/> was told why.
    /// </summary>
    public static bool TryWrite(string path, Action write, Action<ExportFailure> onFailure)
    {
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(onFailure);
        try
        {
            write();
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Serilog.Log.Warning(ex, "내보내기 실패: {Path}", path);
            onFailure(new ExportFailure(ExportFailureClassifier.Classify(ex), path, ex));
            return false;
        }
    }
}
