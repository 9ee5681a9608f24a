/*
 * Drives the main query window's result panel, editor commands, connections and saving, all
 * centred on the currently selected SQL tab. The Subscribe methods move the toast and
 * execution-failure handlers from the previously selected tab to the new one. The row-count chip,
 * row-limit banner and empty-result overlay are all recomputed from that tab's ResultData and
 * truncation flags. Keyboard shortcuts are registered by id into a shared registry, and a
 * dispatcher fed by PreviewKeyDown runs them. Connecting starts a capability probe for the new
 * session. Saving is routed through SaveTargetResolver to either a file or a workspace work item.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MelraFen.Core.Capabilities;
using MelraFen.Core.Capabilities.Oracle;
using MelraFen.Core.Connection;
using MelraFen.Core.Workspace;
using MelraFen.UI.Controllers;
using MelraFen.UI.Helpers;
using MelraFen.UI.Input;
using MelraFen.UI.Services;
using MelraFen.UI.ViewModels;
using MelraFen.UI.Settings;
using MelraFen.UI.Themes;
using MelraFen.UI.Views;
using Microsoft.Win32;
using Serilog;

namespace MelraFen.UI;

public partial class MainWindow : Window
{
	private void RenderRaKatex()
	{
		// Until the WebView reports ready, nothing is rendered and the call simply returns.
		if (!_raWebViewReady)
		{
			return;
		}
		string algebra;
		// A view mode of 1 selects the minimal algebra; any other value uses the full form. With
		// no subscribed tab the text is empty.
		if (_raViewMode != 1)
		{
			algebra = _subscribedRaTab?.RelationalAlgebra ?? string.Empty;
		}
		else
		{
			algebra = _subscribedRaTab?.RelationalAlgebraMinimal ?? string.Empty;
		}
		// Theme brushes are looked up on every render, so a re-render after a theme switch picks
		// up the new colours. A missing resource reaches BrushToHex as null.
		string background = RelationalAlgebraHtmlService.BrushToHex(TryFindResource("BackgroundLight") as Brush);
		string foreground = RelationalAlgebraHtmlService.BrushToHex(TryFindResource("ForegroundBrush") as Brush);
		string accent = RelationalAlgebraHtmlService.BrushToHex(TryFindResource("TextAccentBrush") as Brush);
		string subtle = RelationalAlgebraHtmlService.BrushToHex(TryFindResource("SubtleBrush") as Brush);
		// The final flag is true when the algebra is blank, so the builder is told to draw its
		// empty state rather than an empty formula.
		string html = _raHtmlService.BuildPrettified(algebra, background, foreground, accent, subtle, string.IsNullOrWhiteSpace(algebra));
		RaWebView.NavigateToString(html);
	}

	private void SubscribeSelectedTabToast()
	{
		// Detaching before attaching means a tab switch stops the old tab from reaching this
		// window, and repeated calls never stack a second handler on the same tab.
		if (_subscribedToastTab != null)
		{
			_subscribedToastTab.PropertyChanged -= OnTabToastChanged;
		}
		_subscribedToastTab = VM.SelectedSqlTab;
		if (_subscribedToastTab != null)
		{
			_subscribedToastTab.PropertyChanged += OnTabToastChanged;
		}
	}

	private void OnTabToastChanged(object sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName != "ToastStatus")
		{
			return;
		}
		if (sender is not QueryTabViewModel tab)
		{
			return;
		}
		// A status equal to the enum default is treated as cleared, so no auto-close timer is
		// started for it.
		if (tab.ToastStatus == default)
		{
			return;
		}
		StartToastAutoClose(tab);
	}

	private void SubscribeSelectedTabExecutionFailed()
	{
		// This follows the same detach-then-attach pattern as the toast subscription, so only the
		// selected tab's failures are shown.
		if (_subscribedFailTab != null)
		{
			_subscribedFailTab.ExecutionFailed -= OnExecutionFailed;
		}
		_subscribedFailTab = VM.SelectedSqlTab;
		if (_subscribedFailTab != null)
		{
			_subscribedFailTab.ExecutionFailed += OnExecutionFailed;
		}
	}

	private void OnExecutionFailed(ExecError e)
	{
		// The jump hint is added only when the error carries a line, which is the same condition
		// that triggers GoToLine below. The message therefore never promises a jump that doesn't
		// happen.
		string message = e.Line.HasValue
			? e.Message + "\n\n" + L.T("Exec_Error_JumpHint", "확인을 누르면 오류 위치로 이동해요.")
			: e.Message;
		// When the row limit wrapped the statement, the note explains that e.Sql shown in the
		// alert is the wrapped form, not the text the user typed.
		if (e.WrappedByRowLimit)
		{
			message = message + "\n\n" + L.T("Err_Detail_SqlRewritten", "행수 제한 때문에 도구가 원문을 이 모양으로 감싸서 보냈어요. 「최대」를 「전체」로 바꾸면 원문 그대로 보냅니다.");
		}
		// The cursor jump runs only after Show returns.
		ErrorAlert.Show(this, "Exec_Error_Title", "SQL 실행 오류", message, AlertSeverity.Error, e.Sql, null);
		if (e.Line.HasValue)
		{
			_editor.GoToLine(e.Line.Value);
		}
	}

	private void UpdateConnectionStatus()
	{
		if (VM.IsConnected)
		{
			Color connectedColor = Color.FromRgb(78, 201, 176);
			// A fresh gray brush is created on every connected update, so the fade to the
			// connected colour always restarts from gray. The label switches to the final colour
			// at once.
			SolidColorBrush dotBrush = new SolidColorBrush(Colors.Gray);
			ConnDot.Fill = dotBrush;
			ColorAnimation fadeIn = new ColorAnimation(Colors.Gray, connectedColor, new Duration(TimeSpan.FromMilliseconds(350)));
			dotBrush.BeginAnimation(SolidColorBrush.ColorProperty, fadeIn);
			ConnLabel.Text = VM.ConnectedAs ?? L.T("App_Connected", "연결됨");
			ConnLabel.Foreground = new SolidColorBrush(connectedColor);
			return;
		}
		ConnDot.Fill = new SolidColorBrush(Colors.Gray);
		ConnLabel.Text = L.T("App_NotConnected", "미연결");
		// If the SubtleBrush resource is missing, the null cast falls back to gray.
		ConnLabel.Foreground = (Brush)TryFindResource("SubtleBrush") ?? new SolidColorBrush(Colors.Gray);
	}

	private string ComposeRowCountChip(int total, int selRows, int selCells)
	{
		// With no rows the chip is empty, even if cells are selected.
		if (total <= 0)
		{
			return "";
		}
		QueryTabViewModel tab = VM.SelectedSqlTab;
		string totalText = total.ToString("N0");
		// Selection detail appears only for more than one selected cell. For example, total 1234,
		// selRows 2 and selCells 6 gives "1,234" rows with 2 rows and 6 cells. A single selected
		// cell falls through to the plain count.
		if (selCells > 1)
		{
			// The comparison with != true treats a missing tab as not truncated.
			if (tab?.IsResultTruncated != true)
			{
				return L.F("Status_SelectionInfo", "{0}행 중 {1}행 · 셀 {2}개 선택", totalText, selRows, selCells);
			}
			return L.F("Status_SelectionInfo_Capped", "{0}행(상한) 중 {1}행 · 셀 {2}개 선택", totalText, selRows, selCells);
		}
		if (tab?.IsResultTruncated == true)
		{
			return L.F("Status_RowCount_Capped", "{0}행 (상한)", totalText);
		}
		// The "all" wording is used only when the tab's limit is Unlimited and the result was not
		// truncated.
		if (tab?.RowLimit == MelraFen.Core.SqlAnalysis.RowLimitPolicy.Unlimited)
		{
			return L.F("Status_RowCount_All", "{0}행 (전체)", totalText);
		}
		return L.F("Status_RowCount", "{0}행", totalText);
	}

	private void UpdateRowCount()
	{
		DataTable data = VM.SelectedSqlTab?.ResultData;
		int total = data == null ? 0 : data.Rows.Count;
		// Selection counts are reset to zero here. The grid's selection events then restore the
		// detailed form through UpdateSelectionLabel.
		RowCountLabel.Text = ComposeRowCountChip(total, 0, 0);
		UpdateResultEmptyOverlay();
		UpdateRowLimitBanner();
	}

	private void UpdateRowLimitBanner()
	{
		// If either banner element is null, nothing is changed.
		if (RowLimitBanner == null || RowLimitBannerText == null)
		{
			return;
		}
		QueryTabViewModel tab = VM.SelectedSqlTab;
		DataTable data = tab?.ResultData;
		bool truncated = tab?.IsResultTruncated ?? false;
		// The table has rows but its DefaultView shows none, which means an active filter hid
		// every row. For example, 500 capped rows with a filter that matches none give the message
		// that the search only covered the capped rows.
		bool filteredEmpty = data != null && data.Rows.Count > 0 && data.DefaultView.Count == 0;
		if (truncated && filteredEmpty)
		{
			RowLimitBannerText.Text = L.F("Res_Filter_Empty_Capped", "상한 {0:N0}행 안에서는 찾지 못했어요. 상한을 올리면 더 찾을 수 있어요.", tab.AppliedRowLimit);
		}
		else if (truncated)
		{
			RowLimitBannerText.Text = tab.ResultTruncationNotice;
		}
		// The banner is shown only for truncated results. When it is hidden, its text is left as
		// it was.
		RowLimitBanner.Visibility = truncated ? Visibility.Visible : Visibility.Collapsed;
	}

	private bool ConfirmExportIfTruncated(QueryTabViewModel tab)
	{
		// A missing or untruncated tab needs no confirmation. Otherwise only OK allows the export.
		if (tab?.IsResultTruncated != true)
		{
			return true;
		}
		return MessageBox.Show(this,
			L.F("Res_Export_Truncated_Confirm", "지금 표에는 상한 {0:N0}행까지만 들어 있어요. 이대로 내보낼까요?", tab.AppliedRowLimit),
			L.T("Res_Export_Truncated_Title", "잘린 결과 내보내기"),
			MessageBoxButton.OKCancel,
			MessageBoxImage.Warning) == MessageBoxResult.OK;
	}

	private void UpdateResultEmptyOverlay()
	{
		try
		{
			UpdateResultEmptyOverlayCore();
		}
		finally
		{
			// Because this runs in finally, the view-mode refresh happens after every early return
			// in the core method, and even if that method throws.
			_viewMode?.Refresh();
		}
	}

	private void UpdateResultEmptyOverlayCore()
	{
		if (ResultEmptyOverlay == null)
		{
			return;
		}
		DataTable data = VM.SelectedSqlTab?.ResultData;
		// The filter bar is rebound on every update, including to null when there is no result.
		ResultFilterBar?.Bind(data);
		// There are three states here: rows hide the overlay, a table with zero rows gives the "no
		// data" hint, and no table at all gives the "run a query" hint.
		if (data != null && data.Rows.Count > 0)
		{
			ResultEmptyOverlay.Visibility = Visibility.Collapsed;
			return;
		}
		ResultEmptyOverlay.Visibility = Visibility.Visible;
		if (data != null && data.Rows.Count == 0)
		{
			ResultEmptyTitle.Text = L.T("Res_Empty_NoRows_Title", "조회된 데이터가 없습니다");
			ResultEmptyHint.Text = L.T("Res_Empty_NoRows_Hint", "WHERE 조건을 확인하거나 완화해 보세요.");
			return;
		}
		ResultEmptyTitle.Text = L.T("Res_Empty_NotRun_Title", "F5 를 눌러 쿼리를 실행하세요");
		ResultEmptyHint.Text = L.T("Res_Empty_NotRun_Hint", "에디터에 SQL을 입력한 뒤 F5 또는 상단 [실행] 버튼을 클릭하면 결과가 여기에 표시됩니다.");
	}

	private void ResultDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		UpdateSelectionLabel();
	}

	private void ResultDataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
	{
		UpdateSelectionLabel();
	}

	private void UpdateSelectionLabel()
	{
		int total = VM.SelectedSqlTab?.ResultData?.Rows.Count ?? 0;
		(int selRows, int selCells) = _resultGrid.SelectionSummary();
		RowCountLabel.Text = ComposeRowCountChip(total, selRows, selCells);
	}

	private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		// Before InitShortcuts sets the dispatcher, key presses are not dispatched.
		_shortcuts?.Dispatch(e);
	}

	private void InitShortcuts()
	{
		ShortcutRegistry registry = _shortcutRegistry;
		// One shared args instance is passed to every click handler that is reused as a shortcut
		// action.
		RoutedEventArgs empty = new RoutedEventArgs();
		// Invoke checks CanExecute, so a missing selected tab (a null command) turns the shortcut
		// into a no-op.
		registry.Register("File.NewQuery", () => Invoke(VM.AddQueryTabCommand));
		registry.Register("File.Open", () => OpenSql_Click(this, empty));
		registry.Register("File.Save", () => SaveSql_Click(this, empty));
		registry.Register("File.SaveAs", () => SaveSqlAsFile_Click(this, empty));
		registry.Register("Run.Execute", () => Invoke(VM.SelectedSqlTab?.ExecuteCommand));
		registry.Register("Run.ExecuteSel", () => ExecuteSelected_Click(this, empty));
		registry.Register("Run.ExplainPlan", () => Invoke(VM.SelectedSqlTab?.ExplainPlanCommand));
		registry.Register("Run.Cancel", () => Invoke(VM.SelectedSqlTab?.CancelExecutionCommand));
		registry.Register("Run.AnalyzeOnly", () => Invoke(VM.SelectedSqlTab?.AnalyzeOnlyCommand));
		registry.Register("Edit.Format", () => FormatSql_Click(this, empty));
		registry.Register("Edit.Upper", () => ToUpperSql_Click(this, empty));
		registry.Register("Edit.Lower", () => ToLowerSql_Click(this, empty));
		registry.Register("Fav.Add", () => AddFavorite_Click(this, empty));
		registry.Register("Fav.QuickSearch", () => QuickSearch_Click(this, empty));
		registry.Register("Object.Refresh", () => RefreshObjectTree_Click(this, empty));
		registry.Register("Help.TutorialToggle", () => Tutorial_Toggle_Click(this, empty));
		_shortcuts = new ShortcutDispatcher(registry, (string status) =>
		{
			// Status text from the dispatcher goes to the status bar, with null turned into an
			// empty string.
			VM.StatusBar = status ?? string.Empty;
		});
		// This must run after all registrations so that menu items show the registered gestures.
		ApplyMenuGestures();
	}

	private void ExecuteSelected_Click(object sender, RoutedEventArgs e)
	{
		Invoke(VM.SelectedSqlTab?.ExecuteSelectionCommand);
	}

	private void FormatSql_Click(object sender, RoutedEventArgs e)
	{
		// 메뉴·단축키로 정리해도 편집기의 「SQL 정리」처럼 되돌리기(Ctrl+Z)로 돌아갈 수 있게 한다.
		_editor.RunUndoable(FormatSqlFromEditor);
	}

	/// <summary>
	/// SQL 정리 — 선택된 쿼리 탭의 글을 Core 의 SQL 정리기로 다듬는다. PL/SQL 블록은 정리기가 건너뛰므로 글을 그대로 둔다.
	/// </summary>
	public void FormatSqlFromEditor()
	{
		QueryTabViewModel tab = VM.SelectedSqlTab;
		// A missing tab and whitespace-only text both just report that there is nothing to format.
		if (tab == null || string.IsNullOrWhiteSpace(tab.SqlText))
		{
			VM.StatusBar = L.T("Status_FormatNothing", "정리할 SQL 이 없어요.");
			return;
		}
		MelraFen.Core.Services.SqlFormatOutcome outcome = MelraFen.Core.Services.SqlFormatterService.FormatForEditorEx(tab.SqlText);
		// When the formatter skips the text, it is left untouched and only the status changes.
		if (outcome.Skipped)
		{
			VM.StatusBar = L.T("Status_FormatSkipped", "PL/SQL 블록은 정리하지 않았어요 — 글은 그대로예요.");
			return;
		}
		// The whole tab text is replaced. The undo wrapper in FormatSql_Click is what lets Ctrl+Z
		// restore it.
		tab.SqlText = outcome.Text;
		VM.StatusBar = L.T("Status_Formatted", "SQL 을 정리했어요.");
	}

	private void ToUpperSql_Click(object sender, RoutedEventArgs e)
	{
		// The status is set only when TransformText reports that it changed something.
		if (_editor.TransformText(text => text.ToUpperInvariant()))
		{
			VM.StatusBar = L.T("Status_ToUpper", "대문자로 바꿨어요 (선택이 있으면 선택 부분만).");
		}
	}

	private void ToLowerSql_Click(object sender, RoutedEventArgs e)
	{
		if (_editor.TransformText(text => text.ToLowerInvariant()))
		{
			VM.StatusBar = L.T("Status_ToLower", "소문자로 바꿨어요 (선택이 있으면 선택 부분만).");
		}
	}

	/// <summary>
	/// 오브젝트 트리를 카탈로그에서 다시 읽는다 — 지금 고른 스키마를 다시 펼치고, 자동완성 목록도 새로 건다.
	/// </summary>
	private async void RefreshObjectTree_Click(object sender, RoutedEventArgs e)
	{
		// Both a connected flag and a live session are required before touching the catalog.
		if (!VM.IsConnected || VM.CurrentSession == null)
		{
			VM.StatusBar = L.T("Status_TreeRefresh_NeedConnect", "먼저 데이터베이스에 연결해 주세요.");
			return;
		}
		// A blank schema is passed as null rather than as an empty name.
		string schema = string.IsNullOrWhiteSpace(VM.SelectedSchema) ? null : VM.SelectedSchema;
		try
		{
			await VM.LoadObjectTreeAsync(schema);
			// Completion is rewired only after a successful reload. A failure leaves the old
			// wiring and reports the exception message.
			_editor.WireCompletion();
			VM.StatusBar = L.T("Status_TreeRefreshed", "오브젝트 트리를 새로 읽었어요.");
		}
		catch (Exception ex)
		{
			VM.StatusBar = L.F("Status_TreeRefreshFailed", "오브젝트 트리를 새로 읽지 못했어요 — {0}", ex.Message);
		}
	}

	/// <summary>
	/// 새 쿼리 탭마다 실행 직전 확인을 건다 — 운영 연결에서 데이터를 바꾸는 문장(INSERT·UPDATE·DELETE·MERGE·COMMIT·ROLLBACK·DDL …)을
	/// 보내기 전에 한 번 더 묻는다. 설정(ConfirmProductionExecution)을 끄거나 운영이 아닌 연결이면 묻지 않는다.
	/// </summary>
	private void WirePreExecute(QueryTabViewModel tab)
	{
		// The row limit is copied once, when the tab is wired.
		tab.RowLimit = GetRowLimit();
		// The hook returns the script to send, or null to cancel execution. Bind substitution runs
		// first, so a cancelled bind dialog stops before any production prompt, and write
		// detection sees the substituted SQL.
		tab.PreExecuteAsync = script =>
		{
			string? bound = SubstituteBindVariables(script);
			if (bound is null)
			{
				return System.Threading.Tasks.Task.FromResult<string?>(null);
			}
			script = bound;
			if (!ProductionExecutionGuard.RequiresConfirmation(tab.IsProductionConnection, AppSettings.Instance.ConfirmProductionExecution))
			{
				return System.Threading.Tasks.Task.FromResult<string>(script);
			}
			IReadOnlyList<string> statements;
			try
			{
				// A null dialect or a split failure makes the whole script one statement. A
				// multi-statement script then counts at most one write.
				statements = CurrentDialect()?.SplitStatements(script) ?? new[] { script };
			}
			catch (Exception)
			{
				statements = new[] { script };
			}
			int writes = 0;
			// For example, "UPDATE …; SELECT …; DELETE …" splits into three statements. If
			// ChangesData flags the UPDATE and DELETE, writes is 2 and the prompt says 2.
			foreach (string statement in statements)
			{
				if (MelraFen.Core.SqlAnalysis.StatementKindClassifier.ChangesData(statement))
				{
					writes++;
				}
			}
			if (writes == 0)
			{
				return System.Threading.Tasks.Task.FromResult<string>(script);
			}
			MessageBoxResult answer = MessageBox.Show(this,
				L.F("Exec_ProdConfirm_Message", "운영 연결 {0} 에 데이터를 바꾸는 문장 {1}개를 보냅니다. 계속할까요?", tab.ConnectionLabel, writes),
				L.T("Exec_ProdConfirm_Title", "운영 연결 실행 확인"),
				MessageBoxButton.OKCancel,
				MessageBoxImage.Warning);
			// Cancel returns null, which aborts the run.
			return System.Threading.Tasks.Task.FromResult<string>(answer == MessageBoxResult.OK ? script : null);
		};
	}

	/// <summary>:name 바인드가 있으면 값을 묻고 리터럴로 바꾼다. 취소하면 null.</summary>
	private string? SubstituteBindVariables(string script)
	{
		var dialect = CurrentDialect();
		var scan = MelraFen.Core.SqlAnalysis.BindVariableScanner.Extract(script, dialect);
		// If the scan is not Ok or finds no names, the script goes out unchanged rather than
		// blocking execution.
		if (scan.Status != MelraFen.Core.SqlAnalysis.BindScanStatus.Ok || scan.Names.Count == 0)
		{
			return script;
		}
		var dialog = new Views.BindVariableDialog(scan.Names, dialect!) { Owner = this };
		// Closing or cancelling the dialog returns null, which the pre-execute hook treats as
		// cancelling the run.
		if (dialog.ShowDialog() != true)
		{
			return null;
		}
		// Each entered name, kind and value is turned into a literal by Substitute, and only the
		// rewritten Sql is kept.
		return MelraFen.Core.SqlAnalysis.BindVariableScanner.Substitute(script, dialect,
			dialog.Variables.Select(v => new MelraFen.Core.SqlAnalysis.BindValueInput(v.Name, v.Kind, v.Value))).Sql;
	}

	/// <summary>
	/// 결과 표들이 함께 쓰는 메뉴 — 열릴 때 누른 표를 기준으로 항목을 맞춘다. 행이 없는 표에서는 복사·내보내기 항목을 끄고,
	/// SQL 로 만드는 코드 생성과 명령(셀 상세보기)은 그대로 둔다.
	/// </summary>
	private void ResultGridContextMenu_Opening(object sender, ContextMenuEventArgs e)
	{
		if (sender is not DataGrid grid)
		{
			return;
		}
		// Row presence is judged by the grid the menu was opened on, because the menu is shared.
		bool hasRows = grid.Items.Count > 0;
		foreach (MenuItem item in ResultGridSharedMenu.Items.OfType<MenuItem>())
		{
			// Items bound to a command and the code-generation item keep their enabled state.
			// Every other item follows hasRows.
			if (item.Command == null && !ReferenceEquals(item, CmiResultGridGenCode))
			{
				item.IsEnabled = hasRows;
			}
		}
	}

	/// <summary>셀 상세보기 — 메뉴를 연 표의 현재 셀을 CellLensWindow 로 크게 본다(JSON·XML·16진수 보기).</summary>
	private void OpenCellLens_Executed(object sender, ExecutedRoutedEventArgs e)
	{
		DependencyObject node = e.OriginalSource as DependencyObject;
		// The walk goes up the logical tree, falling back to the visual parent, until a DataGrid
		// is found. If none is found, the main result grid is used.
		while (node != null && node is not DataGrid)
		{
			node = LogicalTreeHelper.GetParent(node) ?? (node is Visual visual ? VisualTreeHelper.GetParent(visual) : null);
		}
		DataGrid grid = node as DataGrid ?? ResultDataGrid;
		ResultGridController controller = ControllerFor(grid);
		if (controller == null || !controller.TryGetCurrentCell(out string column, out object value))
		{
			VM.StatusBar = L.T("CellLens_NoCell", "먼저 표에서 볼 셀을 고르세요.");
			return;
		}
		// The row number is optional. The window is still shown when no row index is available.
		int? rowNumber = controller.TryGetCurrentCellRowIndex(out int row) ? row : null;
		CellLensWindow window = new CellLensWindow { Owner = this };
		window.LoadCell(column, value, rowNumber);
		window.Show();
	}

	private void DbHeartbeat_Click(object sender, RoutedEventArgs e)
	{
		// The tool window is keyed by name and built from the current session. The feature
		// argument ties it to the DbHeartbeat capability.
		_tools.Open("DbHeartbeat", (IOracleSession s) => new DbHeartbeatWindow(s), feature: AppFeature.DbHeartbeat);
	}

	private void SessionControl_Click(object sender, RoutedEventArgs e)
	{
		_tools.Open("SessionControl", (IOracleSession s) => new SessionControlWindow(s), feature: AppFeature.SessionControl);
	}

	/// <summary>옵션 — 저장하면 대화상자가 MainWindow.ReloadShortcuts 를 불러 메뉴 단축키 글도 새로 맞춘다.</summary>
	private void Options_Click(object sender, RoutedEventArgs e)
	{
		new OptionsDialog { Owner = this }.ShowDialog();
	}

	private static void Invoke(ICommand command)
	{
		// Null commands and commands whose CanExecute is false are both ignored silently.
		if (command != null && command.CanExecute(null))
		{
			command.Execute(null);
		}
	}

	private IReadOnlyDictionary<string, MenuItem> ShortcutMenuItems()
	{
		// Only these ids get gesture text on menus. File.SaveAs and Help.TutorialToggle are
		// registered shortcuts with no entry here.
		return new Dictionary<string, MenuItem>
		{
			["File.NewQuery"] = MenuFileNewQuery,
			["File.Open"] = MenuFileOpen,
			["File.Save"] = MenuFileSave,
			["Run.Execute"] = MenuRunExecute,
			["Run.ExecuteSel"] = MenuRunExecuteSel,
			["Run.ExplainPlan"] = MenuRunExplainPlan,
			["Run.Cancel"] = MenuRunCancel,
			["Run.AnalyzeOnly"] = MenuRunAnalyzeOnly,
			["Edit.Format"] = MenuEditFormat,
			["Edit.Upper"] = MenuEditUpper,
			["Edit.Lower"] = MenuEditLower,
			["Fav.Add"] = MenuFavAdd,
			["Fav.QuickSearch"] = MenuFavQuickSearch,
			["Object.Refresh"] = MenuObjRefresh
		};
	}

	private void ApplyMenuGestures()
	{
		MenuGestureRenderer.Apply(_shortcutRegistry, ShortcutMenuItems());
	}

	public void ReloadShortcuts()
	{
		// The registry reloads first, so the gestures rendered next reflect the new bindings.
		_shortcutRegistry.Reload();
		ApplyMenuGestures();
	}

	private async void NewConnection_Click(object sender, RoutedEventArgs e)
	{
		ConnectionDialog dialog = new ConnectionDialog { Owner = this };
		if (dialog.ShowDialog() != true)
		{
			return;
		}
		// The previous session id is read before ConnectAsync replaces the current session. This
		// allows its cached capabilities to be dropped only when the id actually changed.
		Guid? previousSessionId = VM.CurrentSession?.Id;
		string error = await VM.ConnectAsync(dialog.ViewModel.ToConnectionInfo());
		if (error != null)
		{
			ErrorAlert.Show(this, "Conn_Error_Title", "연결 실패 — 오류 상세", error, AlertSeverity.Error, null, null);
		}
		else
		{
			IOracleSession session = VM.CurrentSession;
			if (session != null)
			{
				// Each successful connection starts a fresh capability probe, with no
				// cancellation.
				_probeRunner.Start(session, null, CancellationToken.None);
				if (previousSessionId.HasValue && previousSessionId.Value != session.Id)
				{
					_capabilities.Forget(previousSessionId.Value);
					WarnIfToolWindowsBelongToPreviousConnection(session);
				}
			}
		}
		// Completion wiring is ensured whether the connection failed or succeeded.
		_editor.EnsureCompletionWired();
	}

	private async void AddConnection_Click(object sender, RoutedEventArgs e)
	{
		ConnectionDialog dialog = new ConnectionDialog { Owner = this };
		if (dialog.ShowDialog() != true)
		{
			return;
		}
		// Unlike NewConnection_Click, this path neither forgets earlier capabilities nor warns
		// about stale tool windows. It rewires the editor for the active connection instead.
		string error = await VM.AddConnectionAsync(dialog.ViewModel.ToConnectionInfo());
		if (error != null)
		{
			ErrorAlert.Show(this, "Conn_Error_Title", "연결 실패 — 오류 상세", error, AlertSeverity.Error, null, null);
		}
		else
		{
			IOracleSession session = VM.CurrentSession;
			if (session != null)
			{
				_probeRunner.Start(session, null, CancellationToken.None);
			}
		}
		_editor.RewireForActiveConnection();
	}

	private void WarnIfToolWindowsBelongToPreviousConnection(IOracleSession current)
	{
		int staleCount = _tools.CountToolWindowsFromOtherSessions(current.Id);
		// When no windows belong to other sessions, the status bar is left untouched.
		if (staleCount == 0)
		{
			return;
		}
		// The warning is appended to the existing status text. The windows are marked stale
		// afterwards.
		VM.StatusBar = L.F("Conn_StaleToolWindows", "{0} — ⚠ 열려 있는 도구 창 {1}개는 이전 접속 것이에요. 새 접속으로 보려면 다시 여세요.", VM.StatusBar, staleCount);
		_tools.MarkStaleForOtherSessions(current.Id);
	}

	private void Disconnect_Click(object sender, RoutedEventArgs e)
	{
		// The id is captured before Disconnect so its capability cache can still be forgotten
		// afterwards.
		Guid? sessionId = VM.CurrentSession?.Id;
		VM.Disconnect();
		if (sessionId.HasValue)
		{
			_capabilities.Forget(sessionId.Value);
		}
	}

	private void CapRecheck_Click(object sender, RoutedEventArgs e)
	{
		if (!TryGetSession(out IOracleSession session, null, L.T("Cap_Recheck", "권한 다시 확인")))
		{
			return;
		}
		_probeRunner.Start(session, null, CancellationToken.None);
	}

	private void RefreshCapabilityChip()
	{
		ICapabilityView view = _capabilities.Current;
		// While the probe is incomplete, the chip always shows "checking". Once complete, it hides
		// when nothing is blocked.
		if (!view.IsComplete)
		{
			CapChipText.Text = L.T("Cap_Checking", "권한 확인 중");
			CapChip.Visibility = Visibility.Visible;
			return;
		}
		int blocked = CountBlockedFeatures(view);
		if (blocked == 0)
		{
			CapChip.Visibility = Visibility.Collapsed;
			return;
		}
		CapChipText.Text = L.F("Cap_Chip_Blocked", "권한 제한 {0}", blocked);
		CapChip.Visibility = Visibility.Visible;
	}

	private static int CountBlockedFeatures(ICapabilityView view)
	{
		int blocked = 0;
		foreach (AppFeature feature in Enum.GetValues(typeof(AppFeature)))
		{
			// The enum's default value is skipped so it never counts as a blocked feature. For
			// example, three blocked non-default features make the chip show 3.
			if (feature != default(AppFeature) && view.IsBlocked(feature))
			{
				blocked++;
			}
		}
		return blocked;
	}

	private void ShowCapabilityRollup()
	{
		if (VM.CurrentSession == null)
		{
			return;
		}
		// The rollup is built from the current capability view, the default requirement table and
		// the session's user id.
		_tools.Open<CapabilityRollupWindow>(
			(IOracleSession session) => CapabilityRollupWindow.For(_capabilities.Current, OracleFeatureRequirements.Default, session.Info.UserId),
			false, null, null, null);
	}

	private void ShowConnectionInfo_Click(object sender, RoutedEventArgs e)
	{
		if (!VM.IsConnected)
		{
			MessageBox.Show(this, L.T("Win_MainWindow_NoActiveSession_Message", "현재 연결된 세션이 없습니다."), L.T("Win_MainWindow_ConnectionInfo_Title", "연결 정보"), MessageBoxButton.OK, MessageBoxImage.Information);
			return;
		}
		// The connected-as text is shown verbatim as the message body.
		MessageBox.Show(this, VM.ConnectedAs, L.T("Win_MainWindow_CurrentConnectionInfo_Title", "현재 연결 정보"), MessageBoxButton.OK, MessageBoxImage.Information);
	}

	private void ShowSessions_Click(object sender, RoutedEventArgs e)
	{
		string message = VM.IsConnected
			? L.F("Win_MainWindow_ActiveSession_Message", "활성 세션:\n{0}", VM.ConnectedAs)
			: L.T("Win_MainWindow_NoActiveSession_Short", "연결된 세션 없음");
		MessageBox.Show(this, message, L.T("Win_MainWindow_SessionList_Title", "세션 목록"), MessageBoxButton.OK, MessageBoxImage.Information);
	}

	private void Exit_Click(object sender, RoutedEventArgs e)
	{
		Application.Current.Shutdown();
	}

	private void Theme_Click(object sender, RoutedEventArgs e)
	{
		if (sender is MenuItem item && item.Tag is string themeName)
		{
			// The RA view is redrawn because its HTML embeds the theme colours read at render
			// time.
			ThemeManager.Apply(themeName, true);
			RenderRaKatex();
		}
	}

	private void Language_Click(object sender, RoutedEventArgs e)
	{
		if (sender is MenuItem item && item.Tag is string language)
		{
			// The menu item's Tag carries the language to apply. Items without a string Tag do
			// nothing.
			LocalizationManager.Apply(language, true);
		}
	}

	private void OpenSql_Click(object sender, RoutedEventArgs e)
	{
		OpenFileDialog dialog = new OpenFileDialog
		{
			Title = L.T("File_OpenSql_Title", "SQL 파일 열기"),
			Filter = L.T("File_SqlFilter_Open", "SQL 파일 (*.sql)|*.sql|텍스트 파일 (*.txt)|*.txt|모든 파일 (*.*)|*.*")
		};
		if (dialog.ShowDialog() != true)
		{
			return;
		}
		// The file is read as UTF-8. The tab title comes from the file name without its extension.
		string sql = File.ReadAllText(dialog.FileName, Encoding.UTF8);
		_editor.SetSql(sql, Path.GetFileNameWithoutExtension(dialog.FileName));
		VM.StatusBar = L.F("Status_FileOpened", "파일 열기: {0}", dialog.FileName);
	}

	private async void SaveSql_Click(object sender, RoutedEventArgs e)
	{
		QueryTabViewModel tab = VM.SelectedSqlTab;
		string sql = tab?.SqlText;
		if (string.IsNullOrWhiteSpace(sql))
		{
			VM.StatusBar = L.T("Save_NothingToSave", "저장할 SQL 이 없어요. 편집기에 SQL 을 먼저 써 주세요.");
			return;
		}
		string workId = tab?.WorkspaceWorkId;
		WorkspaceNodeVm linkedWork = _workspace?.FindWorkById(workId);
		// A work id that no longer resolves to a node is flagged so the dialog can mention it.
		bool linkedWorkMissing = !string.IsNullOrWhiteSpace(workId) && linkedWork == null;
		WorkspaceNodeVm selected = _workspace?.Selected;
		// Only a selected node that is a work item counts as a save target.
		WorkspaceNodeVm selectedWork = selected != null && selected.IsWork ? selected : null;
		SaveRoute route = SaveTargetResolver.Resolve(new SaveContext(workId, linkedWork?.Name, linkedWork != null, selectedWork?.Id, selectedWork?.Name, CurrentSaveDefaultPreference()));
		if (route.Kind == SaveTargetKind.Ask)
		{
			SaveTargetDialog dialog = new SaveTargetDialog(route.WorkName, linkedWorkMissing) { Owner = this };
			if (dialog.ShowDialog() != true)
			{
				return;
			}
			if (dialog.RememberChoice)
			{
				RememberSaveDefault(dialog.Choice);
			}
			// The with-expression keeps the resolved work name and other fields, changing only the
			// kind.
			route = route with { Kind = dialog.Choice };
		}
		if (route.Kind == SaveTargetKind.File)
		{
			// The file route delegates to the Save As handler, which re-reads the tab text and
			// asks for a path.
			SaveSqlAsFile_Click(sender, e);
			return;
		}
		await SaveSqlIntoWorkspaceAsync(tab, sql, route);
	}

	private void SaveSqlAsFile_Click(object sender, RoutedEventArgs e)
	{
		string sql = VM.SelectedSqlTab?.SqlText;
		if (string.IsNullOrWhiteSpace(sql))
		{
			VM.StatusBar = L.T("Save_NothingToSave", "저장할 SQL 이 없어요. 편집기에 SQL 을 먼저 써 주세요.");
			return;
		}
		SaveFileDialog dialog = new SaveFileDialog
		{
			Title = L.T("File_SaveAs_Title", "SQL 파일로 저장"),
			Filter = L.T("File_SqlFilter_Save", "SQL 파일 (*.sql)|*.sql|텍스트 파일 (*.txt)|*.txt"),
			FileName = VM.SelectedSqlTab?.Title + ".sql"
		};
		if (dialog.ShowDialog() != true)
		{
			return;
		}
		File.WriteAllText(dialog.FileName, sql, Encoding.UTF8);
		VM.StatusBar = L.F("Status_FileSaved", "저장 완료: {0}", dialog.FileName);
		// The tab is marked saved only after the write succeeds.
		VM.SelectedSqlTab?.MarkSaved();
	}

	private static SaveDefaultPreference CurrentSaveDefaultPreference()
	{
		string stored = AppSettings.Instance.SaveDefaultLocation;
		SaveDefaultPreference preference = SaveDefaultPreferences.Parse(stored, out bool recognized);
		// An unrecognised stored value is logged, and the fallback returned by Parse is still
		// used.
		if (!recognized)
		{
			Log.Warning("Unknown SaveDefaultLocation {Value}; falling back to {Fallback}", stored, preference);
		}
		return preference;
	}

	private static void RememberSaveDefault(SaveTargetKind choice)
	{
		// A File choice maps to AlwaysFile. Every other choice maps to AlwaysWorkspace.
		SaveDefaultPreference preference = choice == SaveTargetKind.File ? SaveDefaultPreference.AlwaysFile : SaveDefaultPreference.AlwaysWorkspace;
		AppSettings settings = AppSettings.Instance;
		settings.SaveDefaultLocation = SaveDefaultPreferences.ToStorageValue(preference);
		// A failed settings save is logged only. The choice still applies to the current save.
		if (!settings.Save())
		{
			Log.Warning("Failed to persist SaveDefaultLocation: {Reason}", settings.LastSaveError);
		}
	}
}
