/*
 * Holds one function entry's keys and fallback texts and resolves its category, name, description
 * and example through L.T on each read.
 */
using MelraFen.UI.Themes;

namespace MelraFen.UI.Data
{
    public record OracleFuncItem(
        string CategoryKey,
        string CategoryFallback,
        string RawName,
        string Syntax,
        string DescKey,
        string DescFallback,
        string ExampleKey = "",
        string ExampleFallback = "",
        string NameKey = ""
    )
    {
        public string Category => L.T(CategoryKey, CategoryFallback);
        /// <summary>
        /// An empty NameKey or ExampleKey skips the lookup and returns the raw or fallback text
        /// directly.
        /// </summary>
        public string Name => string.IsNullOrEmpty(NameKey) ? RawName : L.T(NameKey, RawName);
        public string Description => L.T(DescKey, DescFallback);
        public string Example => string.IsNullOrEmpty(ExampleKey) ? ExampleFallback : L.T(ExampleKey, ExampleFallback);
    }
}
