/*
 * Translates SQL text into a TranslationResult in one cancellable call.
 */
namespace MelraFen.Core.Services;

public interface ISqlTranslatorService
{
    Task<TranslationResult> TranslateAsync(string sql, CancellationToken ct = default);
}
