using System;

namespace MelraFen.Core.Grid;

/// <summary>
/// Export 실패 분류 — 저장 예외를 <see cref="ExportFailureKind"/>로 분류한다.
/// 연결/DB 상태는 <b>변경하지 않는다</b>.
///
/// 순서: 권한(거절) → 경로(대상 없음) → 잠금(공유/잠금 위반) → 그 외.
/// </summary>
public static class ExportFailureClassifier
{
    // Win32 파일 공유 위반(32)·잠금 위반(33) — HRESULT 하위 16비트
    private const int ErrorSharingViolation = 32;
    private const int ErrorLockViolation = 33;

    /// <summary>Export 예외를 실패 종류로 분류.</summary>
    public static ExportFailureKind Classify(Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex);

        // Checked first. UnauthorizedAccessException is not an IOException.
        if (ex is UnauthorizedAccessException)
            return ExportFailureKind.Denied;

        // These types derive from IOException and must be tested before the general IOException
        // branch, or they would be classed as Locked or Unknown.
        if (ex is System.IO.FileNotFoundException
            || ex is System.IO.DirectoryNotFoundException
            || ex is System.IO.PathTooLongException
            || ex is System.IO.DriveNotFoundException)
            return ExportFailureKind.PathProblem;

        if (ex is System.IO.IOException)
        {
            // 파일 공유/잠금 위반 — 다른 프로세스가 대상 파일을 연 상태(Excel 등)
            var win32 = ex.HResult & 0xFFFF;
            // Example: HResult 0x80070020 & 0xFFFF is 0x20, which is 32, giving Locked.
            if (win32 is ErrorSharingViolation or ErrorLockViolation)
                return ExportFailureKind.Locked;

            // 그 외 IO 오류
            return ExportFailureKind.Unknown;
        }

        // IO에 속하지 않는 예외
        return ExportFailureKind.Unknown;
    }
}
