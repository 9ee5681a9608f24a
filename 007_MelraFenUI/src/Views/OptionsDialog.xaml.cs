using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using MelraFen.UI.Helpers;
using MelraFen.UI.Settings;
using MelraFen.Core.Input;
using MelraFen.UI.Themes;
using MelraFen.Diagrams.Export;
using MelraFen.UI.Fonts;
using MelraFen.Core.Ui;
using MelraFen.Core.Workspace;

namespace MelraFen.UI.Views;

public partial class OptionsDialog : Window
{
    // ── Font panel constants ────────────────────────────────────────────────────────────
    private static readonly string[] SuggestedUiFamilies =
    {
        "Malgun Gothic",
        "Yu Gothic UI",
        "Meiryo UI",
        "Segoe UI"
    };

    private static readonly string[] SuggestedCodeFamilies =
    {
        "Cascadia Code",
        "Consolas",
        "D2Coding",
        "Malgun Gothic",
        "Courier New"
    };

    private static readonly double[] SuggestedEditorSizes = { 9, 10, 11, 12, 13, 14, 16, 18, 20, 24 };

    /// <summary>Discrete points of the interface-size slider; the slider value is an index into this array.</summary>
    private static readonly int[] UiScaleSteps =
    {
        70, 75, 80, 85, 90, 95, 100, 115, 130, 150
    };

    // ── State ──────────────────────────────────────────────────────────────────────────
    private readonly ObservableCollection<DefaultColumnDef> _defaultColumns = new();
    private readonly ObservableCollection<ShortcutRow> _shortcutRows = new();
    private FontPreferences _originalFonts = new();
    private bool _loadingFontPanel;
    private ICollectionView? _uiFontView;
    private ICollectionView? _codeFontView;
    private int _installedFontCount;
    private bool _suppressFontFilter;
    private bool _closed;

    /// <summary>
    /// At or below this percentage the interface is smaller than usual, so the dialog
    /// shows a note saying so.
    /// </summary>
    private const int UiScaleSmallNoteAtOrBelow = 80;

    /// <summary>True once the user has moved the slider. While false, the UI scale keeps whatever
    /// value is stored, so opening and closing this panel without touching anything
    /// cannot rewrite the user's saved preference. Reset in <c>LoadFontPanel</c>.</summary>
    private bool _uiScaleTouched;

    /// <summary>
    /// Fires once after the last slider motion, so a drag produces one preview instead of one per
    /// position it passes through.
    /// </summary>
    private readonly DispatcherTimer _uiScaleApplyTimer = new DispatcherTimer
    {
        Interval = TimeSpan.FromMilliseconds(250)
    };

    public OptionsDialog()
    {
        InitializeComponent();
        Loaded += Window_Loaded;
        _uiScaleApplyTimer.Tick += (_, _) =>
        {
            _uiScaleApplyTimer.Stop();
            ApplyDraftFontPreview();
        };
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        WindowHelper.FitToScreen(this);

        // ── Default columns panel ─────────────────────────
        var s = AppSettings.Instance;
        ChkUseDefaults.IsChecked = s.UseDefaultColumns;
        foreach (var c in s.DefaultColumns)
            _defaultColumns.Add(new DefaultColumnDef
            {
                PrimaryKey     = c.PrimaryKey,
                NotNull        = c.NotNull,
                LogicalName    = c.LogicalName,
                Name           = c.Name,
                DataType       = c.DataType,
                LengthPrecision= c.LengthPrecision,
                DefaultValue   = c.DefaultValue,
            });
        DefaultColGrid.ItemsSource = _defaultColumns;

        // ── Dictionary panel ──────────────────────────────
        RefreshDictList();

        // ── Shortcuts panel ──────────────────────────────
        LoadShortcutRows();

        // ── External tools panel ──────────────────────────
        LoadExternalTools();

        // ── Fonts panel ───────────────────────────────────
        LoadFontPanel();

        // ── Saving panel ──────────────────────────────────
        LoadSavingPanel();

        // Default panel
        CategoryList.SelectedIndex = 0;
    }

    private void RefreshDictList()
    {
        var svc = TermDictionaryService.Instance;
        // Setting the source to null first forces the list to re-read the same collection
        // instance, because assigning it again alone would not refresh it.
        DictList.ItemsSource = null;
        DictList.ItemsSource = svc.Dictionaries;

        DictStatusText.Text = svc.HasEntries
            ? L.F("Win_Options_DictActive", "활성 용어사전: {0:N0}개 용어 로드됨", svc.EntryCount)
            : L.T("Win_Options_DictNone", "활성 사전 없음 — XLS/XLSX 파일을 추가하세요.");
    }

    private void CategoryList_SelectionChanged(object sender,
        SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire during InitializeComponent, before the panels exist, so it
        // stops here.
        if (PanelDefaultColumns is null) return;
        var tag = (CategoryList.SelectedItem as ListBoxItem)?.Tag as string ?? "";

        PanelDefaultColumns.Visibility = tag == "DefaultColumns" ? Visibility.Visible : Visibility.Collapsed;
        PanelTermDict.Visibility       = tag == "Dictionary"     ? Visibility.Visible : Visibility.Collapsed;
        PanelExternalTools.Visibility  = tag == "ExternalTools"  ? Visibility.Visible : Visibility.Collapsed;
        PanelShortcuts.Visibility      = tag == "Shortcuts"      ? Visibility.Visible : Visibility.Collapsed;
        PanelFonts.Visibility         = tag == "Fonts"          ? Visibility.Visible : Visibility.Collapsed;
        PanelSaving.Visibility        = tag == "Saving"         ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── Saving panel logic ──────────────────────────────────────────────────

    private void LoadSavingPanel()
    {
        var raw = AppSettings.Instance.SaveDefaultLocation;
        var pref = SaveDefaultPreferences.Parse(raw, out var recognized);
        if (!recognized)
            Serilog.Log.Warning("Unknown SaveDefaultLocation {Value}; falling back to {Fallback}", raw, pref);
        // Parse always returns a value, so exactly one radio button ends up checked even for an
        // unrecognised stored value.
        SaveDefaultAsk.IsChecked = pref == SaveDefaultPreference.Ask;
        SaveDefaultWorkspace.IsChecked = pref == SaveDefaultPreference.AlwaysWorkspace;
        SaveDefaultFile.IsChecked = pref == SaveDefaultPreference.AlwaysFile;
    }

    private void ApplySaveDefault()
    {
        var rb = new[] { SaveDefaultAsk, SaveDefaultWorkspace, SaveDefaultFile }
            .FirstOrDefault(r => r.IsChecked == true);
        // With no button checked, or a button without a string Tag, the stored preference is left
        // unchanged.
        if (rb?.Tag is not string tag)
            return;
        var pref = SaveDefaultPreferences.Parse(tag, out var recognized);
        if (!recognized)
        {
            Serilog.Log.Warning("Unknown SaveDefault radio tag {Value}; keeping {Fallback}", tag, pref);
            return;
        }
        AppSettings.Instance.SaveDefaultLocation = SaveDefaultPreferences.ToStorageValue(pref);
    }

    // ── Font panel logic ────────────────────────────────────────────────────

    private void LoadFontPanel()
    {
        // While this flag is set, the change handlers skip previews, so filling the controls does
        // not apply fonts or mark the slider as touched.
        _loadingFontPanel = true;
        try
        {
            _originalFonts = FontManager.LoadSaved().Value;

            WireFontFamilyLists();

            EditorSizeBox.ItemsSource = SuggestedEditorSizes;
            UiFamilyBox.Text = _originalFonts.UiFontFamily;
            CodeFamilyBox.Text = _originalFonts.CodeFontFamily;
            EditorSizeBox.Text = _originalFonts.EditorFontSizePt.ToString(CultureInfo.InvariantCulture);
            UpdateFontDefaultResolvedHint();

            // Read before the slider is positioned, because NearestUiScaleIndex may snap it to a
            // different step and the readout must keep showing the saved value.
            var savedScale = _originalFonts.UiScalePercent;
            // Cleared on every load so that reopening the panel does not carry over a touch from
            // before.
            _uiScaleTouched = false;
            UiScaleSlider.Minimum = 0;
            // Maximum comes from the array length and overrides the value in XAML, so adding or
            // removing a step only needs a matching tick label.
            UiScaleSlider.Maximum = UiScaleSteps.Length - 1;
            UiScaleSlider.Value = NearestUiScaleIndex(savedScale);
            UpdateUiScaleReadout();
        }
        finally
        {
            _loadingFontPanel = false;
        }

        var loading = L.T("Font_List_Loading", "설치된 글꼴을 읽는 중입니다...");
        UiFontListStatusText.Text = loading;
        CodeFontListStatusText.Text = loading;

        // Fire-and-forget: the async method catches its own exceptions, so a failed warm-up only
        // writes a log entry.
        WarmUpFontCatalog();
    }

    private async void WarmUpFontCatalog()
    {
        try
        {
            // The task is stored before the await so FontWarmUpTask can be awaited from elsewhere
            // in the assembly.
            var warmUp = InstalledFontCatalogHost.WarmUpAsync();
            FontWarmUpTask = warmUp;
            // ConfigureAwait(false) resumes off the UI thread, which is why everything after this
            // point goes through Dispatcher.InvokeAsync.
            await warmUp.ConfigureAwait(false);
            // Marshal back to the UI thread before touching the window's controls or the shared theme.
            await Dispatcher.InvokeAsync(() =>
            {
                var catalog = InstalledFontCatalogHost.Current;
                // The lists are filled even when the catalog is empty, so the status text reports
                // the load failure.
                FillFontLists(catalog.List());
                // An empty catalog is not published; the dialog keeps working without font notices.
                if (catalog.List().Count == 0)
                {
                    return;
                }

                // Publishing the catalog changes how FontManager and the default-family hint
                // resolve names. It happens before the preview is re-applied so that the preview
                // uses it.
                FontManager.Catalog = catalog;
                if (!_closed)
                    ApplyDraftFontPreview();
                UpdateFontDefaultResolvedHint();
            });
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Installed font catalog warm-up failed; continuing without font notices.");
        }
    }

    /// <summary>Shows what a blank interface font box resolves to. Without a catalog the default
    /// chain itself is shown; with one, the family it resolves to.</summary>
    private void UpdateFontDefaultResolvedHint()
    {
        if (!string.IsNullOrWhiteSpace(UiFamilyBox.Text))
        {
            UiFontDefaultResolvedText.Visibility = Visibility.Collapsed;
            return;
        }

        var chain = FontManager.DefaultUiFamilyChain;
        if (string.IsNullOrWhiteSpace(chain))
        {
            UiFontDefaultResolvedText.Visibility = Visibility.Collapsed;
            return;
        }

        var catalog = FontManager.Catalog;
        var resolved = catalog is null
            ? chain
            : new FontResolver(catalog).ResolveDefaultDisplayName(chain);
        UiFontDefaultResolvedText.Text = L.F("Win_Options_Font_UiFamily_DefaultResolved", "기본값 — {0}", resolved);
        UiFontDefaultResolvedText.Visibility = Visibility.Visible;
    }

    internal Task? FontWarmUpTask { get; private set; }

    private void WireFontFamilyLists()
    {
        FillFontLists(InstalledFontCatalogHost.Current.List());
    }

    private void FillFontLists(IReadOnlyList<InstalledFont> installed)
    {
        // Filling the list rewrites ComboBox.Text (selecting the first item, replacing an
        // “edited” string with a casing correction), so the caller's state is restored below —
        // this helper is shared by the initial load and the warm-up hop back.
        var uiBefore = UiFamilyBox.Text;
        // Snapshot both texts before the fill: rebuilding ItemsSource can select the first item or
        // recase a typed name, and the finally block puts these values back.
        var codeBefore = CodeFamilyBox.Text;
        // Saved and restored rather than reset to false, so a caller that had already set the flag
        // keeps it set after this returns.
        var suppressed = _suppressFontFilter;
        // While set, FontComboBox_SelectionChanged ignores selection churn from the rebuild, so
        // the fill never fires a live font preview.
        _suppressFontFilter = true;
        try
        {
            _installedFontCount = installed.Count;
            var locale = LocalizationManager.Current;

            _uiFontView = BuildFontView(UiFamilyBox,
                FontListPolicy.BuildUiList(installed, SuggestedUiFamilies, locale),
                () => UiFontSearchBox?.Text);
            _codeFontView = BuildFontView(CodeFamilyBox,
                FontListPolicy.BuildCodeList(installed, SuggestedCodeFamilies, locale),
                () => CodeFontSearchBox?.Text);

            UpdateFontListStatus(UiFontListStatusText, _uiFontView, UiFontSearchBox?.Text);
            UpdateFontListStatus(CodeFontListStatusText, _codeFontView, CodeFontSearchBox?.Text);
        }
        catch (Exception ex)
        {
            // The combo boxes still accept a typed family name.
            Serilog.Log.Warning(ex, "Building the installed font list failed; the combo boxes keep whatever they had.");
            var failed = L.T("Font_List_LoadFailed", "설치 글꼴 목록을 읽지 못했습니다 — 이름을 직접 입력할 수 있습니다.");
            UiFontListStatusText.Text = failed;
            CodeFontListStatusText.Text = failed;
        }
        finally
        {
            // Assign only when the text changed; an unchanged assignment would still raise edits
            // on an editable ComboBox.
            if (UiFamilyBox.Text != uiBefore)
                UiFamilyBox.Text = uiBefore;
            if (CodeFamilyBox.Text != codeBefore)
                CodeFamilyBox.Text = codeBefore;
            _suppressFontFilter = suppressed;
        }
    }

    private ICollectionView BuildFontView(
        ComboBox box,
        IReadOnlyList<FontListRow> rows,
        Func<string?> currentTerm)
    {
        var items = rows.Select(row => new FontListItem(row, _installedFontCount)).ToList();
        var source = new CollectionViewSource
        {
            Source = items,
            GroupDescriptions = { new PropertyGroupDescription(nameof(FontListItem.GroupLabel)) }
        };
        var view = source.View;
        // The filter reads the search text at refresh time through a delegate, so typing only
        // needs a Refresh and not a rebuilt view.
        view.Filter = o => o is FontListItem item && FontListPolicy.Matches(item.Row, currentTerm());
        box.ItemsSource = view;
        return view;
    }

    private void UpdateFontListStatus(TextBlock status, ICollectionView? view, string? term)
    {
        if (view is null)
            return;
        // No installed fonts means the catalog could not be read. This is reported as a load
        // failure rather than "no match".
        if (_installedFontCount == 0)
        {
            status.Text = L.T("Font_List_LoadFailed",
                "설치 글꼴 목록을 읽지 못했습니다 — 이름을 직접 입력할 수 있습니다."); return;
        }

        var shown = view.Cast<object>().Count();
        var filtering = !string.IsNullOrWhiteSpace(term);
        if (shown == 0)
        {
            // Reached for an empty list even without a search term; the term is then shown as an
            // empty string.
            status.Text = L.F("Font_List_FilterEmpty", "{0} 에 맞는 글꼴이 없습니다", term ?? ""); return;
        }

        status.Text = filtering
            ? L.F("Font_List_Filtered", "{0}개 찾음 (설치된 글꼴 {1}개 중)", shown, _installedFontCount)
            : L.F("Font_List_Loaded", "설치된 글꼴 {0}개", _installedFontCount);
    }

    /// <summary>Applies the current search term to one font combo list and keeps the combo's
    /// text intact. <c>CollectionViewSource</c> refresh would otherwise reset the editable
    /// text of the selected item, which makes the search box feel like it erased the search.</summary>
    private void RefreshFontFilter(ICollectionView? view, ComboBox box, TextBlock status, string? term)
    {
        if (view is null)
            return;
        var before = box.Text;
        // Set to true unconditionally and cleared to false afterwards. This assumes the method is
        // not called while FillFontLists has the flag set.
        _suppressFontFilter = true;
        try
        {
            view.Refresh();
        }
        finally
        {
            if (box.Text != before)
                box.Text = before;
            _suppressFontFilter = false;
        }
        UpdateFontListStatus(status, view, term);
    }

    private void UiFontSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loadingFontPanel)
            return;
        RefreshFontFilter(_uiFontView, UiFamilyBox, UiFontListStatusText, UiFontSearchBox.Text);
    }

    private void CodeFontSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loadingFontPanel)
            return;
        RefreshFontFilter(_codeFontView, CodeFamilyBox, CodeFontListStatusText, CodeFontSearchBox.Text);
    }

    private FontPreferences DraftFontPreferences()
    {
        // Until the slider is moved, the stored percentage goes through unchanged even when it is
        // not one of UiScaleSteps (for example 110 stays 110 instead of snapping to 115).
        var uiScale = _uiScaleTouched
            ? UiScaleSteps[CurrentUiScaleIndex()]
            : _originalFonts.UiScalePercent;
        // An unparsable size such as "" or "12pt" falls back to 14 pt instead of failing. Parsing
        // uses the invariant culture, matching the format the box is filled with.
        var size = double.TryParse(EditorSizeBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 14;
        return new FontPreferences
        {
            UiFontFamily = UiFamilyBox.Text ?? "",
            CodeFontFamily = CodeFamilyBox.Text ?? "",
            UiScalePercent = uiScale,
            EditorFontSizePt = size
        };
    }

    private void ApplyDraftFontPreview()
    {
        if (_loadingFontPanel)
            return;
        // false means preview only; Save passes true to persist the same draft.
        var result = FontManager.Apply(DraftFontPreferences(), false);
        ShowFontApplyStatus(result);
    }

    private void FontControl_Changed(object sender, RoutedEventArgs e)
        => ApplyDraftFontPreview();

    private void FontComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingFontPanel || _suppressFontFilter)
            return;
        ApplyDraftFontPreview();
    }

    private void ShowFontApplyStatus(FontApplyResult result)
    {
        if (result.Succeeded)
            FontApplyStatusText.Text = FontNoteText.Summarize(result.Notes);
        else
            FontApplyStatusText.Text = L.F("Win_Options_Font_ApplyFailed", "글꼴을 적용하지 못했습니다: {0}", result.FailureReason ?? "");
    }

    private void FontReset_Click(object sender, RoutedEventArgs e)
    {
        _loadingFontPanel = true;
        try
        {
            var defaults = FontPolicy.RestoreDefaults();
            UiFamilyBox.Text = defaults.UiFontFamily;
            CodeFamilyBox.Text = defaults.CodeFontFamily;
            EditorSizeBox.Text = defaults.EditorFontSizePt.ToString(CultureInfo.InvariantCulture);
            // Marked as touched so the 100% step is used even when the stored scale was something
            // else.
            _uiScaleTouched = true;
            // Index of 100 in UiScaleSteps, which is 6. If 100 were removed from the array,
            // IndexOf would return -1.
            UiScaleSlider.Value = Array.IndexOf(UiScaleSteps, 100);
            UpdateUiScaleReadout();
        }
        finally
        {
            _loadingFontPanel = false;
        }
        // The defaults are applied directly instead of through DraftFontPreferences, because the
        // boxes were set while the loading flag suppressed previews.
        ShowFontApplyStatus(FontManager.Apply(FontPolicy.RestoreDefaults(), false));
    }

    // ── Interface-size slider ───────────────────────────────────────────────

    /// <summary>The index of the step the slider currently rests on. Rounded rather than
    /// truncated, and clamped to the last step, so a value sitting exactly at
    /// <c>Maximum</c> never indexes past the end of the array.</summary>
    private int CurrentUiScaleIndex()
        => Math.Clamp((int)Math.Round(UiScaleSlider.Value, MidpointRounding.AwayFromZero),
            0, UiScaleSteps.Length - 1);

    private static int NearestUiScaleIndex(int percent)
    {
        var best = 0;
        for (var i = 1; i < UiScaleSteps.Length; i++)
        {
            // Strict less-than keeps the lower step on a tie: 72 is 2 from 70 and 3 from 75, so it
            // gives index 0, and 122 against 115 and 130 gives index 7 (115). A percentage outside
            // the range maps to the nearest end.
            if (Math.Abs(UiScaleSteps[i] - percent) < Math.Abs(UiScaleSteps[best] - percent))
                best = i;
        }
        return best;
    }

    private void UiScale_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loadingFontPanel)
        {
            // The readout still refreshes during loading, but the slider is not marked as touched
            // and no preview is scheduled.
            UpdateUiScaleReadout();
            return;
        }
        _uiScaleTouched = true;
        UpdateUiScaleReadout();
        // Stop before Start restarts the 250 ms countdown, so only the last movement in a burst
        // triggers a preview.
        _uiScaleApplyTimer.Stop();
        _uiScaleApplyTimer.Start();
    }

    /// <summary>Applies the preview as soon as the drag or key press ends, instead of waiting
    /// for the timer.</summary>
    private void UiScale_Commit(object sender, RoutedEventArgs e)
    {
        if (_loadingFontPanel)
            return;
        _uiScaleApplyTimer.Stop();
        ApplyDraftFontPreview();
    }

    private void UiScaleReset_Click(object sender, RoutedEventArgs e)
    {
        _uiScaleApplyTimer.Stop();
        _uiScaleTouched = true;
        UiScaleSlider.Value = Array.IndexOf(UiScaleSteps, 100);
        UpdateUiScaleReadout();
        ApplyDraftFontPreview();
    }

    /// <summary>Updates the percentage readout, the colour of the large-scale note and the
    /// visibility of the small-scale note. Before the user touches the slider the saved
    /// percentage is shown as it is.</summary>
    private void UpdateUiScaleReadout()
    {
        if (UiScaleValueText == null || UiScaleRiskText == null || UiScaleSmallNoteText == null)
            return;
        var percent = _uiScaleTouched ? UiScaleSteps[CurrentUiScaleIndex()] : _originalFonts.UiScalePercent;
        UiScaleValueText.Text = L.F("Win_Options_Font_UiScale_ValueFormat", "{0}%", percent);
        // Large scales colour the risk note with the accent brush.
        UiScaleRiskText.SetResourceReference(TextBlock.ForegroundProperty,
            percent >= 130 ? "TextAccentBrush" : "SubtleBrush");
        UiScaleSmallNoteText.Visibility = percent <= UiScaleSmallNoteAtOrBelow
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>OnClosed runs on every close path (Save, Close X, Esc/Alt+F4), so an
    /// un-applied preview is reverted here rather than in the Save/Cancel handlers alone —
    /// missing one of those two paths is exactly the bug this prevents.</summary>
    protected override void OnClosed(EventArgs e)
    {
        _closed = true;
        _uiScaleApplyTimer.Stop();
        // Anything other than a successful Save, including a DialogResult of null from the X
        // button, restores the fonts captured at load.
        if (DialogResult != true)
            FontManager.Apply(_originalFonts, false);
        base.OnClosed(e);
    }

    private ExternalToolResolver CurrentResolver()
    {
        // DiscoveryPolicy is read from the saved settings rather than this dialog, while both
        // paths come from the unsaved text boxes.
        var policy = ExternalToolResolver.ParsePolicy(AppSettings.Instance.ExternalTools.DiscoveryPolicy, out var recognized);
        if (!recognized)
            Serilog.Log.Warning("Unknown external tool discovery policy '{Name}'; falling back to StrictExplicit.",
                AppSettings.Instance.ExternalTools.DiscoveryPolicy);
        return new ExternalToolResolver(
            ExtJarPathBox.Text,
            ExtJavaPathBox.Text,
            policy,
            fileExists: null,
            env: null,
            appDir: AppDomain.CurrentDomain.BaseDirectory);
    }

    private void LoadExternalTools()
    {
        var paths = AppSettings.Instance.ExternalTools;
        ExtJarPathBox.Text = paths.PlantUmlJarPath ?? "";
        ExtJavaPathBox.Text = paths.JavaExePath ?? "";
        ExtLicenseAckCheck.IsChecked = paths.LicenseAcknowledged;
        RefreshExternalToolStatus();
    }

    private void RefreshExternalToolStatus()
    {
        var resolver = CurrentResolver();
        ExtJarStatusText.Text = DescribeProbe(resolver.ResolvePlantUmlJar());
        ExtJavaStatusText.Text = DescribeProbe(resolver.ResolveJava());
        // The acknowledgement checkbox can only be changed while at least one path is filled in.
        // Clearing both paths leaves its current checked state as it is.
        ExtLicenseAckCheck.IsEnabled = !string.IsNullOrWhiteSpace(ExtJarPathBox.Text)
            || !string.IsNullOrWhiteSpace(ExtJavaPathBox.Text);
    }

    private static string DescribeProbe(ExternalToolProbe p)
    {
        var source = SourceLabel(p.Source);
        var head = p.Status switch
        {
            ExternalToolStatus.NotConfigured => L.T("Win_Options_ExtNotConfigured", "미지정 — 이 기능은 동작하지 않습니다"),
            ExternalToolStatus.FileMissing => L.F("Win_Options_ExtMissing", "지정한 파일이 없습니다: {0}", p.Path),
            ExternalToolStatus.NotExecutable => L.F("Win_Options_ExtNotExecutable", "실행할 수 있는 파일이 아닙니다: {0}", p.Path),
            ExternalToolStatus.VersionUnknown => L.F("Win_Options_ExtVersionUnknown", "파일은 있으나 판본을 읽지 못했습니다 (출처: {0})", source),
            ExternalToolStatus.Ready => p.Version is { } v
                ? L.F("Win_Options_ExtReady", "사용 준비됨 — {0} (출처: {1})", v, source)
                : L.F("Win_Options_ExtReadyNoVersion", "사용 준비됨 (출처: {0}) — 판본은 「확인」을 누르면 읽습니다", source),
            _ => L.T("Win_Options_ExtNotConfigured", "미지정 — 이 기능은 동작하지 않습니다")
        };
        return string.IsNullOrWhiteSpace(p.Detail) ? head : head + "  |  " + p.Detail;
    }

    private static string SourceLabel(string source) => source switch
    {
        "Settings" => L.T("Win_Options_ExtSourceSettings", "설정"),
        _ => source,
    };

    private void ExtPath_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Runs once in InitializeComponent, before the status text blocks exist — hence the guard.
        if (ExtJarStatusText == null || ExtJavaStatusText == null) return;
        RefreshExternalToolStatus();
    }

    private void ExtBrowseJar_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = L.T("Win_Options_ExtPickJarTitle", "plantuml.jar 파일 선택"),
            Filter = L.T("Win_Options_ExtJarFilter", "JAR 파일 (*.jar)|*.jar|모든 파일|*.*"),
        };
        if (dlg.ShowDialog(this) == true) ExtJarPathBox.Text = dlg.FileName;
    }

    private void ExtBrowseJava_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = L.T("Win_Options_ExtPickJavaTitle", "java 실행 파일 선택"),
            Filter = L.T("Win_Options_ExtJavaFilter", "실행 파일 (*.exe)|*.exe|모든 파일|*.*"),
        };
        if (dlg.ShowDialog(this) == true) ExtJavaPathBox.Text = dlg.FileName;
    }

    private async void ExtVerifyJar_Click(object sender, RoutedEventArgs e)
        => ExtJarStatusText.Text = DescribeProbe(await CurrentResolver().VerifyPlantUmlJarAsync());

    private async void ExtVerifyJava_Click(object sender, RoutedEventArgs e)
        => ExtJavaStatusText.Text = DescribeProbe(await CurrentResolver().VerifyJavaAsync());

    private void ExtClear_Click(object sender, RoutedEventArgs e)
    {
        ExtJarPathBox.Text = "";
        ExtJavaPathBox.Text = "";
        ExtLicenseAckCheck.IsChecked = false;
        RefreshExternalToolStatus();
    }

    private void ExtOpenLicense_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://plantuml.com/license",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            ErrorAlert.Show(this, "Win_Options_ExtLicenseOpen", "라이선스 원문 보기", ex.Message,
                AlertSeverity.Warning, exception: ex);
        }
    }

    private void ApplyExternalTools()
    {
        var paths = AppSettings.Instance.ExternalTools;
        paths.PlantUmlJarPath = (ExtJarPathBox.Text ?? "").Trim();
        paths.JavaExePath = (ExtJavaPathBox.Text ?? "").Trim();

        var acknowledged = ExtLicenseAckCheck.IsChecked == true;
        // The timestamp is taken only on the transition from not acknowledged to acknowledged, so
        // saving again keeps the first acknowledgement time.
        if (acknowledged && !paths.LicenseAcknowledged)
            paths.AcknowledgedAtUtc = DateTime.UtcNow.ToString("o");
        paths.LicenseAcknowledged = acknowledged;
    }

    /// <summary>Fills the shortcut list: every catalog command, with the saved gesture when there
    /// is one and the catalog default when there is not. Conflicts are computed too, so
    /// the list opens already telling the person where attention is needed.</summary>
    private void LoadShortcutRows()
    {
        var overrides = AppSettings.Instance.ShortcutOverrides;
        _shortcutRows.Clear();
        foreach (var cmd in ShortcutCommandCatalog.All)
        {
            // A stored override wins even when it is an empty string, which is how a deliberately
            // unassigned shortcut is kept.
            var gesture = overrides.TryGetValue(cmd.Id, out var saved) ? saved : cmd.DefaultGesture ?? "";
            _shortcutRows.Add(new ShortcutRow(cmd, gesture));
        }
        ShortcutGrid.ItemsSource = _shortcutRows;
        RecomputeShortcutConflicts();
    }

    /// <summary>Re-reads every row's gesture and lists chords that more than one command wants.
    /// Not saved anywhere — this is a warning while the person is still deciding, not a
    /// constraint.</summary>
    private void RecomputeShortcutConflicts()
    {
        var chords = new Dictionary<string, KeyChord>();
        foreach (var row in _shortcutRows)
        {
            // Every flag is cleared first because MarkConflict only ever sets flags; a row whose
            // conflict was resolved would otherwise stay marked.
            row.IsConflict = false;
            // Empty or unparsable gestures are left out of the check, so they never count as
            // conflicting.
            if (KeyGestureParser.TryParse(row.Gesture, out var c, out _) && c is not null)
                chords[row.CommandId] = c;
        }

        var conflicts = ShortcutConflictChecker.Find(chords);
        var lines = new List<string>();
        foreach (var conflict in conflicts)
        {
            MarkConflict(conflict.CommandIdA);
            MarkConflict(conflict.CommandIdB);
            lines.Add(L.F("SC_ConflictWith", "'{0}' 와(과) '{1}' 이(가) {2} 로 충돌해요.",
                LabelOf(conflict.CommandIdA), LabelOf(conflict.CommandIdB), conflict.Gesture));
        }
        ShortcutConflictText.Text = lines.Count == 0 ? "" : string.Join("\n", lines);
        // IsConflict raises no change notification of its own, so every row is refreshed to update
        // ConflictLabel.
        foreach (var row in _shortcutRows)
            row.RaiseChanged();
    }

    private void MarkConflict(string commandId)
    {
        var row = _shortcutRows.FirstOrDefault(r => r.CommandId == commandId);
        if (row is not null)
            row.IsConflict = true;
    }

    private string LabelOf(string commandId)
        => _shortcutRows.FirstOrDefault(r => r.CommandId == commandId)?.FunctionLabel ?? commandId;

    private void ShortcutGrid_DoubleClick(object sender, MouseButtonEventArgs e)
        => RebindSelectedShortcut();

    private void RebindShortcut_Click(object sender, RoutedEventArgs e)
        => RebindSelectedShortcut();

    /// <summary>Opens the capture dialog for the selected row. A combination already held by
    /// another row is allowed but confirmed first — stopping would mean that no single function can gain a new key until a third is freed
    /// first, which in a long function list turns every rebinding into a chain of edits.</summary>
    private void RebindSelectedShortcut()
    {
        if (ShortcutGrid.SelectedItem is not ShortcutRow row)
            return;

        var dialog = new KeyCaptureDialog(this);
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.Result))
            return;

        var gesture = dialog.Result;
        // An unparsable gesture skips the duplicate check and is stored as captured.
        if (KeyGestureParser.TryParse(gesture, out var newChord, out _) && newChord is not null)
        {
            var holders = _shortcutRows
                .Where(r => r.CommandId != row.CommandId)
                .Where(r => KeyGestureParser.TryParse(r.Gesture, out var c, out _) && c is not null && c.Equals(newChord))
                .Select(r => r.FunctionLabel)
                .ToList();
            if (holders.Count > 0)
            {
                var ask = MessageBox.Show(this,
                    L.F("SC_ConflictConfirm", "'{0}' 은(는) 이미 '{1}' 에 배정돼 있어요. 그래도 덮어쓸까요?",
                        gesture, string.Join(", ", holders)),
                    L.T("SC_ConflictBlockTitle", "단축키 충돌"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (ask != MessageBoxResult.Yes)
                    return;
            }
        }

        row.Gesture = gesture;
        RecomputeShortcutConflicts();
    }

    /// <summary>Puts the selected function back to its shipped gesture. Per-row rather than only
    /// the wholesale restore below, because losing track of one customisation is the
    /// usual reason this is reached for.</summary>
    private void RestoreShortcut_Click(object sender, RoutedEventArgs e)
    {
        if (ShortcutGrid.SelectedItem is not ShortcutRow row)
            return;
        row.Gesture = row.DefaultGesture;
        RecomputeShortcutConflicts();
    }

    private void RestoreAllShortcuts_Click(object sender, RoutedEventArgs e)
    {
        foreach (var row in _shortcutRows)
            row.Gesture = row.DefaultGesture;
        RecomputeShortcutConflicts();
    }

    /// <summary>Saves only what differs from the shipped defaults. A function without a stored
    /// gesture gets its default from the catalog, so functions added later keep theirs.</summary>
    private void ApplyShortcutOverrides()
    {
        var settings = AppSettings.Instance;
        // Overrides are rebuilt from scratch, so a row reset to its default drops its stored
        // entry. The comparison is ordinal, so a difference only in letter case is saved as an
        // override.
        settings.ShortcutOverrides.Clear();
        foreach (var row in _shortcutRows)
        {
            var gesture = row.Gesture ?? "";
            var shipped = row.DefaultGesture ?? "";
            if (!string.Equals(gesture, shipped, StringComparison.Ordinal))
                settings.ShortcutOverrides[row.CommandId] = gesture;
        }
    }

    private void AddDefaultCol_Click(object sender, RoutedEventArgs e)
        => _defaultColumns.Add(new DefaultColumnDef { DataType = "VARCHAR2", LengthPrecision = "100" });

    private void RemoveDefaultCol_Click(object sender, RoutedEventArgs e)
    {
        if (DefaultColGrid.SelectedItem is DefaultColumnDef col)
            _defaultColumns.Remove(col);
    }

    private void DictActive_Click(object sender, RoutedEventArgs e)
    {
        // Checkbox toggled - save state and reload
        TermDictionaryService.Instance.SaveAndReload();
        RefreshDictList();
    }

    private void AddDict_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title  = L.T("Win_Options_PickXlsTitle", "용어사전 XLS/XLSX 파일 선택"),
            Filter = L.T("Win_Options_XlsFilter", "Excel 파일 (*.xls;*.xlsx)|*.xls;*.xlsx|모든 파일|*.*"),
        };
        if (dlg.ShowDialog(this) != true) return;

        var name = Path.GetFileNameWithoutExtension(dlg.FileName);
        try
        {
            var (_, msg) = TermDictionaryService.Instance.AddDictionary(dlg.FileName, name);
            DictStatusText.Text = msg;
            RefreshDictList();
        }
        catch (Exception ex)
        {
            ErrorAlert.Show(this, "Win_Options_DictAddTitle", "용어사전 추가",
                L.F("Win_Options_DictReadError", "파일 읽기 오류: {0}", ex.Message), AlertSeverity.Error,
                exception: ex);
        }
    }

    private void RemoveDict_Click(object sender, RoutedEventArgs e)
    {
        if (DictList.SelectedItem is not TermDictionary dict) return;
        if (MessageBox.Show(this,
                L.F("Win_Options_DictRemoveConfirm", "'{0}' 사전을 목록에서 제거하시겠습니까?", dict.Name),
                L.T("Win_Options_DictRemoveTitle", "용어사전 삭제"),
                MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;

        TermDictionaryService.Instance.RemoveDictionary(dict);
        RefreshDictList();
    }

    private void ReloadDict_Click(object sender, RoutedEventArgs e)
    {
        TermDictionaryService.Instance.RebuildLookup();
        RefreshDictList();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        _uiScaleApplyTimer.Stop();

        // Commits a cell still being edited; otherwise the last typed value would not reach
        // _defaultColumns before it is copied.
        DefaultColGrid.CommitEdit(DataGridEditingUnit.Row, true);

        var s = AppSettings.Instance;

        // Default columns
        s.UseDefaultColumns = ChkUseDefaults.IsChecked == true;
        // New DefaultColumnDef instances are created in both directions, so edits in the grid do
        // not reach the settings object until Save.
        s.DefaultColumns.Clear();
        foreach (var c in _defaultColumns)
            s.DefaultColumns.Add(new DefaultColumnDef
            {
                PrimaryKey     = c.PrimaryKey,
                NotNull        = c.NotNull,
                LogicalName    = c.LogicalName,
                Name           = c.Name,
                DataType       = c.DataType,
                LengthPrecision= c.LengthPrecision,
                DefaultValue   = c.DefaultValue,
            });

        // Shortcuts
        ApplyShortcutOverrides();

        // External tools
        ApplyExternalTools();

        // Save-default preference
        ApplySaveDefault();

        // Fonts are persisted before s.Save(). If saving the settings fails, the dialog stays open
        // and the new fonts stay applied.
        FontApplyResult fontResult = FontManager.Apply(DraftFontPreferences(), true);
        if (!fontResult.Succeeded)
        {
            Serilog.Log.Warning("Failed to apply font settings: {Reason}", fontResult.FailureReason);
        }

        // When saving fails, the dialog remains open and DialogResult stays unset, so closing it
        // afterwards reverts the font preview in OnClosed.
        if (!s.Save())
        {
            SaveStatusText.Text = L.F("Win_Options_SaveFailed", "설정을 저장하지 못했습니다: {0}", s.LastSaveError ?? "");
            return;
        }
        SaveStatusText.Text = L.T("Win_Options_Saved", "설정을 저장했습니다.");
        (Owner as MainWindow)?.ReloadShortcuts();
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        _uiScaleApplyTimer.Stop();
        // Revert to the saved fonts. OnClosed would also catch this path, but doing it
        // here as well keeps the revert owned by the buttons rather than implied by a
        // lifecycle hook — see OnClosed for the rationale.
        FontManager.Apply(_originalFonts, false);
        DialogResult = false;
        Close();
    }

    /// <summary>One row of the shortcut grid: a catalog command with its current gesture.</summary>
    public sealed class ShortcutRow : INotifyPropertyChanged
    {
        private string _gesture;

        public ShortcutRow(ShortcutCommand cmd, string gesture)
        {
            CommandId = cmd.Id;
            DefaultGesture = cmd.DefaultGesture ?? "";
            // Untranslated keys fall back to the raw group key, and labels fall back to the
            // command id.
            GroupLabel = StripMnemonic(L.T(cmd.GroupKey, cmd.GroupKey));
            FunctionLabel = StripMnemonic(L.T(cmd.LabelKey, cmd.Id));
            _gesture = gesture ?? "";
        }

        public string CommandId { get; }

        public string DefaultGesture { get; }

        public string GroupLabel { get; }

        public string FunctionLabel { get; }

        public string Gesture
        {
            get => _gesture;
            set
            {
                // Null is stored as "" so the comparisons with DefaultGesture in
                // ApplyShortcutOverrides treat no gesture and an empty gesture the same way.
                _gesture = value ?? "";
                RaiseChanged();
            }
        }

        public bool IsConflict { get; set; }

        public string GestureLabel => string.IsNullOrWhiteSpace(Gesture)
            ? L.T("SC_Unassigned", "(미할당)")
            : Gesture;

        public string ConflictLabel => IsConflict
            ? L.T("SC_ConflictMark", "⚠ 충돌")
            : "";

        public event PropertyChangedEventHandler? PropertyChanged;

        public void RaiseChanged()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Gesture)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GestureLabel)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConflictLabel)));
        }

        /// <summary>Removes access-key markers such as "(_F)" and "_" from menu captions.</summary>
        private static string StripMnemonic(string s)
            => Regex.Replace(s ?? "", @"\(_.\)", "").Replace("_", "").Trim();
    }
}
