/*
 * Turns diagram source text into a DiagramRenderPlan that tells the viewer how to show it: as
 * source only, as HTML that loads a bundled Mermaid script, or as HTML wrapping an SVG rendered by
 * a local PlantUML JAR. Each target returns a plan instead of throwing, with Reason recording why
 * no HTML was produced and Detail carrying a path or message for display. LocalJarTarget consults
 * an optional external tool resolver and a license flag before it starts the renderer.
 */
using System.Text;

namespace MelraFen.Diagrams.Export;

public sealed class DiagramRenderPlan
{
    public DiagramRenderMode Mode { get; init; }

    public DiagramRenderReason Reason { get; init; }

    public string? Html { get; init; }

    public string? Detail { get; init; }

    /// <summary>
    /// Callers can test this instead of Reason. Every Ok plan built here sets Html, and every other
    /// plan leaves it null, including the SourceOnly plan with reason SourceOnlySelected.
    /// </summary>
    public bool CanShowImage => Html != null;
}

public sealed class SourceOnlyTarget : IDiagramRenderTarget
{
    public DiagramRenderMode Mode => DiagramRenderMode.SourceOnly;

    public Task<DiagramRenderPlan> PrepareAsync(string source, bool dark, DiagramLabels labels, CancellationToken ct = default)
        => Task.FromResult(new DiagramRenderPlan { Mode = DiagramRenderMode.SourceOnly, Reason = DiagramRenderReason.SourceOnlySelected, Html = null });
}

public sealed class MermaidJsTarget : IDiagramRenderTarget
{
    private readonly Func<string, bool> _fileExists;
    private readonly string _appDir;

    /// <summary>
    /// Both parameters are injection points: fileExists defaults to File.Exists and appDir to the
    /// application base directory. Tests can therefore report the bundle as present without
    /// touching disk.
    /// </summary>
    public MermaidJsTarget(Func<string, bool>? fileExists = null, string? appDir = null)
    {
        _fileExists = fileExists ?? File.Exists;
        _appDir = appDir ?? AppDomain.CurrentDomain.BaseDirectory;
    }

    public DiagramRenderMode Mode => DiagramRenderMode.JsBundled;

    public string BundlePath => Path.Combine(_appDir, "Resources", "mermaid.min.js");

    public Task<DiagramRenderPlan> PrepareAsync(string source, bool dark, DiagramLabels labels, CancellationToken ct = default)
    {
        labels ??= new DiagramLabels();
        // Empty source is checked before the bundle, so an empty graph reports EmptyGraph even
        // when the script file is also missing.
        if (string.IsNullOrWhiteSpace(source))
            return Task.FromResult(new DiagramRenderPlan { Mode = DiagramRenderMode.JsBundled, Reason = DiagramRenderReason.EmptyGraph, Html = null });
        // BundlePath goes into Detail both here and in the Ok plan, so the UI can show where the
        // script was expected.
        if (!_fileExists(BundlePath))
            return Task.FromResult(new DiagramRenderPlan { Mode = DiagramRenderMode.JsBundled, Reason = DiagramRenderReason.BundleMissing, Html = null, Detail = BundlePath });

        return Task.FromResult(new DiagramRenderPlan
        {
            Mode = DiagramRenderMode.JsBundled,
            Reason = DiagramRenderReason.Ok,
            Html = DiagramHtmlShell.Build(source, dark, labels),
            Detail = BundlePath
        });
    }
}

public sealed class LocalJarTarget : IDiagramRenderTarget
{
    private readonly PlantUmlRenderer _renderer;
    private readonly IExternalToolResolver? _tools;
    private readonly bool _licenseAcknowledged;

    public LocalJarTarget(PlantUmlRenderer renderer, IExternalToolResolver? tools = null,
        bool licenseAcknowledged = false)
    {
        _renderer = renderer;
        _tools = tools;
        _licenseAcknowledged = licenseAcknowledged;
    }

    public DiagramRenderMode Mode => DiagramRenderMode.LocalJar;

    public async Task<DiagramRenderPlan> PrepareAsync(string source, bool dark, DiagramLabels labels, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(source))
            return new DiagramRenderPlan { Mode = DiagramRenderMode.LocalJar, Reason = DiagramRenderReason.EmptyGraph };

        // The tool gate runs before rendering, so an unconfigured or missing JAR, or an
        // unacknowledged license, returns early without starting the renderer. When no resolver
        // was supplied, the gate returns null and is skipped.
        var gate = CheckExternalTools();
        if (gate is not null) return gate;

        var r = await _renderer.RenderAsync(source, ct).ConfigureAwait(false);
        // Only a result that reached the LocalJar level and carries SVG text becomes HTML. Any
        // other result falls through to the reason mapping below, even if it has SVG.
        if (r.Level == PlantUmlRenderLevel.LocalJar && r.Svg is not null)
        {
            var bg = dark ? "#1e1e2e" : "#ffffff";
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"/>");
            // The policy blocks network connections, frames and objects. It allows scripts, images
            // and fonts only from the app's local origin, plus inline scripts and styles and data:
            // images.
            sb.Append("<meta http-equiv=\"Content-Security-Policy\" content=\"")
              .Append("default-src 'none'; script-src https://MelraFen.local 'unsafe-inline'; style-src 'unsafe-inline'; img-src data: https://MelraFen.local; font-src https://MelraFen.local; connect-src 'none'; frame-src 'none'; object-src 'none'").Append("\"/>");
            sb.Append("<style>html,body{margin:0;height:100%;background:").Append(bg)
              .Append("}svg{display:block;max-width:100%}</style></head><body>");
            // The SVG text is inserted into the body exactly as the renderer returned it.
            sb.Append(r.Svg);
            sb.Append("</body></html>");

            return new DiagramRenderPlan { Mode = DiagramRenderMode.LocalJar, Reason = DiagramRenderReason.Ok, Html = sb.ToString(), Detail = r.JarPath };
        }

        // Renderer reasons without a counterpart here map to Unknown, and the renderer's
        // ReasonText becomes Detail.
        var mapped = r.Reason switch
        {
            PlantUmlRenderReason.JarNotFound => DiagramRenderReason.JarNotFound,
            PlantUmlRenderReason.JavaNotFound => DiagramRenderReason.JavaNotFound,
            PlantUmlRenderReason.RenderFailed => DiagramRenderReason.RenderFailed,
            _ => DiagramRenderReason.Unknown
        };
        return new DiagramRenderPlan { Mode = DiagramRenderMode.LocalJar, Reason = mapped, Html = null, Detail = r.ReasonText };
    }

    /// <summary>외부 도구 gate. 보안·경로 정책과 JAR 실행 가능성은 <see cref="ExternalToolResolver"/>가
    /// 한 곳에서 판정합니다. 이 메서드는 그 판정을 그릴 방법 선택으로 옮깁니다.</summary>
    private DiagramRenderPlan? CheckExternalTools()
    {
        if (_tools is null) return null;

        // Statuses other than the three handled cases, such as Ready, fall through to the license
        // check.
        var probe = _tools.ResolvePlantUmlJar();
        switch (probe.Status)
        {
            case ExternalToolStatus.NotConfigured:
                return new DiagramRenderPlan
                {
                    Mode = DiagramRenderMode.LocalJar,
                    Reason = DiagramRenderReason.ExternalToolNotConfigured,
                    Detail = probe.Detail
                };
            case ExternalToolStatus.FileMissing:
            case ExternalToolStatus.NotExecutable:
                return new DiagramRenderPlan
                {
                    Mode = DiagramRenderMode.LocalJar,
                    Reason = DiagramRenderReason.ExternalToolMissing,
                    Detail = probe.Path
                };
        }

        // The license flag is checked only after the JAR has resolved, so a missing JAR is
        // reported as missing rather than as unacknowledged.
        if (!_licenseAcknowledged)
            return new DiagramRenderPlan
            {
                Mode = DiagramRenderMode.LocalJar,
                Reason = DiagramRenderReason.LicenseNotAcknowledged,
                Detail = probe.Path
            };

        return null;
    }
}
