using MelraFen.Core.Grid;

namespace MelraFen.UI.Services;

/// <summary>
/// 파일 내보내기가 실패한 사유.
/// </summary>
public record ExportFailure(ExportFailureKind Kind, string Path, Exception? Exception);
