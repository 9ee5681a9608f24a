/*
 * Builds the cached help HTML for one language in the local help folder. EnsureHtmlAsync first
 * copies every image named by the help topics out of the embedded application resources into the
 * image folder, using the same language, Korean, base-name fallback order as HelpImageSelector. It
 * then renders the HTML and hashes it together with the image hashes. A JSON cache file keyed by
 * language stores the last hash written, so the HTML is rewritten only when that hash changes or
 * the file is missing.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Resources;

namespace MelraFen.UI.Help;

internal static class HelpPdfBuilder
{
    private const string ResourcePrefix =
        "pack://application:,,,/MelraFen.UI;component/Resources/Help/";

    /// <summary>
    /// Serializes the read-modify-write of the shared cache file, which holds the entries for every
    /// language.
    /// </summary>
    private static readonly object _cacheLock = new();

    internal static async Task EnsureHtmlAsync(string lang, CancellationToken ct)
    {
        var code = HelpPdfPaths.Normalize(lang);
        HelpPdfPaths.EnsureFolders();

        // Images are extracted on every call, even when the HTML turns out to be current, so a
        // deleted or altered image file is restored.
        var (hashes, resolvedNames) = ExtractImages(code, ct);

        var html = HelpHtmlTemplate.Build(code, resolvedNames);
        var contentHash = ComputeContentHash(code, html, hashes);
        // A cache hit is not enough on its own; if the HTML file no longer exists, it is written
        // again.
        if (CacheMatches(code, contentHash) && File.Exists(HelpPdfPaths.HtmlPath(code)))
            return;

        await File.WriteAllTextAsync(
            HelpPdfPaths.HtmlPath(code),
            html,
            new UTF8Encoding(false),
            ct).ConfigureAwait(true);
        UpdateCache(code, contentHash);
    }

    private static ImageExtractionResult ExtractImages(string lang, CancellationToken ct)
    {
        // Deduplicated and sorted case-insensitively, so each image is resolved once per call and
        // in a stable order.
        var allFiles = HelpCatalog.Topics
            .SelectMany(t => t.ImageFiles)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var resolvedNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var baseFile in allFiles)
        {
            ct.ThrowIfCancellationRequested();

            var langCandidate = HelpImageSelector.WithLanguage(baseFile, lang);
            var koCandidate = HelpImageSelector.WithLanguage(baseFile, "ko");

            string resolvedName = langCandidate;
            var bytes = ReadResourceBytes(langCandidate);
            if (bytes == null)
            {
                resolvedName = koCandidate;
                bytes = ReadResourceBytes(koCandidate);
            }
            if (bytes == null)
            {
                resolvedName = baseFile;
                bytes = ReadResourceBytes(baseFile);
            }
            // An image that is missing in all three forms is skipped and gets no entry in either
            // dictionary.
            if (bytes == null)
                continue;

            resolvedNames[baseFile] = resolvedName;
            var newHash = Sha256Hex(bytes);
            // Keyed by the resolved name, so switching from a fallback image to a
            // language-specific one changes the content hash.
            hashes[resolvedName] = newHash;
            var outPath = Path.Combine(HelpPdfPaths.ImgFolder, resolvedName);
            // Rewrites the output file only when it is absent or its bytes hash differently.
            if (!File.Exists(outPath) || !string.Equals(
                Sha256Hex(File.ReadAllBytes(outPath)),
                newHash,
                StringComparison.OrdinalIgnoreCase))
            {
                File.WriteAllBytes(outPath, bytes);
            }
        }

        return new ImageExtractionResult(hashes, resolvedNames);
    }

    private static byte[]? ReadResourceBytes(string file)
    {
        try
        {
            var uri = new Uri(ResourcePrefix + file, UriKind.Absolute);
            var info = Application.GetResourceStream(uri);
            if (info?.Stream == null)
                return null;
            using var src = info.Stream;
            using var ms = new MemoryStream();
            src.CopyTo(ms);
            return ms.ToArray();
        }
        catch
        {
            // Any failure to build the URI or open the resource counts as not found, which lets
            // the caller try the next fallback.
            return null;
        }
    }

    private static string ComputeContentHash(
        string lang,
        string html,
        IReadOnlyDictionary<string, string> imageHashes)
    {
        var sb = new StringBuilder();
        // Everything that affects the output feeds the hash: app version, the template marker,
        // language, topic count, the sorted name:hash pairs and the HTML, so a change to any of
        // them invalidates the cached entry.
        sb.Append(AppVersion()).Append('\n');
        sb.Append("tpl").Append(10).Append('\n');
        sb.Append(lang).Append('\n');
        sb.Append(HelpCatalog.Topics.Count).Append('\n');
        foreach (var kvp in imageHashes.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            sb.Append(kvp.Key).Append(':').Append(kvp.Value).Append(';');
        sb.Append('\n');
        sb.Append(html);
        return Sha256Hex(Encoding.UTF8.GetBytes(sb.ToString()));
    }

    private static string AppVersion() =>
        typeof(HelpPdfPaths).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

    private static bool CacheMatches(string lang, string contentHash)
    {
        lock (_cacheLock)
        {
            var map = ReadCache();
            // Compares the stored and new lowercase hex hashes by exact string equality.
            return map.TryGetValue(lang, out var entry) && entry.Hash == contentHash;
        }
    }

    private static void UpdateCache(string lang, string contentHash)
    {
        lock (_cacheLock)
        {
            var map = ReadCache();
            map[lang] = new CacheEntry
            {
                Hash = contentHash,
                App = AppVersion(),
                Ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            };
            WriteCache(map);
        }
    }

    private static Dictionary<string, CacheEntry> ReadCache()
    {
        try
        {
            if (File.Exists(HelpPdfPaths.CacheFilePath))
            {
                var json = File.ReadAllText(HelpPdfPaths.CacheFilePath);
                var parsed = JsonSerializer.Deserialize<Dictionary<string, CacheEntry>>(json);
                if (parsed != null)
                    return parsed;
            }
        }
        catch
        {
        }

        // A missing, unreadable or unparsable cache file yields an empty map, which forces the
        // HTML to be rewritten.
        return new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
    }

    private static void WriteCache(Dictionary<string, CacheEntry> map)
    {
        try
        {
            var json = JsonSerializer.Serialize(map, new JsonSerializerOptions { WriteIndented = true });
            // Writes a temporary file, then replaces the real one; errors are swallowed, so the
            // next call misses the cache and regenerates.
            var tmp = HelpPdfPaths.CacheFilePath + ".tmp";
            File.WriteAllText(tmp, json, new UTF8Encoding(false));
            if (File.Exists(HelpPdfPaths.CacheFilePath))
                File.Delete(HelpPdfPaths.CacheFilePath);
            File.Move(tmp, HelpPdfPaths.CacheFilePath);
        }
        catch
        {
        }
    }

    private static string Sha256Hex(byte[] bytes)
    {
        var hash = SHA256.HashData(bytes);
        var sb = new StringBuilder(hash.Length * 2);
        foreach (var b in hash)
            sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    private sealed record ImageExtractionResult(
        IReadOnlyDictionary<string, string> Hashes,
        IReadOnlyDictionary<string, string> ResolvedNames);

    private sealed class CacheEntry
    {
        public string Hash { get; set; } = string.Empty;

        public string App { get; set; } = string.Empty;

        public string Ts { get; set; } = string.Empty;
    }
}
