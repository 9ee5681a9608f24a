using System.IO;
using MelraFen.Diagrams.Erd;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Report;

/// <summary>
/// ERD 내보내기 한 건의 결과. 실패는 <see cref="Reason"/> 에 무엇을 바꿔 또 시도할지를,
/// 되는 건 <see cref="Notes"/> 에 남는다. <see cref="Bytes"/> 는 쓰인 크기.
/// </summary>
public sealed record ErdFileResult(bool Ok, long Bytes, string? Reason, IReadOnlyList<string> Notes)
{
    /// <summary>내보내지 않았거나 못 했다 — 사유를 함께 남긴다.</summary>
    public static ErdFileResult Fail(string reason) => new(false, 0, reason, Array.Empty<string>());
}

/// <summary>
/// ERD 내보내기의 파일 쓰기 한 겹.
///
/// 글·바이트 내용을 파일로 쓰고, 디스크에 실제로 쓰인 크기를 맞춰 본다.
/// </summary>
public static class ErdExportFiles
{
    public static ErdFileResult SaveText(string path, string text)
    {
        // 빈 파일은 성공으로 치지 않는다 (쓸 내용이 없는 건 실패다).
        if (string.IsNullOrWhiteSpace(text))
            return ErdFileResult.Fail(L.T("Report_Erd_File_EmptyContent", "쓸 내용이 비어 있어 파일을 만들지 않았습니다."));
        // 내용에 한글이 들어가니 BOM 없는 UTF-8.
        return Write(path, new System.Text.UTF8Encoding(false).GetBytes(text));
    }

    public static ErdFileResult SaveBytes(string path, byte[] bytes)
    {
        // Null and zero-length arrays both count as empty content, matching SaveText's whitespace
        // rule.
        if (bytes == null || bytes.Length == 0)
            return ErdFileResult.Fail(L.T("Report_Erd_File_EmptyContent", "쓸 내용이 비어 있어 파일을 만들지 않았습니다."));
        return Write(path, bytes);
    }

    /// <summary>
    /// erwin DDL 저장의 결과를 같은 모양으로 겉싼다 — 성공이어도 '빠뜨리고 나온 표'는 남아야 하니
    /// 판정의 알림을 Notes 로 옮긴다.
    /// </summary>
    public static ErdFileResult FromErwin(ErwinDdlSaveResult saved, ErwinDdlPlan plan)
        => new(saved.Ok, saved.Bytes, saved.Reason,
            plan.Notices.Select(n => n.Text).ToList());

    /// <summary>
    /// 쓴 파일을 다시 확인한다 — 적어도 '없는 파일인데 성공', '빈 파일인데 성공'만은 막는다.
    /// </summary>
    public static string? Verify(string path, ErdFileResult result)
    {
        // A failed result passes its own reason through, and a null reason gets a generic message,
        // so a failure never returns null.
        if (!result.Ok) return result.Reason ?? L.T("Report_Erd_File_Unknown", "사유를 알 수 없이 실패했습니다.");
        if (!File.Exists(path)) return L.F("Report_Erd_File_Missing", "성공이라고 했지만 파일이 없습니다: {0}", path);
        if (new FileInfo(path).Length == 0)
            return L.F("Report_Erd_File_Empty", "성공이라고 했지만 파일이 비어 있습니다(0 바이트): {0}", path);
        // Null means only this: the result was Ok, the file exists and it is not empty.
        return null;
    }

    /// <summary>
    /// Shared by SaveText and SaveBytes, whose callers have already rejected empty content.
    /// </summary>
    private static ErdFileResult Write(string path, byte[] bytes)
    {
        // Only the listed exception types become a Fail result. Any other exception propagates to
        // the caller.
        try
        {
            // GetFullPath resolves a relative path against the current directory. A bare root
            // gives no directory name, so no folder is created.
            string? dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllBytes(path, bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or NotSupportedException or ArgumentException)
        {
            return ErdFileResult.Fail(L.F("Report_Erd_File_WriteFailed", "파일을 쓰지 못했습니다: {0}", ex.Message));
        }
        // 디스크에 실제로 닿았는지를 물어 맞춘다 — '성공'이 문장이 아닌 사실이 되도록.
        long written = new FileInfo(path).Length;
        // Checks the on-disk length against the buffer. For example, 1,024 bytes encoded but 0
        // read back fails even though WriteAllBytes returned normally.
        if (written != bytes.Length)
            return ErdFileResult.Fail(L.F("Report_Erd_File_SizeMismatch", "쓴 크기({0}B)가 만든 크기({1}B)와 다릅니다.", written, bytes.Length));
        return new ErdFileResult(true, written, null, Array.Empty<string>());
    }
}
