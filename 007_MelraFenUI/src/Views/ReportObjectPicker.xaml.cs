using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using MelraFen.Abstractions;
using MelraFen.Abstractions.ObjectCatalog;
using MelraFen.Core.Diagnostics;
using MelraFen.Core.Report;
using MelraFen.Core.Report.Picker;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Views;

/// <summary>
/// The step-2 object picker: a schema and category tree with a search box, bands for the schema
/// list, search results, confirmations and lasting notices, and a band listing the picked objects.
/// The catalogue is read through the report's own connection lease, set by
/// <see cref="AttachAsync"/> and dropped by <see cref="Detach"/>.
/// </summary>
public partial class ReportObjectPicker
{
	/// <summary>
	/// How long to wait after the last keystroke before the picker queries the catalogue search.
	/// Each keystroke restarts the clock, so a fast typer causes no repeated database trip, and a
	/// new query cancels any query still running.
	/// </summary>
	private static readonly TimeSpan SearchDebounce = TimeSpan.FromMilliseconds(300);

	/// <summary>
	/// No source until AttachAsync, so HasSource is false and the reload and search paths do
	/// nothing.
	/// </summary>
	private readonly LeasedCatalogReader _reader = new LeasedCatalogReader(null);

	private readonly PickerTree _tree;

	private readonly ObservableCollection<ReportPickerTreeRow> _topRows = [];

	/// <summary>
	/// One row per node, held only as long as the model keeps the node. Nodes dropped by a re-read
	/// take their rows with them.
	/// </summary>
	private readonly ConditionalWeakTable<PickerNode, ReportPickerTreeRow> _rows = [];

	private DispatcherTimer? _searchTimer;

	private CancellationTokenSource? _searchCts;

	private CancellationTokenSource? _schemaCts;

	private TaskCompletionSource<bool>? _confirm;

	private bool _refreshQueued;

	private bool _includeSystemInSearch;

	private long _pickedVersion;

	/// <summary>
	/// Starts unequal to _pickedVersion (0), so the first RefreshPicked always sets ItemsSource.
	/// </summary>
	private long _shownPickedVersion = -1;

	/// <summary>Creates the picker.</summary>
	public ReportObjectPicker()
	{
		InitializeComponent();

		_tree = new PickerTree(_reader, null);
		_tree.Changed += (_, _) => QueueRefresh();
		_tree.Picked.Changed += (_, _) =>
		{
			// Bumping the version is what lets RefreshPicked rebuild the list; without it the band
			// keeps the old items.
			++_pickedVersion;
			SelectionChanged?.Invoke(this, EventArgs.Empty);
		};
		_tree.Undo.StateChanged += (_, _) => QueueRefresh();

		Tree.ItemsSource = _topRows;

		// Every category kind starts enabled.
		_tree.SetEnabledKinds(PickerCategories.All.Select(c => c.Type).ToList());

		// A first paint before any connection, so the bands and picked header have their empty
		// state.
		Refresh();
	}

	/// <summary>Fires when the step-2 selection changes: a pick was added or removed.</summary>
	public event EventHandler? SelectionChanged;

	/// <summary>The picked objects, for the caller to apply through the place rules.</summary>
	public IReadOnlyList<ObjectName> SelectedObjects =>
		_tree.Picked.Items.Select(k => k.ToObjectName()).Distinct().ToList();

	/// <summary>The picked objects, for the caller to record identity and dependency for.</summary>
	public IReadOnlyList<PickKey> SelectedKeys => _tree.Picked.Items;

	/// <summary>How many objects are picked right now. Never calls into the database.</summary>
	public int SelectedCount => _tree.Picked.Count;

	/// <summary>
	/// Attaches the picker to the connection the report is built from. The picker depends on that
	/// connection only through <paramref name="borrow"/>.
	/// </summary>
	/// <param name="borrow">Borrows the report's current connection.</param>
	/// <param name="change">What happened to the connection. When a pick survived on an earlier
	/// connection it is cleared here and the user is told how many were cleared.</param>
	public async Task AttachAsync(
		Func<CancellationToken, Task<QueryOutcome<ReportSessionLease>>> borrow, PickerConnectionChange change)
	{
		// The new source is set before the reset and the load, so the load reads over the new
		// connection. A waiting confirmation is answered 'no'.
		_reader.SetSource(borrow);
		CancelConfirm();
		ClearSearchUi();

		int dropped = _tree.ResetForConnection(change);
		// A restored connection is the same one coming back, so it is not reported even when picks
		// were dropped.
		if (change != PickerConnectionChange.SameConnection && dropped > 0)
		{
			ShowNotice(L.F("Report_Pick_ClearedOnConnection",
				"연결이 바뀌었습니다. 이전 연결에서 선택한 {0}개를 비웠습니다.", dropped));
		}

		// Expanded rows are kept only for a restored connection; on a new one the old paths may
		// name other schemas.
		await LoadSchemasAsync(change == PickerConnectionChange.SameConnection);
	}

	/// <summary>
	/// The connection is gone. The last tree stays on screen, and the schema band says why
	/// nothing new is coming.
	/// </summary>
	public void Detach(string reason)
	{
		// Cleared first, so no read started after this point can borrow the lost connection.
		_reader.SetSource(null);
		_schemaCts?.Cancel();
		CancelConfirm();
		ClearSearchUi();
		_tree.ResetForConnection(PickerConnectionChange.Disconnected);

		SchemaBandText.Text = reason;
		SchemaBandButtons.Visibility = Visibility.Collapsed;
		SchemaBand.Visibility = Visibility.Visible;
		Refresh();
	}

	/// <summary>
	/// Runs before step 2 builds. Returns whether it should go ahead; a large selection is asked
	/// about first.
	/// </summary>
	public Task<bool> ConfirmBuildAsync(int count)
	{
		if (!PickerLimits.NeedsBuildConfirmation(count))
		{
			return Task.FromResult(true);
		}

		return AskAsync(
			L.F("Report_Pick_ConfirmBuild", "{0}개로 만듭니다. 시간이 걸릴 수 있습니다.", count),
			L.T("Report_Pick_Make", "만들기")
		);
	}

	/// <summary>
	/// Says, on the picker's own surface, that the main window's tree was refreshed while the
	/// picker holds names from an earlier read.
	/// </summary>
	public void NotifyMainTreeRefreshed()
	{
		// Shows local hours and minutes of the last read, or unknown if the list was never read.
		string stamp = _tree.LastSchemaList?.ReadAt.ToLocalTime().ToString("HH:mm") ?? L.T("Common_Unknown", "알 수 없음");
		ShowNotice(L.F("Report_Pick_MainTreeRefreshed",
			"메인 창에서 오브젝트 트리를 새로 고쳤습니다. 이 목록은 {0} 에 읽은 것입니다.", stamp), showReload: true);
	}

	/// <summary>Puts the cursor in the search box.</summary>
	public void FocusSearch()
	{
		SearchBox.Focus();
		SearchBox.SelectAll();
	}

	// ===== Loading ===========================================================================

	private void Picker_Loaded(object? sender, RoutedEventArgs e)
	{
		SearchBox.Focus();
		Refresh();
	}

	private async Task LoadSchemasAsync(bool keepExpanded)
	{
		// Paths are taken before the re-read because the new read brings new node objects. Only
		// the string paths carry the expanded state across.
		HashSet<string> expanded = keepExpanded ? ExpandedPaths() : new HashSet<string>(StringComparer.Ordinal);

		_schemaCts?.Cancel();
		CancellationTokenSource cts = _schemaCts = new CancellationTokenSource();

		ShowSchemaState();
		await _tree.LoadSchemasAsync(cts.Token);
		// A newer load has replaced _schemaCts while this one awaited, so this result is stale. It
		// must not repaint or restore expansion over the newer load's tree.
		if (!ReferenceEquals(_schemaCts, cts))
		{
			return;
		}

		Refresh();
		if (expanded.Count > 0)
		{
			RestoreExpanded(expanded);
		}

		ShowSchemaState();
	}

	/// <summary>Renders the band that owns the schema-list lifecycle (retry, stop, time).</summary>
	private void ShowSchemaState()
	{
		string? band = null;
		bool failed = false;
		bool busy = false;

		switch (_tree.SchemaListState)
		{
			case PickerLoadState.Loading:
				band = L.T("Report_Pick_SchemaLoading", "스키마 목록을 읽는 중…");
				busy = true;
				break;

			case PickerLoadState.Failed:
				band = L.F("Report_Pick_SchemaListFailed",
					"스키마 목록을 읽지 못했습니다. 그래서 오브젝트를 읽지 않았습니다. 사유: {0}", _tree.SchemaListFailure?.Message ?? string.Empty);
				failed = true;
				break;

			case PickerLoadState.Stopped:
				band = L.T("Report_Pick_SchemaListStopped", "스키마 목록 읽기를 멈췄습니다. 다시 읽기를 누르세요.");
				failed = true;
				break;

			default:
				SchemaListResult? list = _tree.LastSchemaList;
				if (list is { Path: SchemaReadPath.Legacy })
				{
					band = L.F("Report_Pick_LegacyPath",
						"스키마 목록을 옛 방식(11g)으로 읽었습니다. 내장 스키마는 이름 목록으로 구분했습니다. 새 방식의 실패 사유: {0}",
						list.ModernFailure?.Message ?? L.T("Common_Unknown", "알 수 없음"));
				}
				break;
		}

		// While the tree is detached, the band keeps the reason Detach wrote. Without this return,
		// every Refresh would overwrite it with the load-state text.
		if (_tree.IsDetached)
		{
			return;
		}

		SchemaBandText.Text = band ?? string.Empty;
		BtnSchemaRetry.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
		BtnSchemaStop.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
		SchemaBandButtons.Visibility = failed || busy ? Visibility.Visible : Visibility.Collapsed;
		SchemaBand.Visibility = band is null ? Visibility.Collapsed : Visibility.Visible;

		string stamp = _tree.LastSchemaList?.ReadAt.ToLocalTime().ToString("HH:mm") ?? L.T("Common_Unknown", "알 수 없음");
		BtnReloadSchemas.ToolTip = L.F("Report_Pick_ReloadTip", "스키마 목록을 다시 읽습니다. 마지막으로 읽은 시각: {0}", stamp);
	}

	/// <summary>Reads the schema list once more, by the path the model decides.</summary>
	private async void ReloadSchemas_Click(object sender, RoutedEventArgs e)
	{
		if (!_reader.HasSource)
		{
			return;
		}

		// The lasting notice is hidden only here, when the user asks for a reload.
		NoticeBand.Visibility = Visibility.Collapsed;
		ClearSearchUi();
		await LoadSchemasAsync(keepExpanded: true);
	}

	/// <summary>Asks the schema-list reader to stop.</summary>
	private void StopSchemas_Click(object sender, RoutedEventArgs e)
	{
		_schemaCts?.Cancel();
	}

	// ===== Tree mapping ======================================================================

	/// <summary>
	/// One repaint per burst of model changes, whoever calls first, run at background priority
	/// on the picker's dispatcher.
	/// </summary>
	private void QueueRefresh()
	{
		if (_refreshQueued)
		{
			return;
		}

		_refreshQueued = true;
		Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
		{
			// The flag is cleared before the repaint, so a change raised during Refresh queues one
			// more repaint instead of being lost.
			_refreshQueued = false;
			Refresh();
		});
	}

	/// <summary>Copies the model's current tree and selection onto the screen rows.</summary>
	private void Refresh()
	{
		SyncCollection(_topRows, _tree.TopRows.Select(RowOf).ToList());

		foreach (ReportPickerTreeRow row in _topRows)
		{
			RefreshRow(row);
		}

		RefreshPicked();
		ShowSchemaState();
	}

	/// <summary>The screen row for a model node. Created once and then updated in place, so a
	/// row's expanded state and its virtualised container survive a repaint.</summary>
	internal ReportPickerTreeRow RowOf(PickerNode node) => _rows.GetValue(node, n => new ReportPickerTreeRow(this, _tree, n));

	/// <summary>
	/// Refreshes one visible row: its own checkboxes, and - only while it is expanded - its child
	/// rows. A collapsed row is left to load its children when someone opens it, so a large
	/// connection does not read what nobody asked to see.
	/// </summary>
	private void RefreshRow(ReportPickerTreeRow row)
	{
		row.RaiseChanged();

		if (row.Node is null || row.Node.Kind == PickerNodeKind.Object)
		{
			// Info rows and object rows have no children.
			return;
		}

		if (!row.IsExpanded)
		{
			// A collapsed row gets only a placeholder, so the expander arrow shows without reading
			// its children.
			row.SetPlaceholder(CanHaveChildren(row.Node));
			return;
		}

		List<ReportPickerTreeRow> rows = [];
		foreach (string line in InfoLinesOf(row.Node))
		{
			rows.Add(row.InfoRow(line));
		}

		rows.AddRange(row.Node.VisibleChildren.Select(RowOf));
		row.SetChildren(rows);

		foreach (ReportPickerTreeRow child in row.Children)
		{
			RefreshRow(child);
		}
	}

	/// <summary>
	/// Whether an expander arrow should be shown before the node's children are known. Schemas
	/// and the schema groups always have one; a category has one until it is read, or, while
	/// searching, when it holds hits.
	/// </summary>
	private bool CanHaveChildren(PickerNode node)
	{
		// A failed category keeps its arrow, so opening it can show the failure info row. While
		// searching, an empty category shows no arrow.
		return node.Kind switch
		{
			PickerNodeKind.Schema or PickerNodeKind.SystemGroup or PickerNodeKind.InvisibleGroup or PickerNodeKind.PublicSchema => true,
			PickerNodeKind.Category => _tree.IsSearchActive
				? node.VisibleChildren.Count > 0
				: node.LoadState != PickerLoadState.Empty,
			_ => false,
		};
	}

	// ----- Info lines ---------------------------------------------------------------------------

	/// <summary>
	/// The explanation lines shown above a node's real children, as unselectable info rows
	/// ("why nothing is here").
	/// </summary>
	private IEnumerable<string> InfoLinesOf(PickerNode node)
	{
		// While searching, the category shows hits instead, so an earlier read failure is not
		// repeated there.
		if (node.Kind == PickerNodeKind.Category && node.LoadState == PickerLoadState.Failed && !_tree.IsSearchActive)
		{
			yield return L.F("Report_Pick_FailedReason", "읽지 못한 사유: {0}", node.Failure?.Message ?? string.Empty);
		}

		if (node.Kind == PickerNodeKind.InvisibleGroup)
		{
			if (node.LoadState == PickerLoadState.Failed)
			{
				yield return L.F("Report_Pick_InvisibleFailed",
					"오브젝트가 안 보이는 스키마 목록을 읽지 못했습니다. 사유: {0}", node.Failure?.Message ?? string.Empty);
			}
			else
			{
				yield return L.T("Report_Pick_InvisibleWhy",
					"이 스키마들은 DB 에 있습니다. 그러나 이 계정으로 볼 수 있는 오브젝트가 없습니다. 비어 있거나, 볼 권한이 없습니다.");
			}
		}

		if (node.Kind == PickerNodeKind.PublicSchema)
		{
			if (_tree.PublicCheckFailure is { } failure)
			{
				yield return L.F("Report_Pick_PublicCheckFailed",
					"공용(PUBLIC) 오브젝트가 있는지 확인하지 못했습니다. 사유: {0}", failure.Message);
			}
		}
	}

	/// <summary>
	/// Makes <paramref name="target"/> hold exactly <paramref name="desired"/> rows, in that order,
	/// while keeping as many of its row objects as it can, so expanded state and item containers
	/// survive. A row found a little further down is moved into place by a short forward scan
	/// (bounded, so a repaint of a big tree does not become quadratic); otherwise it is inserted.
	/// Rows left over at the end are removed.
	/// </summary>
	internal static void SyncCollection(ObservableCollection<ReportPickerTreeRow> target, IReadOnlyList<ReportPickerTreeRow> desired)
	{
		// An unchanged level: one pass, no writes, no item containers re-created.
		if (target.Count == desired.Count)
		{
			bool same = true;
			for (int i = 0; same && i < desired.Count; i++)
			{
				same = ReferenceEquals(target[i], desired[i]);
			}

			if (same)
			{
				return;
			}
		}

		// A desired row lying 64 or more places further down is inserted instead of moved. For
		// example, at i = 0 the scan looks at indexes 1 to 63 only, so a row at index 100 is
		// inserted at 0 and its old copy is trimmed later.
		const int scanLimit = 64;

		// Invariant: after step i, target[0..i] equals desired[0..i]. A row that was inserted
		// rather than moved leaves its old copy further right, and that copy ends up past
		// desired.Count, where the final loop trims it.
		for (int i = 0; i < desired.Count; i++)
		{
			if (i < target.Count && ReferenceEquals(target[i], desired[i]))
			{
				continue;
			}

			int found = -1;
			for (int j = i + 1; j < target.Count && j < i + scanLimit; j++)
			{
				if (ReferenceEquals(target[j], desired[i]))
				{
					found = j;
					break;
				}
			}

			if (found >= 0)
			{
				target.Move(found, i);
			}
			else
			{
				target.Insert(i, desired[i]);
			}
		}

		while (target.Count > desired.Count)
		{
			target.RemoveAt(target.Count - 1);
		}
	}

	/// <summary>A row was just expanded: read what its node needs before its children are shown.</summary>
	internal void OnRowExpanded(ReportPickerTreeRow row)
	{
		PickerNode? node = row.Node;
		if (node is not null && node.Kind == PickerNodeKind.Category && !_tree.IsSearchActive)
		{
			// Not awaited: RefreshRow below runs at once with whatever the node holds now. During
			// a search, the category shows hits and is not re-read.
			RunModelAsync(_tree.ExpandAsync(node));
		}

		RefreshRow(row);
	}

	private static async Task RunModelAsync(Task work)
	{
		try
		{
			await work;
		}
		catch (OperationCanceledException)
		{
			// A cancelled read is not an error here.
		}
	}

	/// <summary>
	/// Which screen rows are currently expanded, as paths that still match the model's nodes
	/// after a schema re-read.
	/// </summary>
	private HashSet<string> ExpandedPaths()
	{
		HashSet<string> paths = new(StringComparer.Ordinal);
		void Walk(IEnumerable<ReportPickerTreeRow> rows)
		{
			foreach (ReportPickerTreeRow row in rows)
			{
				if (row.Node is not null && row.IsExpanded)
				{
					paths.Add(PathOf(row.Node));
					Walk(row.Children);
				}
			}
		}
		Walk(_topRows);
		return paths;
	}

	/// <summary>
	/// Paths must survive a schema re-read, so they use names and kinds, not node identity. For
	/// example, a table category of HR is "C:HR/Table". A schema and the public group share the
	/// "S:" form.
	/// </summary>
	private static string PathOf(PickerNode n) => n.Kind switch
	{
		PickerNodeKind.Schema or PickerNodeKind.PublicSchema => "S:" + n.Schema,
		PickerNodeKind.Category => "C:" + n.Schema + "/" + n.Category!.Type.ToString(),
		_ => "G:" + n.Kind.ToString(),
	};

	private void RestoreExpanded(HashSet<string> paths)
	{
		void Walk(IEnumerable<ReportPickerTreeRow> rows)
		{
			// Walks a snapshot, so expanding a row, which can rebuild its children, does not
			// change the collection being enumerated.
			foreach (ReportPickerTreeRow row in rows.ToList())
			{
				if (row.Node is not null && paths.Contains(PathOf(row.Node)))
				{
					row.IsExpanded = true;
					Walk(row.Children);
				}
			}
		}
		Walk(_topRows);
	}

	// ===== Selecting =========================================================================

	/// <summary>The checkbox on any row was clicked.</summary>
	private async void RowCheck_Click(object sender, RoutedEventArgs e)
	{
		if (sender is not System.Windows.FrameworkElement { DataContext: ReportPickerTreeRow row } || row.Node is null)
		{
			return;
		}

		await PressAsync(row.Node, row);
	}

	/// <summary>
	/// One press: possibly one confirmation for the built-in schemas, then refresh the rows and
	/// say what could not be picked.
	/// </summary>
	private async Task PressAsync(PickerNode node, ReportPickerTreeRow row)
	{
		// The first press never includes the built-in schemas. Only a 'yes' to the band below
		// repeats the press with consent.
		PickerPressResult result = await _tree.PressAsync(node, false);

		if (result.Status == PickerPressStatus.NeedsConfirmation)
		{
			// The click has already flipped the checkbox on screen. Re-raising pushes the model's
			// unchanged state back while the question is open.
			row.RaiseChanged();
			bool go = await AskAsync(
				L.T("Report_Pick_ConfirmSystem", "Oracle 내장 스키마의 오브젝트를 모두 선택합니다. 오브젝트가 많아 시간이 오래 걸릴 수 있습니다."),
				L.T("Report_Pick_Continue", "계속")
			);
			// A 'no' leaves the model untouched, so there is nothing to repaint or report.
			if (!go)
			{
				return;
			}

			result = await _tree.PressAsync(node, true);
		}

		if (result.NotLoadedCategories > 0)
		{
			ShowNotice(L.F("Report_Pick_PressNotLoaded",
				"읽지 못했거나 멈춘 분류 {0}개는 선택하지 않았습니다.", result.NotLoadedCategories));
		}

		Refresh();
	}

	// ===== Tree keys ==============================================================================

	/// <summary>
	/// Keyboard over the tree: Space presses the selected row's checkbox, Enter expands or
	/// collapses it, and F5 re-reads it.
	/// </summary>
	private async void Tree_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
	{
		if (Tree.SelectedItem is not ReportPickerTreeRow { Node: { } node } row)
		{
			return;
		}

		switch (e.Key)
		{
			// Space with a modifier keeps its default tree behaviour.
			case System.Windows.Input.Key.Space when System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None:
				e.Handled = true;
				if (node.HasCheckBox)
				{
					await PressAsync(node, row);
				}
				break;

			case System.Windows.Input.Key.Enter:
				e.Handled = true;
				row.IsExpanded = !row.IsExpanded;
				break;

			case System.Windows.Input.Key.F5:
				e.Handled = true;
				// The schema-list node re-reads the whole list; any other node re-reads only
				// itself.
				if (node.Kind == PickerNodeKind.AllRow)
				{
					await LoadSchemasAsync(keepExpanded: true);
				}
				else
				{
					await RunModelAsync(_tree.ReloadAsync(node));
				}
				break;
		}
	}

	/// <summary>Ctrl+F puts the cursor in the search box (last run's text selected).</summary>
	private void Picker_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
	{
		if (e.Key == System.Windows.Input.Key.F && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
		{
			e.Handled = true;
			FocusSearch();
		}
	}

	// ===== Confirmation band =================================================================

	/// <summary>
	/// Shows the confirmation band and waits for 'yes' or 'no'. A second ask replaces the
	/// first (the earlier one answers 'no') rather than stacking.
	/// </summary>
	private Task<bool> AskAsync(string text, string yes)
	{
		CancelConfirm();

		TaskCompletionSource<bool> task = new();
		_confirm = task;

		ConfirmBandText.Text = text;
		BtnConfirmYes.Content = yes;
		ConfirmBand.Visibility = Visibility.Visible;
		BtnConfirmYes.Focus();

		return task.Task;
	}

	private void ConfirmYes_Click(object sender, RoutedEventArgs e) => EndConfirm(true);

	private void ConfirmNo_Click(object sender, RoutedEventArgs e) => EndConfirm(false);

	/// <summary>If a confirmation is still waiting, the answer is 'no'.</summary>
	private void CancelConfirm() => EndConfirm(false);

	private void EndConfirm(bool answer)
	{
		// _confirm is cleared and the band hidden before the result is set. A continuation that
		// resumes inline and calls AskAsync again then keeps its new band and task instead of
		// having them wiped here. TrySetResult is a no-op on a task that is already finished.
		TaskCompletionSource<bool>? task = _confirm;
		_confirm = null;
		ConfirmBand.Visibility = Visibility.Collapsed;
		task?.TrySetResult(answer);
	}

	/// <summary>
	/// Shows a lasting note instead of a fading message. The band stays until a schema reload
	/// hides it.
	/// </summary>
	private void ShowNotice(string text, bool showReload = false)
	{
		NoticeBandText.Text = text;
		BtnNoticeReload.Visibility = showReload ? Visibility.Visible : Visibility.Collapsed;
		NoticeBand.Visibility = Visibility.Visible;
	}

	// ===== Search ============================================================================

	/// <summary>Each keystroke waits a little before one query is asked.</summary>
	private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
	{
		// Not before the view is loaded.
		if (!IsLoaded)
		{
			return;
		}

		// Every keystroke discards the running timer and starts a new one, so only the last pause
		// of SearchDebounce runs a query.
		_searchTimer?.Stop();
		_searchTimer = null;
		_searchTimer = new DispatcherTimer { Interval = SearchDebounce };
		_searchTimer.Tick += async (_, _) =>
		{
			_searchTimer?.Stop();
			_searchTimer = null;
			await RunSearchAsync();
		};
		_searchTimer.Start();
	}

	/// <summary>
	/// Shows a placeholder above the tree while searching, then the result, and unfolds the path
	/// to every match. A newer search cancels this one.
	/// </summary>
	private async Task RunSearchAsync()
	{
		string term = SearchBox.Text.Trim();
		if (term.Length == 0)
		{
			// An empty box also drops the built-in-schema choice, so the next search starts with
			// user schemas only.
			_includeSystemInSearch = false;
		}

		_searchCts?.Cancel();
		CancellationTokenSource cts = _searchCts = new CancellationTokenSource();

		HideSearchButtons();
		// The 'searching' band shows only for a term the search will run. Shorter terms still go
		// to the model, whose TooShort status is handled below.
		if (term.Length >= 2 && _reader.HasSource)
		{
			SearchBandText.Text = L.T("Report_Pick_Searching", "찾는 중…");
			BtnSearchStop.Visibility = Visibility.Visible;
			SearchBand.Visibility = Visibility.Visible;
		}

		PickerSearchOutcome outcome = await _tree.SearchAsync(term, _includeSystemInSearch, cts.Token);
		// Same ownership rule as the schema load: only the search whose token is still in
		// _searchCts may write the bands and repaint.
		if (!ReferenceEquals(_searchCts, cts))
		{
			// A newer search owns the picker.
			return;
		}

		BtnSearchStop.Visibility = Visibility.Collapsed;
		switch (outcome.Status)
		{
			case PickerSearchStatus.TooShort:
				if (term.Length == 0)
				{
					// Nothing was asked and nothing is wrong: say nothing.
					SearchBand.Visibility = Visibility.Collapsed;
				}
				else
				{
					ShowSearchText(L.T("Report_Pick_SearchTooShort", "두 글자 이상 적으면 모든 스키마에서 찾습니다."));
				}
				break;

			case PickerSearchStatus.Applied:
				ObjectSearchResult? answer = outcome.Result;
				if (answer is not null)
				{
					ShowSearchResult(term, answer, outcome.UnplacedHits);
				}
				break;

			case PickerSearchStatus.Failed:
				ShowSearchText(L.F("Report_Pick_SearchFailed",
					"찾지 못했습니다. 아래 트리는 찾기 전 모양입니다. 사유: {0}", outcome.Failure?.Message ?? string.Empty));
				break;

			case PickerSearchStatus.Superseded:
				SearchBand.Visibility = Visibility.Collapsed;
				break;
		}

		// Rows must exist before ExpandSearchHits can walk and open them.
		Refresh();
		if (outcome.Status == PickerSearchStatus.Applied)
		{
			ExpandSearchHits();
		}
	}

	/// <summary>Writes the lines under the search box, and offers the built-in schemas when nothing was found.</summary>
	private void ShowSearchResult(string term, ObjectSearchResult result, int unplaced)
	{
		List<string> lines = [];
		string unknown = L.T("Common_Unknown", "알 수 없음");

		if (result.Items.Count == 0)
		{
			// A null count is shown as unknown rather than zero.
			string? schemas = result.SearchedSchemaCount?.ToString();
			schemas ??= unknown;

			lines.Add(_includeSystemInSearch
				? L.F("Report_Pick_SearchNoneAll",
					"스키마 {0}개에서 {1} 이 든 이름을 찾지 못했습니다. 볼 권한이 없는 것은 찾을 수 없습니다.", schemas, "\"" + term + "\"")
				: L.F("Report_Pick_SearchNone",
					"사용자 스키마 {0}개에서 {1} 이 든 이름을 찾지 못했습니다. 볼 권한이 없는 것은 찾을 수 없습니다. Oracle 내장 스키마에서는 찾지 않았습니다.", schemas, "\"" + term + "\""));

			// The button is offered only while the built-in schemas were left out; after they are
			// included, it would repeat the same query.
			BtnSearchIncludeSystem.Visibility = _includeSystemInSearch ? Visibility.Collapsed : Visibility.Visible;
		}
		else
		{
			int schemaRows = result.Items.Select(i => i.Object.Name.Schema).Distinct(StringComparer.Ordinal).Count();
			lines.Add(L.F("Report_Pick_SearchResult",
				"찾기 결과: 스키마 {0}개에서 {1}개. 찾는 말을 지우면 전체 트리로 돌아갑니다.", schemaRows, result.Items.Count));
		}

		if (result.Truncated)
		{
			lines.Add(L.F("Report_Pick_SearchTruncated", "처음 {0}개만 보입니다. 찾는 말을 더 길게 적으세요.", result.Items.Count));
		}

		if (unplaced > 0)
		{
			lines.Add(L.F("Report_Pick_SearchUnplaced",
				"트리에 붙일 자리가 없어 보이지 않는 결과가 {0}개 있습니다.", unplaced));
		}

		ShowSearchText(string.Join(Environment.NewLine, lines));
	}

	private void ShowSearchText(string text)
	{
		SearchBandText.Text = text;
		SearchBand.Visibility = Visibility.Visible;
	}

	private void HideSearchButtons()
	{
		BtnSearchStop.Visibility = Visibility.Collapsed;
		BtnSearchIncludeSystem.Visibility = Visibility.Collapsed;
	}

	/// <summary>
	/// Unfolds the path to every search hit, so no match is hidden inside a closed level.
	/// </summary>
	private void ExpandSearchHits()
	{
		void Walk(IEnumerable<ReportPickerTreeRow> rows)
		{
			foreach (ReportPickerTreeRow row in rows.ToList())
			{
				// The schema list, the invisible group and objects are never unfolded here; only
				// levels holding hits are.
				if (row.Node is { Kind: not (PickerNodeKind.AllRow or PickerNodeKind.InvisibleGroup or PickerNodeKind.Object) } node && node.VisibleChildren.Count > 0)
				{
					row.IsExpanded = true;
					Walk(row.Children);
				}
			}
		}
		Walk(_topRows);
	}

	private void ClearSearchUi()
	{
		_searchTimer?.Stop();
		_searchTimer = null;
		_searchCts?.Cancel();
		_searchCts = null;
		_includeSystemInSearch = false;
		HideSearchButtons();
		SearchBand.Visibility = Visibility.Collapsed;
	}

	private void SearchClear_Click(object sender, RoutedEventArgs e)
	{
		SearchBox.Clear();
		FocusSearch();
	}

	/// <summary>Asks the catalogue search to stop.</summary>
	private void SearchStop_Click(object sender, RoutedEventArgs e)
	{
		_searchCts?.Cancel();
	}

	/// <summary>Asks again with the built-in Oracle schemas searched too.</summary>
	private async void SearchIncludeSystem_Click(object sender, RoutedEventArgs e)
	{
		_includeSystemInSearch = true;
		await RunSearchAsync();
	}

	// ===== Picked band =======================================================================

	private void RefreshPicked()
	{
		IReadOnlyList<PickKey> keys = _tree.Picked.Items;

		// Only when the set actually changed: a re-made ItemsSource every repaint would throw
		// the item containers away.
		if (_shownPickedVersion != _pickedVersion)
		{
			_shownPickedVersion = _pickedVersion;
			// Each key gets a new row wrapper, so the list reads the picked set as it is at this
			// version.
			PickedList.ItemsSource = keys.Select(k => new ReportPickedRow(k)).ToList();
		}

		PickedHeaderText.Text = L.F("Report_Pick_PickedHeader", "선택한 것 {0}개 · 스키마 {1}개", keys.Count, _tree.Picked.SchemaCount);

		// WPF may have flipped the checkbox by clicking it; the model knows whether anything is
		// picked, so state that here every time.
		PickedHeaderCheck.IsChecked = keys.Count > 0;
		PickedHeaderCheck.IsEnabled = keys.Count > 0;

		PickedEmptyText.Text = keys.Count == 0
			? L.T("Report_Pick_PickedEmpty", "선택한 것이 없습니다. 위 트리에서 체크하세요.")
			: string.Empty;

		if (_tree.Undo.CanUndo)
		{
			// A bulk edit may both add and remove; the larger count is named, and a tie reads as
			// added.
			UndoFactRun.Text = (_tree.Undo.AddedCount >= _tree.Undo.RemovedCount
				? L.F("Report_Pick_UndoAdded", "{0}개를 선택했습니다.", _tree.Undo.AddedCount)
				: L.F("Report_Pick_UndoRemoved", "{0}개를 뺐습니다.", _tree.Undo.RemovedCount)) + " ";
			UndoText.Visibility = Visibility.Visible;
		}
		else
		{
			UndoText.Visibility = Visibility.Collapsed;
		}

		int nonTable = keys.Count(k => k.Type != DbObjectType.Table);
		ErdNonTableText.Text = L.F("Report_Pick_ErdNonTable",
			"ERD 는 테이블만 그립니다. 선택한 것 중 테이블이 아닌 것 {0}개는 ERD 에 없습니다.", nonTable);
		ErdNonTableText.Visibility = nonTable > 0 ? Visibility.Visible : Visibility.Collapsed;
	}

	/// <summary>The band's header checkbox was clicked: the whole picked set is removed in one edit.</summary>
	private void PickedHeaderCheck_Click(object sender, RoutedEventArgs e)
	{
		_tree.ClearPicked();
		Refresh();
	}

	private void Undo_Click(object sender, RoutedEventArgs e)
	{
		_tree.UndoLastBulk();
		Refresh();
	}

	/// <summary>One row removed from the picked band, by its own remove button.</summary>
	private void RemovePicked_Click(object sender, RoutedEventArgs e)
	{
		if (sender is not System.Windows.FrameworkElement { Tag: ReportPickedRow row })
		{
			return;
		}

		_tree.RemovePicked(row.Key);
		Refresh();
	}

	/// <summary>Space or Delete removes the selected picked rows; Enter shows the selected one in the tree.</summary>
	private void PickedList_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
	{
		if (e.Key is System.Windows.Input.Key.Space or System.Windows.Input.Key.Delete)
		{
			e.Handled = true;
			// Snapshot taken before removing, so the loop does not walk a selection that changes
			// under it.
			IEnumerable<ReportPickedRow> rows = ((System.Collections.IEnumerable)PickedList.SelectedItems).OfType<ReportPickedRow>().ToList();
			foreach (ReportPickedRow row in rows)
			{
				_tree.RemovePicked(row.Key);
			}

			Refresh();
			return;
		}

		if (e.Key == System.Windows.Input.Key.Enter && PickedList.SelectedItem is ReportPickedRow one)
		{
			e.Handled = true;
			RevealInTree(one.Key);
		}
	}

	private void PickedList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
	{
		if (PickedList.SelectedItem is ReportPickedRow row)
		{
			RevealInTree(row.Key);
		}
	}

	/// <summary>
	/// Unfolds this node's schema, system folder and pickable category (loading the category's
	/// names if nobody opened it yet) and brings the node's row into view.
	/// </summary>
	private async void RevealInTree(PickKey key)
	{
		if (_tree.FindSchema(key.Schema) is not { } schema)
		{
			return;
		}

		ReportPickerTreeRow schemaRow = RowOf(schema);
		if (schema.IsSystemSchema)
		{
			// A built-in schema lies under the system group, which must be open for the schema's
			// row to be reachable.
			RowOf(_tree.SystemGroup).IsExpanded = true;
		}
		schemaRow.IsExpanded = true;

		PickerNode? category = schema.VisibleChildren.FirstOrDefault(c => c.Category?.Type == key.Type);
		if (category is null)
		{
			return;
		}

		RowOf(category).IsExpanded = true;
		// During a search the category lists hits only, and is not re-read.
		if (!_tree.IsSearchActive)
		{
			await RunModelAsync(_tree.ExpandAsync(category));
		}

		Refresh();
		PickerNode? target = category.VisibleChildren.FirstOrDefault(n => n.Key == key);
		if (target is null)
		{
			// Not listed in the category, for example under a search that does not list it.
			return;
		}

		// The target row's container has to exist before it can be brought into view.
		await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
		if (FindContainer(Tree, RowOf(target)) is { } container)
		{
			container.IsSelected = true;
			container.BringIntoView();
			container.Focus();
		}
	}

	/// <summary>
	/// Searches only under expanded rows whose containers exist. With virtualisation, an off-screen
	/// row may have none, and then nothing is selected.
	/// </summary>
	private static System.Windows.Controls.TreeViewItem? FindContainer(System.Windows.Controls.ItemsControl parent, ReportPickerTreeRow target)
	{
		if (parent.ItemContainerGenerator.ContainerFromItem(target) is System.Windows.Controls.TreeViewItem direct)
		{
			return direct;
		}

		foreach (object child in parent.Items)
		{
			if (child is ReportPickerTreeRow { IsExpanded: true }
				&& parent.ItemContainerGenerator.ContainerFromItem(child) is System.Windows.Controls.TreeViewItem container
				&& FindContainer(container, target) is { } found)
			{
				return found;
			}
		}

		return null;
	}
}
