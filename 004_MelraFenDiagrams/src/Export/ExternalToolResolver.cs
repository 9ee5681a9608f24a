/*
 * Locates the PlantUML JAR and the Java executable from settings, environment variables, PATH or a
 * plugin folder, and reports each lookup as an ExternalToolProbe with a status, a path and the
 * source that supplied it. The discovery policy chosen at construction decides which extra places
 * are searched. PluginFolder enables a plugin directory, while DetectAndReject looks in the app's
 * Resources folder only to warn that a JAR there is ignored. The Resolve methods check only file
 * existence and extension. The Verify methods resolve first, then run the tool with -version under
 * a timeout to read a version line.
 */
using System.Diagnostics;
using System.Text;

namespace MelraFen.Diagrams.Export;

/// <summary>외부 도구(plantuml.jar, java)의 유일한 판정본입니다.</summary>
public sealed class ExternalToolResolver : IExternalToolResolver
{
    /// <summary>
    /// File and environment access go through these delegates so tests can substitute fakes.
    /// </summary>
    private readonly Func<string, bool> _fileExists;
    private readonly Func<string, string?> _env;
    private readonly string _jarPath;
    private readonly string _javaPath;
    private readonly string? _appDir;
    private readonly string? _pluginDir;

    public ExternalToolResolver(
        string? plantUmlJarPath = null,
        string? javaExePath = null,
        ExternalToolDiscoveryPolicy policy = ExternalToolDiscoveryPolicy.StrictExplicit,
        Func<string, bool>? fileExists = null,
        Func<string, string?>? env = null,
        string? appDir = null,
        string? pluginDir = null)
    {
        _fileExists = fileExists ?? File.Exists;
        _env = env ?? Environment.GetEnvironmentVariable;
        // A null setting becomes an empty string, which the Resolve methods treat as not set, the
        // same as whitespace.
        _jarPath = (plantUmlJarPath ?? string.Empty).Trim();
        _javaPath = (javaExePath ?? string.Empty).Trim();
        Policy = policy;
        // Only DetectAndReject keeps appDir, and only PluginFolder keeps a plugin directory. Under
        // StrictExplicit both stay null, so the JAR is found only through the setting or
        // PLANTUML_JAR.
        _appDir = policy == ExternalToolDiscoveryPolicy.DetectAndReject ? appDir : null;
        _pluginDir = policy == ExternalToolDiscoveryPolicy.PluginFolder
            ? pluginDir ?? DefaultPluginDir()
            : null;
    }

    public ExternalToolDiscoveryPolicy Policy { get; }

    private string? DefaultPluginDir()
    {
        // Returns null when LOCALAPPDATA is unset, which disables the plugin-folder lookup even
        // under PluginFolder.
        var local = _env("LOCALAPPDATA");
        return string.IsNullOrWhiteSpace(local)
            ? null
            : Path.Combine(local, "MelraFen", "plugins");
    }

    public static ExternalToolDiscoveryPolicy ParsePolicy(string? name, out bool recognized)
    {
        // Enum.IsDefined rejects numeric strings such as "7", which TryParse accepts even though
        // they name no member. Null or unrecognized input falls back to StrictExplicit with
        // recognized set to false.
        recognized = Enum.TryParse<ExternalToolDiscoveryPolicy>(
                         name, ignoreCase: true, out var p)
                     && Enum.IsDefined(p);
        return recognized ? p : ExternalToolDiscoveryPolicy.StrictExplicit;
    }

    public ExternalToolProbe ResolvePlantUmlJar()
    {
        // Sources are tried in this order: the explicit setting, then PLANTUML_JAR, then the
        // plugin folder. A set but missing path is reported as FileMissing and never falls back to
        // a later source.
        if (!string.IsNullOrWhiteSpace(_jarPath))
            return Judge(_jarPath, "Settings", JarLooksExecutable);

        var env = _env("PLANTUML_JAR");
        if (!string.IsNullOrWhiteSpace(env))
            return Judge(env.Trim(), "PLANTUML_JAR", JarLooksExecutable);

        if (_pluginDir is not null)
        {
            var candidate = Path.Combine(_pluginDir, "plantuml.jar");
            // The plugin candidate is judged only when it exists, so an absent plugin JAR ends in
            // NotConfigured rather than FileMissing.
            if (_fileExists(candidate))
                return Judge(candidate, "PluginFolder", JarLooksExecutable);
        }

        return NotConfiguredWithAppFolderWarning("plantuml.jar");
    }

    public ExternalToolProbe ResolveJava()
    {
        // Only an explicit Java path is checked by extension. JAVA_HOME and PATH candidates become
        // Ready on existence alone.
        if (!string.IsNullOrWhiteSpace(_javaPath))
            return Judge(_javaPath, "Settings", ExeLooksExecutable);

        var home = _env("JAVA_HOME");
        if (!string.IsNullOrWhiteSpace(home))
        {
            var candidate = Path.Combine(home.Trim(), "bin", JavaFileName);
            if (_fileExists(candidate))
                return new ExternalToolProbe(ExternalToolStatus.Ready, candidate, "JAVA_HOME");
        }

        var path = _env("PATH");
        if (!string.IsNullOrWhiteSpace(path))
        {
            // PATH entries are tried in order, and the first directory containing the Java file
            // wins. For example, with PATH "/a:/usr/bin" and java only in /usr/bin, the probe is
            // Ready with path /usr/bin/java and source "PATH".
            foreach (var dir in path.Split(Path.PathSeparator,
                         StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = Path.Combine(dir.Trim(), JavaFileName);
                if (_fileExists(candidate))
                    return new ExternalToolProbe(ExternalToolStatus.Ready, candidate, "PATH");
            }
        }

        return new ExternalToolProbe(ExternalToolStatus.NotConfigured, "", "");
    }

    private static string JavaFileName => OperatingSystem.IsWindows() ? "java.exe" : "java";

    private ExternalToolProbe Judge(string path, string source, Func<string, bool> looksExecutable)
    {
        if (!_fileExists(path))
            return new ExternalToolProbe(ExternalToolStatus.FileMissing, path, source);
        if (!looksExecutable(path))
            return new ExternalToolProbe(ExternalToolStatus.NotExecutable, path, source);
        return new ExternalToolProbe(ExternalToolStatus.Ready, path, source);
    }

    /// <summary>
    /// A JAR found in the app's Resources folder still yields NotConfigured, but with source
    /// RejectedAppFolder and a warning naming its path.
    /// </summary>
    private ExternalToolProbe NotConfiguredWithAppFolderWarning(string fileName)
    {
        if (_appDir is not null)
        {
            var inApp = Path.Combine(_appDir, "Resources", fileName);
            if (_fileExists(inApp))
                return new ExternalToolProbe(ExternalToolStatus.NotConfigured, "", "RejectedAppFolder",
                    Warning: $"앱 폴더에서 {fileName} 을(를) 찾았지만 쓰지 않습니다 — 배포물 오염입니다: {inApp}");
        }

        return new ExternalToolProbe(ExternalToolStatus.NotConfigured, "", "");
    }

    /// <summary>
    /// Only the .jar suffix is checked, case-insensitively; the file's contents are not inspected.
    /// </summary>
    private static bool JarLooksExecutable(string path)
        => path.EndsWith(".jar", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Off Windows every path passes. On Windows only .exe, .cmd and .bat suffixes pass.
    /// </summary>
    private static bool ExeLooksExecutable(string path)
        => !OperatingSystem.IsWindows()
           || path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
           || path.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
           || path.EndsWith(".bat", StringComparison.OrdinalIgnoreCase);

    public async Task<ExternalToolProbe> VerifyJavaAsync(CancellationToken ct = default)
    {
        var probe = ResolveJava();
        // A non-Ready probe is returned unchanged, so no process starts when Java was not found.
        if (probe.Status != ExternalToolStatus.Ready) return probe;

        var (ok, line) = await RunFirstLineAsync(probe.Path, ["-version"], 5000, ct)
            .ConfigureAwait(false);

        // A run that fails or prints nothing yields VersionUnknown, with the failure message or
        // the empty line in Detail.
        return ok && !string.IsNullOrWhiteSpace(line)
            ? probe with { Status = ExternalToolStatus.Ready, Version = line }
            : probe with { Status = ExternalToolStatus.VersionUnknown, Detail = line };
    }

    public async Task<ExternalToolProbe> VerifyPlantUmlJarAsync(CancellationToken ct = default)
    {
        var jar = ResolvePlantUmlJar();
        if (jar.Status != ExternalToolStatus.Ready) return jar;

        var java = ResolveJava();
        // The JAR needs Java to run. When Java is missing, the JAR probe is downgraded to
        // VersionUnknown but keeps the JAR's path and source.
        if (java.Status != ExternalToolStatus.Ready)
            return jar with { Status = ExternalToolStatus.VersionUnknown, Detail = "java 실행 파일을 찾지 못했습니다" };

        // Headless mode lets the JAR run without a display. The timeout here is 10 seconds,
        // against 5 for Java alone.
        var (ok, line) = await RunFirstLineAsync(
                java.Path,
                ["-Djava.awt.headless=true", "-jar", jar.Path, "-version"],
                10000, ct)
            .ConfigureAwait(false);

        return ok && !string.IsNullOrWhiteSpace(line)
            ? jar with { Status = ExternalToolStatus.Ready, Version = line }
            : jar with { Status = ExternalToolStatus.VersionUnknown, Detail = line };
    }

    /// <summary>stdout의 첫 줄을 읽습니다 — stdout이 비었으면 stderr(Java 버전 출력)를 씁니다. 타임아웃·오류는 숨기지 않고
    /// (false, 사유)로 돌립니다.</summary>
    private static async Task<(bool, string?)> RunFirstLineAsync(
        string exe, IEnumerable<string> args, int timeoutMs, CancellationToken ct)
    {
        try
        {
            var psi = new ProcessStartInfo(exe)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            foreach (var a in args) psi.ArgumentList.Add(a);

            using var proc = Process.Start(psi);
            if (proc is null) return (false, "프로세스를 시작하지 못했습니다");

            // The linked source cancels on either the caller's token or the timeout. The catch
            // clauses below tell the two apart by checking ct.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(timeoutMs);

            var stdout = await proc.StandardOutput.ReadToEndAsync(timeout.Token).ConfigureAwait(false);
            var stderr = await proc.StandardError.ReadToEndAsync(timeout.Token).ConfigureAwait(false);
            await proc.WaitForExitAsync(timeout.Token).ConfigureAwait(false);

            // Only the first line is kept, and Trim also strips a trailing carriage return left by
            // CRLF output.
            var line = ((string.IsNullOrWhiteSpace(stdout) ? stderr : stdout) ?? string.Empty)
                .Split('\n').FirstOrDefault()?.Trim();
            return (!string.IsNullOrWhiteSpace(line), line);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Caller cancellation propagates as an exception, while a timeout alone is reported as
            // a (false, message) result.
            throw;
        }
        catch (OperationCanceledException)
        {
            return (false, "시간이 초과됐습니다");
        }
        catch (Exception ex)
        {
            // Any other failure, such as a file that cannot be launched, is returned as the
            // exception message.
            return (false, ex.Message);
        }
    }
}
