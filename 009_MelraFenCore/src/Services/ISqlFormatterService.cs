/*
 * Declares two synchronous string-to-string SQL text transforms with no cancellation.
 */
namespace MelraFen.Core.Services;

public interface ISqlFormatterService
{
    string Format(string sql);
    string Minify(string sql);
}
