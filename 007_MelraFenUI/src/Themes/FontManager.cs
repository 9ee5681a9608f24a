using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using MelraFen.Core.Ui;
using MelraFen.UI.Settings;

using Serilog;

namespace MelraFen.UI.Themes;

/// <summary>
/// 글꼴 토큰을 실행 중에 바꾼다.
///
/// 토큰은 <c>__FontTokens__</c> 표지가 든 병합 사전에 있다. 사전을 갈아끼우지 않고 그 사전의
/// 값을 덮어쓰므로, <c>DynamicResource</c> 로 토큰을 참조하는 곳은 바로 새 값을 본다.
/// </summary>
public static class FontManager
{
    /// <summary>
    /// The font dictionary is found by this key, not by its position, so it can sit anywhere among
    /// the merged dictionaries.
    /// </summary>
    private const string MarkerKey = "__FontTokens__";

    /// <summary>이 세션의 first-apply 기본값 -- 끄기/기본값으로 돌릴 때 쓴다.</summary>
    private static string? _defaultUiFamily;
    private static string? _defaultCodeFamily;

    /// <summary>글꼴이 바뀌었음을 알린다.</summary>
    public static event EventHandler? FontsChanged;

    /// <summary>설치된 글꼴 목록 공급자. 글꼴 판정에 쓴다.</summary>
    public static IInstalledFontCatalog? Catalog { get; set; }

    /// <summary>처음 적용할 때 잡아 둔 기본 UI 글꼴 체인.</summary>
    public static string? DefaultUiFamilyChain => _defaultUiFamily;

    /// <summary>처음 적용할 때 잡아 둔 기본 코드·표 글꼴 체인.</summary>
    public static string? DefaultCodeFamilyChain => _defaultCodeFamily;

    /// <summary>
    /// Returns null when there is no Application or no merged dictionary holds the marker. If
    /// several hold it, the first one wins.
    /// </summary>
    private static ResourceDictionary? FindFontDict(Application? app)
    {
        if (app == null)
        {
            return null;
        }

        return app.Resources.MergedDictionaries
            .FirstOrDefault(d => d.Contains(MarkerKey));
    }

    /// <summary>
    /// Window 에 글꼴 기본값을 채우는 클래스 핸들러를 등록한다.
    /// </summary>
    public static void RegisterClassHandler()
    {
        // Fires on Loaded for every Window, including windows opened later, so one call at startup
        // covers them all.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnAnyWindowLoaded));
    }

    /// <summary>Window 로드 시 각 값이 아직 지역에 없을 때만 font-size/font-family를 채워 넣는다.</summary>
    private static void OnAnyWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Window window)
        {
            return;
        }

        // 어느 한 쪽만 빠져도 채운다.
        if (window.ReadLocalValue(Control.FontFamilyProperty) == DependencyProperty.UnsetValue)
        {
            // A resource reference behaves like DynamicResource, so later Apply calls reach this
            // window. A font the window sets itself is a local value and is left untouched.
            window.SetResourceReference(Control.FontFamilyProperty, "UiFontFamily");
        }

        if (window.ReadLocalValue(Control.FontSizeProperty) == DependencyProperty.UnsetValue)
        {
            window.SetResourceReference(Control.FontSizeProperty, "FsUi_Base");
        }
    }

    /// <summary>설정에 저장된 글꼴 선호값. 없거나 못 읽으면 기본값.</summary>
    public static FontNormalization LoadSaved() => FontPolicy.Normalize(AppSettings.Instance.Fonts);

    /// <summary>
    /// 선호값을 앱에 적용하고 저장한다.
    /// 돌려주는 표시값으로 미리보기를 다시 그리면 설정 창의 숫자와 실제 토큰이 늘 같다.
    /// </summary>
    public static FontApplyResult Apply(FontPreferences prefs, bool persist = true)
    {
        // Without the dictionary, nothing is written, saved or announced, and FontsChanged is not
        // raised.
        var dict = FindFontDict(Application.Current);
        if (dict == null)
        {
            Log.Error("FontManager.Apply: {Reason} (marker={Marker})", "글꼴 토큰 사전을 찾지 못했습니다", MarkerKey);
            return FontApplyResult.Failed("글꼴 토큰 사전을 찾지 못했습니다");
        }

        // MissingSection is logged at Information level because it is the normal first-run path.
        // Every other adjustment is logged as a warning.
        FontNormalization normalized = FontPolicy.Normalize(prefs);
        foreach (FontAdjustment note in normalized.Notes)
        {
            if (note.Reason == FontAdjustReason.MissingSection)
            {
                Log.Information("글꼴 설정: {Field} 절이 없어 기본값을 씁니다", note.Field);
            }
            else
            {
                Log.Warning("글꼴 설정: {Field} 값 '{Raw}' 이(가) 올바르지 않아 '{Applied}' 로 되돌렸습니다 ({Reason})",
                    note.Field, note.RawValue, note.AppliedValue, note.Reason);
            }
        }

        FontPreferences values = normalized.Value;

        // Values are overwritten in the existing dictionary rather than replacing the dictionary,
        // so DynamicResource references update.
        foreach (var kv in FontPolicy.ComputeTokens(values))
        {
            dict[kv.Key] = kv.Value;
        }

        // This runs before the family writes below, so the first call records the chain the
        // dictionary held before this method wrote any chosen family.
        CaptureDefaults(dict);

        // 값이 그대로 올라왔는지 알려면 '올리려다 만' 것을 기억해 뒀다가 비교해야 한다.
        List<FontAdjustment> applyNotes = new(normalized.Notes);

        if (!string.IsNullOrWhiteSpace(values.UiFontFamily))
        {
            // The resolver falls back to the captured first-apply chain. If nothing was captured,
            // it falls back to the requested name itself.
            string? uiFamily = ResolveFamily(values.UiFontFamily!, FontAxis.Ui, _defaultUiFamily ?? values.UiFontFamily!, "UiFontFamily", applyNotes);
            // An empty result keeps whatever family token is already there.
            if (!string.IsNullOrWhiteSpace(uiFamily))
            {
                dict["UiFontFamily"] = new FontFamily(uiFamily);
            }
        }
        if (!string.IsNullOrWhiteSpace(values.CodeFontFamily))
        {
            string? codeFamily = ResolveFamily(values.CodeFontFamily!, FontAxis.Code, _defaultCodeFamily ?? values.CodeFontFamily!, "CodeFontFamily", applyNotes);
            if (!string.IsNullOrWhiteSpace(codeFamily))
            {
                dict["CodeFontFamily"] = new FontFamily(codeFamily);
            }
        }

        // With persist=false the change lasts only for this session. When saving, the normalized
        // values are stored, not the raw prefs.
        if (persist)
        {
            AppSettings.Instance.Fonts = values;
            // A failed save is only logged. The fonts stay applied, the event still fires and the
            // result is still Ok.
            if (!AppSettings.Instance.Save())
            {
                Log.Warning("글꼴 설정을 저장하지 못했습니다: {Reason}", AppSettings.Instance.LastSaveError);
            }
        }

        FontsChanged?.Invoke(null, EventArgs.Empty);
        return FontApplyResult.Ok(applyNotes);
    }

    /// <summary>
    /// A missing key gives null from the ResourceDictionary indexer, so the default stays unset and
    /// is tried again on the next Apply.
    /// </summary>
    private static void CaptureDefaults(ResourceDictionary dict)
    {
        // first-apply 1회만 캡처한다(앱 임베디드 기본 체인).
        _defaultUiFamily ??= (dict["UiFontFamily"] as FontFamily)?.Source;
        _defaultCodeFamily ??= (dict["CodeFontFamily"] as FontFamily)?.Source;
    }

    /// <summary>이름 하나를 판정해 실제로 쓸 글꼴과 안내를 남긴다. 판정기가 없으면 이름을 그대로 둔다.</summary>
    private static string? ResolveFamily(
        string requested, FontAxis axis, string defaultFamily, string field, List<FontAdjustment> notes)
    {
        // Without a catalog the name is applied unchecked and no note is added.
        IInstalledFontCatalog? catalog = Catalog;
        if (catalog == null)
        {
            return requested;
        }

        FontResolution resolution;
        try
        {
            // The current UI language is passed to the resolver.
            resolution = new FontResolver(catalog).Resolve(requested, axis, defaultFamily, LocalizationManager.Current);
        }
        catch (Exception ex)
        {
            // 판정이 앱을 멈추면 안 된다 — 요청값 그대로 적용하고 이유를 남긴다.
            Log.Warning(ex, "글꼴 판정에 실패했습니다 — 요청값 '{Requested}' 를 그대로 씁니다", requested);
            return requested;
        }

        // A note is added only when the resolver reports a reason. EffectiveFamily can differ from
        // the requested name even then.
        if (resolution.Reason is { } reason)
        {
            notes.Add(new FontAdjustment(field, requested, resolution.EffectiveFamily, reason));
            Log.Information("글꼴 안내: {Field} '{Requested}' → '{Applied}' ({Reason})", field, requested, resolution.EffectiveFamily, reason);
        }

        return resolution.EffectiveFamily;
    }
}
