/*
 * Draws a chart with OxyPlot from a DataTable passed in at construction. Window_Loaded fills the X
 * combo with all columns and the Y list with numeric columns from IDataPainterService, or shows a
 * placeholder and disables drawing when the table has no rows. DrawBtn_Click builds ChartData on a
 * worker thread and turns it into a Bar, Line, Pie or Scatter PlotModel, each starting from
 * CreateBaseModel. ExportPngBtn_Click saves whichever model is shown. The window also follows the
 * shared tutorial state and detaches from it when closed.
 */
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Services;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using SelectionMode = System.Windows.Controls.SelectionMode;

namespace MelraFen.UI.Views;

public partial class DataPainterWindow : Window
{
    private readonly IDataPainterService _svc;
    /// <summary>
    /// The same table is read for the column lists, the row count and every chart drawn from this
    /// window.
    /// </summary>
    private readonly DataTable _data;

    public DataPainterWindow(IDataPainterService svc, DataTable data)
    {
        InitializeComponent();
        _svc = svc;
        _data = data;

        AggregateCombo.ItemsSource = new[] { "Sum", "Average", "Count", "Max", "Min" };
        AggregateCombo.SelectedIndex = 0;
        // TutorialState is a shared singleton whose event would otherwise keep a reference to this
        // window, so the handler is removed when the window closes.
        Closed += (_, _) => MelraFen.UI.Tutorial.TutorialState.Instance.OnChanged -= TutorialState_OnChanged;
    }

    /// <summary>
    /// Shows the data-painter tutorial again whenever the shared tutorial state changes.
    /// </summary>
    private void TutorialState_OnChanged(object? sender, EventArgs e) =>
        MelraFen.UI.Tutorial.TutorialController.Instance.Show(this, "data-painter");

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        MelraFen.UI.Tutorial.TutorialController.Instance.Show(this, "data-painter");
        // Removing before adding keeps exactly one subscription even if Loaded fires again for
        // this window.
        MelraFen.UI.Tutorial.TutorialState.Instance.OnChanged -= TutorialState_OnChanged;
        MelraFen.UI.Tutorial.TutorialState.Instance.OnChanged += TutorialState_OnChanged;

        if (_data.Rows.Count == 0)
        {
            PlotView.Model = new OxyPlot.PlotModel
            {
                Title = MelraFen.UI.Themes.L.T("Win_DataPainter_NoData", "데이터 없음"),
                Subtitle = MelraFen.UI.Themes.L.T("Win_DataPainter_NoDataHint", "쿼리 실행 후 DataPainter를 열어주세요."),
            };
            // With drawing disabled and the column lists left unfilled, nothing can be charted
            // from an empty table.
            DrawBtn.IsEnabled = false;
            DataInfoText.Text = MelraFen.UI.Themes.L.T("Win_DataPainter_NoRows", "행 없음");
            return;
        }

        var allCols = _svc.GetAllColumns(_data);
        var numericCols = _svc.GetNumericColumns(_data);

        XColumnCombo.ItemsSource = allCols;
        // The first items are preselected so a chart can be drawn at once; if no column is numeric
        // the Y list stays empty and Draw shows a warning.
        if (allCols.Count > 0) XColumnCombo.SelectedIndex = 0;

        YColumnList.ItemsSource = numericCols;
        if (numericCols.Count > 0) YColumnList.SelectedIndex = 0;

        DataInfoText.Text = MelraFen.UI.Themes.L.F("Win_DataPainter_RowCount", "데이터 {0:N0}행", _data.Rows.Count);
    }

    // ── 파이 차트: Y컬럼 단일 선택 ──────────────────────────
    private void RbPie_Checked(object sender, RoutedEventArgs e)
    {
        // Guards against the handler running before YColumnList is assigned, which can happen
        // while InitializeComponent is still loading the XAML.
        if (YColumnList == null) return;
        // Clearing before switching to Single stops several selected columns from being carried
        // into a pie chart.
        YColumnList.SelectedItems.Clear();
        YColumnList.SelectionMode = SelectionMode.Single;
    }

    private void RbPie_Unchecked(object sender, RoutedEventArgs e)
    {
        if (YColumnList == null) return;
        YColumnList.SelectionMode = SelectionMode.Multiple;
    }

    // ── 그리기 ────────────────────────────────────────────────────────
    private async void DrawBtn_Click(object sender, RoutedEventArgs e)
    {
        // With no X column selected there is nothing to draw, so it returns without a message.
        if (XColumnCombo.SelectedItem is not string xCol) return;

        // SelectedItem gives the first selected Y column, and that single name is what
        // BuildChartData receives.
        if (YColumnList.SelectedItem is not string yCol)
        {
            MessageBox.Show(MelraFen.UI.Themes.L.T("Win_DataPainter_PickYColumn", "Y축 컬럼을 1개 이상 선택하세요."),
                            MelraFen.UI.Themes.L.T("Win_DataPainter_ConfigErrorTitle", "DataPainter — 설정 오류"),
                            MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var chartKind = GetSelectedChartKind();
        // Disabling the button stops a second click from starting an overlapping draw; the finally
        // block re-enables it after success or error.
        DrawBtn.IsEnabled = false;

        try
        {
            // BuildChartData runs off the UI thread so a large table does not freeze the window,
            // and the await resumes on the UI thread where PlotView may be touched.
            var chart = await Task.Run(() => _svc.BuildChartData(_data, xCol, yCol, chartKind));

            // Any other kind falls back to a bar chart.
            PlotView.Model = chartKind switch
            {
                ChartKind.Bar      => BuildBarModel(chart),
                ChartKind.Line     => BuildLineModel(chart),
                ChartKind.Pie      => BuildPieModel(chart),
                ChartKind.Scatter  => BuildScatterModel(chart),
                _                  => BuildBarModel(chart),
            };
            // Passing true makes OxyPlot reread the series data rather than only repaint.
            PlotView.InvalidatePlot(true);

            DataInfoText.Text = MelraFen.UI.Themes.L.F("Win_DataPainter_RowCount", "데이터 {0:N0}행", _data.Rows.Count);
        }
        catch (Exception ex)
        {
            MelraFen.UI.Helpers.ErrorAlert.Show(this, string.Empty, "DataPainter", "차트 생성 오류: " + ex.Message, MelraFen.UI.Helpers.AlertSeverity.Error, exception: ex);
        }
        finally
        {
            DrawBtn.IsEnabled = true;
        }
    }

    // ── PNG 저장 ─────────────────────────────────────────────────────
    private void ExportPngBtn_Click(object sender, RoutedEventArgs e)
    {
        if (PlotView.Model == null)
        {
            MessageBox.Show(MelraFen.UI.Themes.L.T("Win_DataPainter_DrawFirst", "먼저 차트를 그려주세요."), "DataPainter", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The default name embeds the current time to the second in the form yyyyMMdd_HHmmss.
        var dlg = new SaveFileDialog
        {
            Filter   = MelraFen.UI.Themes.L.T("Win_DataPainter_PngFilter", "PNG 이미지 (*.png)|*.png"),
            FileName = $"DataPainter_{DateTime.Now:yyyyMMdd_HHmmss}",
        };

        if (dlg.ShowDialog() != true) return;

        try
        {
            // Uses the view's on-screen size truncated to whole pixels, so 812.6 becomes 812;
            // before layout ActualWidth is 0 and the export falls back to 1920 by 1080.
            int w = (int)(PlotView.ActualWidth  > 0 ? PlotView.ActualWidth  : 1920);
            int h = (int)(PlotView.ActualHeight > 0 ? PlotView.ActualHeight : 1080);

            var exporter = new PngExporter { Width = w, Height = h };
            // The using declaration closes the file even if Export throws, and the catch then
            // reports the failure.
            using var stream = File.Create(dlg.FileName);
            exporter.Export(PlotView.Model, stream);

            MessageBox.Show(MelraFen.UI.Themes.L.F("Win_DataPainter_PngSaved", "PNG 저장 완료:\n{0}", dlg.FileName), "DataPainter",
                            MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MelraFen.UI.Helpers.ErrorAlert.Show(this, string.Empty, "DataPainter", "PNG 저장 실패: " + ex.Message, MelraFen.UI.Helpers.AlertSeverity.Error, exception: ex);
        }
    }

    // ── OxyPlot 모델 생성 ─────────────────────────────────────────────

    private static PlotModel BuildBarModel(ChartData chart)
    {
        var model = CreateBaseModel(chart);

        var barSeries = new BarSeries
        {
            FillColor = OxyColor.FromRgb(100, 180, 255)
        };
        // A category index of -1 lets bar i take position i, lining up with Labels[i].
        for (int i = 0; i < chart.Values.Length; i++)
            barSeries.Items.Add(new BarItem(chart.Values[i], -1));

        model.Series.Add(barSeries);
        // BarSeries draws horizontal bars, so the labels go on the left axis and the values along
        // the bottom.
        model.Axes.Add(new CategoryAxis { Position = AxisPosition.Left, ItemsSource = chart.Labels });
        model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom });
        return model;
    }

    private static PlotModel BuildLineModel(ChartData chart)
    {
        var model = CreateBaseModel(chart);

        var lineSeries = new LineSeries
        {
            Color       = OxyColor.FromRgb(100, 220, 100),
            MarkerType  = MarkerType.Circle,
            MarkerSize  = 4,
        };
        // X is the item index, which the CategoryAxis maps to Labels[i]; three values give points
        // at 0, 1 and 2.
        for (int i = 0; i < chart.Values.Length; i++)
            lineSeries.Points.Add(new DataPoint(i, chart.Values[i]));

        model.Series.Add(lineSeries);
        model.Axes.Add(new CategoryAxis { Position = AxisPosition.Bottom, ItemsSource = chart.Labels });
        model.Axes.Add(new LinearAxis { Position = AxisPosition.Left });
        return model;
    }

    private static PlotModel BuildPieModel(ChartData chart)
    {
        var model = CreateBaseModel(chart);

        // AngleSpan 360 with StartAngle 0 draws a full circle, and InsideLabelPosition 0.8 places
        // labels near the rim.
        var pieSeries = new PieSeries
        {
            StrokeThickness  = 1,
            InsideLabelPosition = 0.8,
            AngleSpan        = 360,
            StartAngle       = 0,
        };
        for (int i = 0; i < chart.Values.Length; i++)
            pieSeries.Slices.Add(new PieSlice(chart.Labels[i], chart.Values[i]));

        model.Series.Add(pieSeries);
        return model;
    }

    private static PlotModel BuildScatterModel(ChartData chart)
    {
        var model = CreateBaseModel(chart);

        var scatterSeries = new ScatterSeries
        {
            MarkerType = MarkerType.Circle,
            MarkerSize = 5,
            MarkerFill = OxyColor.FromRgb(255, 160, 60),
        };
        for (int i = 0; i < chart.Values.Length; i++)
            scatterSeries.Points.Add(new ScatterPoint(i, chart.Values[i]));

        model.Series.Add(scatterSeries);
        model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom });
        model.Axes.Add(new LinearAxis { Position = AxisPosition.Left });
        return model;
    }

    private static PlotModel CreateBaseModel(ChartData chart)
    {
        // For example, YLabel SALES and XLabel REGION give the title SALES by REGION.
        var title = $"{chart.YLabel} by {chart.XLabel}";
        // Shared styling for all four chart kinds; each builder then adds its own series and axes
        // to this model.
        return new PlotModel
        {
            Title                = title,
            Background           = OxyColors.Transparent,
            TextColor            = OxyColors.LightGray,
            PlotAreaBorderColor  = OxyColor.FromRgb(80, 80, 80),
        };
    }

    /// <summary>
    /// The buttons are checked in the order Line, Pie, Scatter, and when none of them is checked
    /// the kind is Bar.
    /// </summary>
    private ChartKind GetSelectedChartKind() =>
        RbLine.IsChecked == true ? ChartKind.Line :
        RbPie.IsChecked  == true ? ChartKind.Pie  :
        RbScatter.IsChecked == true ? ChartKind.Scatter :
        ChartKind.Bar;
}
