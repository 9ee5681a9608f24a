using System.IO;
using System.Text.Json;
using MelraFen.Diagrams.MiniSpec;
using Serilog;

namespace MelraFen.UI.Views;

/// <summary>
/// 미니 스펙 보기 설정(그림 크기·글자 크기·소스 부록)을 이 PC 에 저장한다. 다음에 다이어그램 창을
/// 열 때 같은 설정으로 시작한다.
/// </summary>
public static class MiniSpecSettings
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MelraFen", "minispec.json");

    private sealed class Stored
    {
        public MiniSpecFigureScale FigureScale { get; set; } = MiniSpecFigureScale.NaturalOnScreen;
        public MiniSpecFontScale FontScale { get; set; } = MiniSpecFontScale.Normal;
        public bool IncludeSource { get; set; } = true;
    }

    /// <summary>저장된 설정. 파일이 없거나 읽을 수 없으면 기본값(종이에 맞춰 줄이기 · 보통 · 소스 부록 포함).</summary>
    public static (MiniSpecFigureScale FigureScale, MiniSpecFontScale FontScale, bool IncludeSource) Load()
    {
        var s = new Stored();
        try
        {
            if (File.Exists(FilePath))
                s = JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath)) ?? new Stored();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "미니 스펙 설정을 읽지 못해 기본값으로 시작합니다: {Path}", FilePath);
            s = new Stored();
        }
        // A value outside the enum (a hand-edited file) falls back to the default.
        var fig = Enum.IsDefined(s.FigureScale) ? s.FigureScale : MiniSpecFigureScale.NaturalOnScreen;
        var font = Enum.IsDefined(s.FontScale) ? s.FontScale : MiniSpecFontScale.Normal;
        return (fig, font, s.IncludeSource);
    }

    public static void Save(MiniSpecFigureScale figureScale, MiniSpecFontScale fontScale, bool includeSource)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = JsonSerializer.Serialize(new Stored { FigureScale = figureScale, FontScale = fontScale, IncludeSource = includeSource },
                new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FilePath, json);
        }
        catch (Exception ex)
        {
            // 저장 실패는 화면 설정을 바꾸지 않는다 — 다음 실행에서 예전 설정으로 시작할 뿐이다.
            Log.Warning(ex, "미니 스펙 설정을 저장하지 못했습니다: {Path}", FilePath);
        }
    }
}
