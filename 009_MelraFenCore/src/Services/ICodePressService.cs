/*
 * Declares two synchronous SQL text operations: one returns a CodePressResult, the other a string.
 */
namespace MelraFen.Core.Services;

public interface ICodePressService
{
    CodePressResult Compress(string sql);
    string Beautify(string sql);
}
