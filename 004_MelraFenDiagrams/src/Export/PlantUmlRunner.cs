using System.Diagnostics;
using System.Text;

namespace MelraFen.Diagrams.Export;

/// <summary>PlantUML 렌더 결과 — 그림이 없을 때는 그 까닭을 함께 돌려줍니다.</summary>
public sealed class PlantUmlRenderResult
{
    /// <summary>렌더 결과의 까닭. <see cref="PlantUmlRenderReason.Ok"/> 면 그림이 있습니다.</summary>
    public PlantUmlRenderReason Reason { get; init; }

    /// <summary>사용자에게 보여줄 까닭 문구.</summary>
    public string ReasonText { get; init; } = string.Empty;

    /// <summary>SVG 본문.</summary>
    public string? Svg { get; init; }

    /// <summary>Jar 경로.</summary>
    public string? JarPath { get; init; }

    /// <summary>온라인 URL.</summary>
    public string? OnlineUrl { get; init; }

    /// <summary>렌더 수준.</summary>
    public PlantUmlRenderLevel Level { get; init; }
}

/// <summary>PlantUML ERD 소스를 그림(SVG)으로 렌더한다.
/// 외부 자동 호출은 허용되지 않아 기본은 로컬 Jar, 온라인 폴백(<c>AllowOnline</c>)은 명시적 사용자 입력에만 연다.
/// 성공 시 <see cref="PlantUmlRenderLevel.LocalJar"/>,
/// 실패 시 진단 근거가 붙은 <see cref="PlantUmlRenderLevel.TextOnly"/> 결과를 돌려준다.</summary>
public sealed class PlantUmlRenderer
{
    private readonly Func<string, bool> _fileExists;
    private readonly Func<string, string?> _env;

    /// <summary>PlantUML 렌더러 — 파일 확인과 환경 변수 조회를 바꿔 끼울 수 있다.</summary>
    public PlantUmlRenderer(Func<string, bool>? fileExists = null, Func<string, string?>? env = null)
    {
        // Both default to the real file system and environment; callers can pass substitutes so
        // that the lookups below do not touch either.
        _fileExists = fileExists ?? File.Exists;
        _env = env ?? Environment.GetEnvironmentVariable;
    }

    /// <summary>사용자가 명시적으로 허용한 경우에만 온라인 렌더 폴백을 쓰도록 연다.
    /// 소속 정보가 외부로 나가지 않도록 기본은 <c>false</c>다.</summary>
    public bool AllowOnline { get; set; }

    /// <summary>사용자 Jar 경로.</summary>
    public string? UserJarPath { get; set; }

    /// <summary>사용자 자바 경로.</summary>
    public string? UserJavaPath { get; set; }

    /// <summary>Jar를 찾는다 — 사용자 옵션 → env(PLANTUML_JAR) 순서로 경로만 확인합니다.</summary>
    public string? FindJar()
    {
        // A user path that is set but points to no file falls through to PLANTUML_JAR instead of
        // failing.
        if (!string.IsNullOrWhiteSpace(UserJarPath) && _fileExists(UserJarPath!)) return UserJarPath;
        var env = _env("PLANTUML_JAR");
        if (!string.IsNullOrWhiteSpace(env) && _fileExists(env!)) return env;
        return null;
    }

    /// <summary>실행 가능한 Java를 찾는다 — 사용자 옵션 → JAVA_HOME/bin → PATH.</summary>
    public string? FindJava()
    {
        if (!string.IsNullOrWhiteSpace(UserJavaPath) && _fileExists(UserJavaPath!)) return UserJavaPath;
        var home = _env("JAVA_HOME");
        if (!string.IsNullOrWhiteSpace(home))
        {
            var cand = System.IO.Path.Combine(home!, "bin", OperatingSystem.IsWindows() ? "java.exe" : "java");
            if (_fileExists(cand)) return cand;
        }
        var path = _env("PATH");
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Empty PATH entries are skipped and each entry is trimmed; the first directory that holds
        // the Java executable wins.
        foreach (var dir in path!.Split(System.IO.Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var cand = System.IO.Path.Combine(dir.Trim(), OperatingSystem.IsWindows() ? "java.exe" : "java");
            if (_fileExists(cand)) return cand;
        }
        return null;
    }

    // `-pipe` 로 소스를 stdin, SVG 를 stdout 으로 주고받는다 — 임시 파일을 만들지 않는다.
    // stdin/stdout 은 UTF-8(BOM 없이) 로 맞춘다 — 별칭이 아닌 원래 이름에 한글이 섞일 수 있습니다.
    public static ProcessStartInfo BuildStartInfo(string java, string jar)
    {
        var psi = new ProcessStartInfo(java)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            StandardInputEncoding = new UTF8Encoding(false),
        };
        // Headless mode lets Java run without a display.
        psi.ArgumentList.Add("-Djava.awt.headless=true");
        psi.ArgumentList.Add("-jar");
        psi.ArgumentList.Add(jar);
        // The charset given to PlantUML matches the UTF-8 encoding used to write stdin.
        psi.ArgumentList.Add("-charset");
        psi.ArgumentList.Add("UTF-8");
        psi.ArgumentList.Add("-tsvg");
        psi.ArgumentList.Add("-pipe");
        return psi;
    }

    /// <summary>로컬 Jar로 렌더한다 — Java/Jar가 없으면 TextOnly 폴백.</summary>
    public async Task<PlantUmlRenderResult> RenderAsync(string plantUmlSource, CancellationToken ct = default)
    {
        var jar = FindJar();
        // The jar is checked before Java, so when both are missing the reason reported is
        // JarNotFound.
        if (jar is null) return Fallback(PlantUmlRenderReason.JarNotFound,
            "이미지 렌더 없음 — plantuml.jar 경로가 지정되지 않았습니다. 옵션 > 외부 도구에서 지정하세요. 소스는 그대로 쓸 수 있습니다.", plantUmlSource);
        var java = FindJava();
        if (java is null) return Fallback(PlantUmlRenderReason.JavaNotFound, "이미지 렌더 없음 — Java 실행 파일을 찾지 못했습니다. 소스를 복사해 쓰세요.", plantUmlSource);

        try
        {
            var psi = BuildStartInfo(java, jar);
            using var proc = Process.Start(psi);
            if (proc is null) return Fallback(PlantUmlRenderReason.RenderFailed, "렌더 실패: 프로세스를 시작하지 못했습니다.", plantUmlSource);

            await proc.StandardInput.WriteAsync(plantUmlSource.AsMemory(), ct);
            // Closing stdin marks the end of the source; with -pipe the process keeps waiting for
            // more input until it sees end of stream.
            proc.StandardInput.Close();
            // Both streams are read before either is awaited; awaiting one alone can stall if the
            // process fills the other pipe's buffer and blocks.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync(ct);
            var stderrTask = proc.StandardError.ReadToEndAsync(ct);
            var stdout = await stdoutTask;
            var stderr = await stderrTask;
            await proc.WaitForExitAsync(ct);

            // A zero exit code is not enough: empty output or output with no svg tag also counts
            // as a failure.
            if (proc.ExitCode != 0 || string.IsNullOrWhiteSpace(stdout) || !stdout.Contains("<svg", StringComparison.OrdinalIgnoreCase))
            {
                // Only the first stderr line becomes the reason text; when stderr is empty, the
                // exit code is shown instead.
                var err = (stderr ?? string.Empty).Split('\n').FirstOrDefault()?.Trim();
                if (string.IsNullOrWhiteSpace(err)) err = $"종료코드 {proc.ExitCode}";
                // The jar path stays on the failed result so it shows which jar was tried.
                return Fallback(PlantUmlRenderReason.RenderFailed, $"렌더 실패: {err}", plantUmlSource, jar);
            }
            return new PlantUmlRenderResult { Level = PlantUmlRenderLevel.LocalJar, Reason = PlantUmlRenderReason.Ok, ReasonText = "로컬 렌더 (plantuml.jar)", Svg = stdout, JarPath = jar };
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return Fallback(PlantUmlRenderReason.RenderFailed, $"렌더 실패: {ex.Message}", plantUmlSource, jar);
        }
    }

    /// <summary>온라인 URL 폴백 — <c>AllowOnline</c> 일 때만. 소속 정보가 외부로 나가지 않도록 기본은 제공하지 않는다.</summary>
    public string? BuildOnlineUrl(string plantUmlSource) => AllowOnline ? PlantUmlExporter.GetOnlineUrl(plantUmlSource) : null;

    // 실패 원인을 포장하지 않고 그대로 보여준다(침묵 우회 금지) — 그림은 없고, 읽힌 상황은 Reason/ReasonText에 정직하게 남는다.
    private PlantUmlRenderResult Fallback(PlantUmlRenderReason reason, string text, string source, string? jar = null) =>
        new() { Level = PlantUmlRenderLevel.TextOnly, Reason = reason, ReasonText = text, Svg = null, JarPath = jar, OnlineUrl = null };
}
