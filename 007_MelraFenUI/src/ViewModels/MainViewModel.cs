using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelraFen.Abstractions;
using MelraFen.Core.Collections;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;
using MelraFen.Core.Text;
using MelraFen.UI.Themes;
using Serilog;

namespace MelraFen.UI.ViewModels;

public partial class MainViewModel : BaseViewModel
{
    private readonly ConnectionManager _connectionManager;
    private readonly ActiveConnectionCoordinator<ConnectionTabViewModel> _coordinator;

    [ObservableProperty]
    private EditorTabItem? _selectedTab;

    [ObservableProperty]
    private bool _isRowLimitNormalized;

    [ObservableProperty]
    private bool _isConnected;

    [ObservableProperty]
    private bool _isTreeLoading;

    [ObservableProperty]
    private ObservableCollection<EditorTabItem> _queryTabs = new();

    [ObservableProperty]
    private string _objectSearchText = string.Empty;

    [ObservableProperty]
    private string _statusBar = "연결 없음";

    [ObservableProperty]
    private string _rowLimitNormalizedTip = string.Empty;

    [ObservableProperty]
    private string _connectedAs = string.Empty;

    // 피사드 컬렉션: 뷰는 이 인스턴스에 바인딩하고, 활성 연결이 바뀌면 내용만 옮겨 담는다.
    private readonly ObservableCollection<ObjectTreeNode> _facadeObjectTree = new();
    private readonly ObservableCollection<ObjectTreeNode> _facadeFilteredTree = new();
    private readonly ObservableCollection<string> _facadeSchemas = new();

    // PropertyChanged를 구독 중인 활성 연결.
    private ConnectionTabViewModel? _subscribedConnection;

    public MainViewModel() : this(null) { }

    public MainViewModel(ConnectionManager? connectionManager)
    {
        // ADO.NET 방식으로 다중 접속을 유지한다.
        _connectionManager = connectionManager
            ?? new ConnectionManager(RegistrySessionFactory.FromDefaultRegistrations());
        _coordinator = new ActiveConnectionCoordinator<ConnectionTabViewModel>(
            _connectionManager, id => new ConnectionTabViewModel(id));
        // ActiveChanged → MainViewModel 자기 자신의 ActiveConnection 알림 (결선).
        _coordinator.ActiveChanged += _ => ApplyActiveConnection(_coordinator.Active);
        // Retiring 통지 → 연결 LifeState 전환.
        _coordinator.ConnectionRetiring += conn => conn.LifeState = ConnectionLifeState.Retiring;
        // 접속 개수 변화 → 모든 탭의 접속 표시를 갱신한다 (접속 2개 이상일 때만 라벨 표시).
        _coordinator.OpenConnections.CollectionChanged += (_, __) => RefreshAllTabConnectionBadges();
    }

    /// <summary>Shell이 탭 생성 시점(#engineering-mode)에 처리할 MainWindow 결선 콜백.</summary>
    public System.Action<QueryTabViewModel>? TabCreated { get; set; }

    /// <summary>연결 관리자 — 뷰가 탭 생성 시 자식 세션을 만들 때 필요.</summary>
    public ConnectionManager ConnectionManager => _connectionManager;

    /// <summary>
    /// 세션 방언 조회 콜백 — 쿼리 탭은 세션 생성 시 고정된 방언을 사용한다.
    /// </summary>
    public Func<ISqlDialect>? DialectProvider { get; set; }

    /// <summary>세션 ID 기준 방언 조회 콜백 — 쿼리 탭 바인딩 순간에 사용.</summary>
    public Func<Guid, ISqlDialect>? SessionDialectProvider { get; set; }

    /// <summary>지금 선택된 쿼리 에디터 탭 (간트 등 직접 입력 화면이 결속합니다).</summary>
    public QueryTabViewModel? SelectedSqlTab => SelectedTab as QueryTabViewModel;

    // CurrentSession은 활성 연결(ActiveConnection)에서 파생한다.
    private IOracleSession? _currentSession;
    public IOracleSession? CurrentSession => _currentSession;

    // ADO.NET 방식 연결(탭, 생명주기, 개별 닫기): 열린 연결·활성 연결은
    // 조정자(ActiveConnectionCoordinator)가 관리한다.
    // Label·DisplayName은 ConnectionTabViewModel 자신의 파생 속성이다.
    public ObservableCollection<ConnectionTabViewModel> OpenConnections => _coordinator.OpenConnections;

    public ConnectionTabViewModel? ActiveConnection
    {
        get => _coordinator.Active;
        set => _coordinator.SetActive(value);
    }

    // 활성 연결 교체 시 탭 정규화(엄격 리스너)의 재결선 계약 — MainWindow가 Rewire 본체를 꽂는다.
    public System.Action? ActiveConnectionRewire { get; set; }

    // 활성 연결 교체: 이전 연결에 피사드 내용을 되돌려 두고, 새 연결의 내용을 피사드에 채운 뒤 위임 속성 변경을 알린다.
    private void ApplyActiveConnection(ConnectionTabViewModel? value)
    {
        var previous = _subscribedConnection;
        var changed = !ReferenceEquals(previous, value);
        if (changed && previous is not null)
        {
            // Before switching away, the facade contents are copied back into the previous
            // connection's own collections, so edits made through the facade survive the switch.
            // The guard on changed keeps a re-notification for the same connection from
            // overwriting its collections with themselves.
            CopyItems(_facadeObjectTree, previous.ObjectTree);
            CopyItems(_facadeFilteredTree, previous.FilteredObjectTree);
            CopyItems(_facadeSchemas, previous.AvailableSchemas);
        }
        _currentSession = value is not null && _connectionManager.Sessions.TryGetValue(value.SessionId, out var session)
            ? session
            : null;
        // The unsubscribe comes before the subscribe, so the same connection is never subscribed
        // twice when ActiveChanged fires again for it. Without it, every delegated property
        // notification would be raised once per duplicate handler.
        if (_subscribedConnection is not null)
            _subscribedConnection.PropertyChanged -= OnActiveConnectionPropertyChanged;
        _subscribedConnection = value;
        if (value is not null)
            value.PropertyChanged += OnActiveConnectionPropertyChanged;
        if (changed)
        {
            if (value is not null)
            {
                // The view stays bound to the facade instances, so the new connection's items are
                // copied in rather than swapping the collection references. A swapped reference
                // would leave existing bindings pointing at the old collection.
                CopyItems(value.ObjectTree, _facadeObjectTree);
                CopyItems(value.FilteredObjectTree, _facadeFilteredTree);
                CopyItems(value.AvailableSchemas, _facadeSchemas);
            }
            else
            {
                _facadeObjectTree.Clear();
                _facadeFilteredTree.Clear();
                _facadeSchemas.Clear();
            }
        }
        // These notifications are raised even when the connection did not change, so bindings
        // re-read delegated values such as SelectedSchema after any ActiveChanged event.
        OnPropertyChanged(nameof(ActiveConnection));
        OnPropertyChanged(nameof(ObjectTree));
        OnPropertyChanged(nameof(FilteredObjectTree));
        OnPropertyChanged(nameof(AvailableSchemas));
        OnPropertyChanged(nameof(SelectedSchema));
        OnPropertyChanged(nameof(CurrentSchema));
        OnPropertyChanged(nameof(ObjectRepo));
        OnPropertyChanged(nameof(CurrentSession));
        OnPropertyChanged(nameof(ActiveConnectionDisplayName));
        OnPropertyChanged(nameof(IsActiveConnectionProduction));
        // The rewire callback runs last, after the facade and every delegated property already
        // reflect the new connection.
        ActiveConnectionRewire?.Invoke();
    }

    private static void CopyItems<T>(ObservableCollection<T> src, ObservableCollection<T> dst)
    {
        // Copying a collection onto itself would clear it first and then enumerate an empty
        // source, losing every item. This guard prevents that.
        if (ReferenceEquals(src, dst)) return;
        dst.Clear();
        foreach (var item in src)
            dst.Add(item);
    }

    // 활성 연결의 속성 변경을 MainViewModel의 위임 속성 변경으로 전달한다.
    private void OnActiveConnectionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ConnectionTabViewModel.SelectedSchema):
            case nameof(ConnectionTabViewModel.CurrentSchema):
            case nameof(ConnectionTabViewModel.ObjectTree):
            case nameof(ConnectionTabViewModel.ObjectRepo):
            case nameof(ConnectionTabViewModel.FilteredObjectTree):
            case nameof(ConnectionTabViewModel.AvailableSchemas):
                // These names are shared between ConnectionTabViewModel and this class, so the
                // same name is forwarded unchanged. DisplayName and IsProduction map to
                // differently named properties here.
                OnPropertyChanged(e.PropertyName);
                return;
            case nameof(ConnectionTabViewModel.DisplayName):
                OnPropertyChanged(nameof(ActiveConnectionDisplayName));
                return;
            case nameof(ConnectionTabViewModel.IsProduction):
                OnPropertyChanged(nameof(IsActiveConnectionProduction));
                break;
        }
    }

    // 미개방 또는 활성 연결이 없으면 빈 문자열 — "실제 운영계" 경고 라벨의 표시·비표시 결정 소스.
    public string ActiveConnectionDisplayName => ActiveConnection?.DisplayName ?? string.Empty;

    // IsProduction 보호 강화 정책: 운영계 DROP/TRUNCATE 의도 확인의 기반 신호.
    public bool IsActiveConnectionProduction => ActiveConnection?.IsProduction ?? false;

    // ── 활성 연결 위임 속성 ──
    // 트리·필터 트리·스키마 목록은 피사드 컬렉션으로 유지하고, 활성 연결이 바뀔 때 내용을 옮겨 담는다.
    // 나머지 속성은 활성 연결 모델의 값을 읽고 쓴다.
    public ObservableCollection<ObjectTreeNode> ObjectTree => _facadeObjectTree;

    public ObservableCollection<ObjectTreeNode> FilteredObjectTree => _facadeFilteredTree;

    public ObservableCollection<string> AvailableSchemas => _facadeSchemas;

    public string SelectedSchema
    {
        get => ActiveConnection?.SelectedSchema ?? string.Empty;
        set
        {
            // With no active connection, the assignment is dropped and the getter keeps returning
            // an empty string.
            if (ActiveConnection is null) return;
            // The value is written even when it is unchanged. Only a real change can trigger a
            // focus.
            var changed = !string.Equals(ActiveConnection.SelectedSchema, value, StringComparison.Ordinal);
            ActiveConnection.SelectedSchema = value;
            if (!changed) return;
            // A focus is skipped while the combo is being refilled, while disconnected, or for a
            // blank schema. The task is not awaited, so any exception it throws goes unobserved.
            if (_suppressSchemaChange || !IsConnected || string.IsNullOrWhiteSpace(value)) return;
            _ = FocusSchemaAsync(value);
        }
    }

    public IObjectRepository? ObjectRepo
    {
        get => ActiveConnection?.ObjectRepo;
        private set
        {
            if (ActiveConnection is not null) ActiveConnection.ObjectRepo = value;
        }
    }

    /// <summary>연결별 카탈로그 경계(_objectBrowserRepo 교차바인딩 방지)의 바인딩 홀더 조회 합성.</summary>
    public IObjectRepository? RepoFor(Guid sessionId)
        => SessionRepositoryLookup.RepoFor(OpenConnections, sessionId);

    /// <summary>열린 연결 모델 조회 — 탭→연결 소속 해소 및 탭 열기 콜백(간트) 보조.</summary>
    public bool TryGetConnection(Guid sessionId, out ConnectionTabViewModel connection)
    {
        foreach (var conn in OpenConnections)
        {
            if (conn.SessionId == sessionId) { connection = conn; return true; }
        }
        connection = null!;
        return false;
    }

    /// <summary>
    /// 연결 1개 명시 해제: 조정자가 백그라운드 종료 시퀀스를 돌리고,
    /// 활성이면 다음 연결로 교체한다. 모두 닫히면 ActiveConnection=null → 연결 의존 UI(피사드)가
    /// 비활성·트리 비우기를 파생한다 — 탭 정리(수명 정책)는 연결 정리와 별개이므로 여기서 건드리지 않는다.
    /// </summary>
    [RelayCommand]
    private void CloseConnection(ConnectionTabViewModel? connection)
    {
        if (connection is null) return;
        _coordinator.CloseConnection(connection.SessionId);
    }

    public async Task<string?> ConnectAsync(ConnectionInfo info)
    {
        // The id is captured before the new session is created, because _currentSession is
        // overwritten below and the old id is still needed to retire the previous session.
        var previousId = _currentSession?.Id;
        try
        {
            StatusBar = $"{info.Host}에 연결 중...";
            // ADO.NET 방식 — 새 세션은 ConnectionManager.CreateSessionAsync가 연다.
            var session = await _connectionManager.CreateSessionAsync(info);
            ConnectedAs = string.IsNullOrWhiteSpace(info.ServiceName)
                ? $"{info.UserId}@{info.Host}"
                : $"{info.UserId}@{info.Host}/{info.ServiceName}";
            // The current session is set directly here, before SetActiveBySessionId. The
            // ActiveChanged handler then sets it again from the connection manager's session
            // table.
            _currentSession = session;
            // 명시 개별 연결 모델에서 새 세션은 항목 추가로 연결 탭이 된다.
            _coordinator.SetActiveBySessionId(session.Id);
            // 방금 확정된 ConnectedAs를 연결 라벨에 반영한다.
            if (TryGetConnection(session.Id, out var connTab)) connTab.DisplayName = ConnectedAs;
            // ObjectRepo는 피사드 속성이 활성 연결 모델에 써 넣는다.
            ObjectRepo = new ObjectBrowserRepository(session);
            // 재연결 시 이전 세션을 폐기한다.
            if (previousId is { } oldSessionId)
                _connectionManager.RetireSession(oldSessionId);
            // Connection-scoped state is cleared before tabs are rebound and the tree reloads, so
            // stale nodes from the retired session never mix with the new ones.
            InvalidateConnectionScopedState();
            // The stored id is read only by RebindQueryTabsToCurrentSession. When previousId is
            // null, no tab is rebound.
            _replacedSessionId = previousId;
            RebindQueryTabsToCurrentSession(session);
            IsConnected = true;
            StatusBar = L.F("Status_ConnectedTo", "연결됨: {0}", ConnectedAs);
            AddQueryTab();
            try
            {
                // A failure while loading the tree does not fail the connection. The session stays
                // connected, and only the status bar and the log report the error.
                await LoadObjectTreeAsync(null);
            }
            catch (Exception treeEx)
            {
                StatusBar = L.F("Obj_TreeLoadFailed", "연결됨: {0} — 오브젝트 목록을 읽지 못했어요: {1}", ConnectedAs, treeEx.Message);
                Log.Error(treeEx, "오브젝트 트리 로딩 실패 (연결: {ConnectedAs})", ConnectedAs);
            }
            return null;
        }
        catch (Exception ex)
        {
            StatusBar = "연결 실패: " + ex.Message;
            IsConnected = OpenConnections.Count > 0;
            // The full exception text is returned to the caller, and a null return means success.
            return ex.ToString();
        }
    }

    /// <summary>
    /// 추가 연결 (툴바 + 연결 설정 창 "+ 연결 추가"):
    /// 기존 연결은 유지하고 새 연결을 열어 활성으로 한다. 실패해도 기존 연결은 건드리지 않는다.
    /// </summary>
    public async Task<string?> AddConnectionAsync(ConnectionInfo info)
    {
        try
        {
            StatusBar = $"{info.Host}에 연결 중...";
            var session = await _connectionManager.CreateSessionAsync(info);
            ConnectedAs = string.IsNullOrWhiteSpace(info.ServiceName)
                ? $"{info.UserId}@{info.Host}"
                : $"{info.UserId}@{info.Host}/{info.ServiceName}";
            // Here the repository is written straight onto the new connection model, not through
            // the ObjectRepo facade, because the facade would still point at the previously active
            // connection.
            if (TryGetConnection(session.Id, out var connTab))
            {
                connTab.DisplayName = ConnectedAs;
                // 카탈로그 경계: 새 세션 전용 저장소 — 다른 연결 트리를 건드리지 않는다.
                // 아직 활성 전환 전이므로 피사드 속성이 아니라 연결 모델에 직접 쓴다.
                connTab.ObjectRepo = new ObjectBrowserRepository(session);
            }
            // Unlike ConnectAsync, no session is retired. Existing connections and their tabs stay
            // bound as they were.
            _coordinator.SetActiveBySessionId(session.Id);
            IsConnected = true;
            StatusBar = L.F("Status_ConnectedTo", "연결됨: {0}", ConnectedAs);
            AddQueryTab();
            // The warning replaces the "connected" status text just set above, so it must come
            // after that assignment.
            MaybeWarnConnectionCount();
            try
            {
                await LoadObjectTreeAsync(null);
            }
            catch (Exception treeEx)
            {
                StatusBar = L.F("Obj_TreeLoadFailed", "연결됨: {0} — 오브젝트 목록을 읽지 못했어요: {1}", ConnectedAs, treeEx.Message);
                Log.Error(treeEx, "오브젝트 트리 로딩 실패 (연결: {ConnectedAs})", ConnectedAs);
            }
            return null;
        }
        catch (Exception ex)
        {
            StatusBar = "연결 실패: " + ex.Message;
            IsConnected = OpenConnections.Count > 0;
            return ex.ToString();
        }
    }

    /// <summary>DBA 사용자 확인 요구사항.txt 2번: "접속 개수를 2개 이상 맺으면 경고 메시지가 띄워집니다" — 접속 추가 성공 직후
    /// 상태 표시줄의 안내 문구로 대체한다. 접속 추가 자체는 막지 않으며, 문구는 접속 *개수*만 근거로 한다.</summary>
    private void MaybeWarnConnectionCount()
    {
        var count = OpenConnections.Count;
        if (!ConnectionCountAdvisor.ShouldWarn(count)) return;
        StatusBar = L.F("Conn_CountWarning",
            "접속 {0}개 = 서버에 세션 {0}개가 열립니다. DBA가 제한한 세션 수를 넘으면 ORA-00018로 새 접속이 거부될 수 있습니다.",
            count);
    }

    /// <summary>
    /// 연결에 종속된 상태를 비운다.
    /// </summary>
    private void InvalidateConnectionScopedState()
    {
        ObjectTree.Clear();
        FilteredObjectTree.Clear();
        // CurrentSchema is cleared first, so the later SelectedSchema assignment compares against
        // an empty schema.
        CurrentSchema = string.Empty;
        // 스키마 콤보를 비우는 동안 SelectedSchema 대입이 스키마 포커스를 일으키지 않도록 억제한다.
        _suppressSchemaChange = true;
        try
        {
            AvailableSchemas.Clear();
            SelectedSchema = string.Empty;
        }
        finally
        {
            _suppressSchemaChange = false;
        }
    }

    // ADO.NET 방식 재연결의 쿼리 탭 계약: 재연결로 새 세션 Nid가 발급되므로 이전 Nid를 가진 쿼리 탭은 새 세션 Nid로 갱신한다.
    private Guid? _replacedSessionId;

    // 스키마 콤보 채우기 중 억제 — 채우기가 SelectedSchema를 통해 스키마 포커스를 일으키지 않게 한다.
    private bool _suppressSchemaChange;

    private void RebindQueryTabsToCurrentSession(IOracleSession session)
    {
        // Tabs are rebound only on a reconnect that replaced an earlier session. A first connect
        // leaves them as they are.
        if (_replacedSessionId is not { } oldId) return;
        foreach (var tab in QueryTabs.OfType<QueryTabViewModel>())
        {
            if (tab.BoundSessionId == oldId)
            {
                tab.RebindSession(session);
                // RebindSession은 세션/방언만 교체하므로 접속 표시는 직접 갱신.
                UpdateTabConnectionBadge(tab);
            }
        }
    }

    // 접속 2개 이상일 때만 탭에 접속 표시.
    // 라벨은 ConnectionTabViewModel.DisplayName(연결 라벨 본문)을 그대로 쓴다.
    private void UpdateTabConnectionBadge(QueryTabViewModel tab)
    {
        // The badge is shown only when two or more connections are open. Labels and colours are
        // refreshed only for tabs whose session still belongs to an open connection.
        tab.ShowConnectionBadge = OpenConnections.Count >= 2;
        if (TryGetConnection(tab.BoundSessionId, out var conn))
        {
            // DisplayName 폴백은 Label — Shell이 사용하는 소유 연결 라벨 계약.
            tab.ConnectionLabel = string.IsNullOrEmpty(conn.DisplayName) ? conn.Label : conn.DisplayName;
            tab.ConnectionColorKey = conn.ColorKey;
            tab.IsProductionConnection = conn.IsProduction;
        }
    }

    private void RefreshAllTabConnectionBadges()
    {
        foreach (var tab in QueryTabs.OfType<QueryTabViewModel>())
            UpdateTabConnectionBadge(tab);
    }

    /// <summary>
    /// 쿼리 탭을 선택한 연결로 재연결한다 ("접속간 편하게 스위칭").
    /// SQL 본문과 스크롤 위치는 유지되고, 이후 실행은 대상 연결에서 이루어진다.
    /// </summary>
    public void RebindTabToConnection(QueryTabViewModel tab, ConnectionTabViewModel connection)
    {
        if (tab is null || connection is null) return;
        // If the connection has no live session in the manager, the tab is left unchanged without
        // any message.
        if (!_connectionManager.Sessions.TryGetValue(connection.SessionId, out var session)) return;
        tab.RebindSession(session);
        UpdateTabConnectionBadge(tab);
    }

    [RelayCommand]
    private void RebindSelectedTabToConnection(ConnectionTabViewModel? connection)
    {
        if (connection is not null && SelectedTab is QueryTabViewModel sqlTab)
            RebindTabToConnection(sqlTab, connection);
    }

    // 카테고리 이름: L.T(Tree_Cat_*) 키에서 조회한다.
    private static readonly (string Key, string Fallback, OracleObjectType Type)[] Categories =
    [
        ("Tree_Cat_Table"    , "테이블"   , OracleObjectType.Table),
        ("Tree_Cat_View"     , "뷰"       , OracleObjectType.View),
        ("Tree_Cat_Procedure", "프로시저" , OracleObjectType.Procedure),
        ("Tree_Cat_Function" , "함수"     , OracleObjectType.Function),
        ("Tree_Cat_Package"  , "패키지"   , OracleObjectType.Package),
        ("Tree_Cat_Sequence" , "시퀀스"   , OracleObjectType.Sequence),
        ("Tree_Cat_Index"    , "인덱스"   , OracleObjectType.Index),
        ("Tree_Cat_Trigger"  , "트리거"   , OracleObjectType.Trigger),
        ("Tree_Cat_Synonym"  , "동의어"   , OracleObjectType.Synonym),
        ("Tree_Cat_DbLink"   , "DB 링크"  , OracleObjectType.DBLink),
    ];

    private static string CategoryLabel(int index) => L.T(Categories[index].Key, Categories[index].Fallback);

    // 활성 연결의 현재 스키마(위임 속성).
    public string CurrentSchema
    {
        get => ActiveConnection?.CurrentSchema ?? string.Empty;
        private set
        {
            if (ActiveConnection is not null) ActiveConnection.CurrentSchema = value;
        }
    }

    private async Task<List<SchemaEntry>> LoadSchemaListAsync()
    {
        // Without a repository the schema list is empty, so the tree ends up with no schema nodes.
        if (ObjectRepo is null) return [];
        // Only OracleQueryException is caught here. Any other exception propagates to the caller,
        // and the connect paths catch it there.
        try { return await ObjectRepo.GetSchemaEntriesAsync(); }
        catch (OracleQueryException ex)
        {
            StatusBar = L.F("Obj_SchemaListError", "스키마 목록 조회 실패 — {0}", ex.Message);
            Log.Error(ex, "스키마 목록 조회 실패");
            return [];
        }
    }

    public async Task LoadObjectTreeAsync(string? focusSchema = null)
    {
        if (_currentSession is null) return;

        IsTreeLoading = true;
        try
        {
            // 런타임 식별을 세션 속성에서 직접 조회한다.
            CurrentSchema = _currentSession.Info.UserId.Trim().ToUpperInvariant();
            var all = await LoadSchemaListAsync();

            ObjectTree.Clear();

            // 사용자 스키마 — 현재 사용자 스키마가 맨 위.
            if (all.Any(s => string.Equals(s.Name, CurrentSchema, StringComparison.OrdinalIgnoreCase)))
                ObjectTree.Add(CreateSchemaNode(CurrentSchema, isCurrentUser: true));
            foreach (var s in all.Where(s => !s.IsSystemManaged
                                          && !string.Equals(s.Name, CurrentSchema, StringComparison.OrdinalIgnoreCase)))
                ObjectTree.Add(CreateSchemaNode(s.Name, isCurrentUser: false));

            // Oracle 관리 스키마(SYS/SYSTEM/XDB/CTXSYS…)는 내장 전용 그룹으로 묶는다.
            // 객체 탐색은 기존 레이지 경로로 열린다(스키마 노드 펼침).
            var builtin = all.Where(s => s.IsSystemManaged
                                      && !string.Equals(s.Name, CurrentSchema, StringComparison.OrdinalIgnoreCase))
                             .ToList();
            if (builtin.Count > 0)
            {
                var group = new ObjectTreeNode
                {
                    Name = $"{L.T("Tree_BuiltinSchemas", "Oracle 내장 스키마")} ({builtin.Count})",
                    Type = NodeType.SchemaGroup,
                };
                foreach (var s in builtin)
                    group.Children.Add(CreateSchemaNode(s.Name, isCurrentUser: false));
                ObjectTree.Add(group);
            }

            // The combo is rebuilt and the filter applied before focusing, so the focused node is
            // already present in both the combo and the filtered tree.
            RebuildSchemaCombo();
            ApplyObjectFilter(ObjectSearchText);

            // The focus schema is normalised in the same way as CurrentSchema, for example "hr" to
            // "HR".
            var target = string.IsNullOrWhiteSpace(focusSchema) ? CurrentSchema : focusSchema.Trim().ToUpperInvariant();
            await FocusSchemaAsync(target);
        }
        finally
        {
            IsTreeLoading = false;
        }
    }

    // 기본 스키마 콤보: 트리의 스키마 노드 순서대로 채우고, 현재 스키마가 목록에 없으면 첫 항목을 선택한다.
    private void RebuildSchemaCombo()
    {
        _suppressSchemaChange = true;
        try
        {
            AvailableSchemas.Clear();
            foreach (var node in EnumerateSchemaNodes())
                AvailableSchemas.Add(node.SchemaName);
            // If the current schema is not in the list, the first entry is chosen instead. An
            // empty list leaves an empty selection.
            SelectedSchema = AvailableSchemas.Contains(CurrentSchema)
                ? CurrentSchema
                : AvailableSchemas.FirstOrDefault() ?? string.Empty;
        }
        finally
        {
            _suppressSchemaChange = false;
        }
    }

    private static ObjectTreeNode CreateSchemaNode(string schema, bool isCurrentUser) => new()
    {
        Name = schema,
        Type = NodeType.Schema,
        SchemaName = schema,
        IsCurrentUser = isCurrentUser,
        Children = { new ObjectTreeNode { Name = "", Type = NodeType.Placeholder } },
    };

    // 최상위 트리의 스키마 노드(내장 스키마 그룹 아래 포함)를 순회한다.
    private IEnumerable<ObjectTreeNode> EnumerateSchemaNodes()
    {
        foreach (var n in ObjectTree)
        {
            if (n.Type == NodeType.Schema) yield return n;
            else if (n.Type == NodeType.SchemaGroup)
                foreach (var c in n.Children)
                    if (c.Type == NodeType.Schema) yield return c;
        }
    }

    public IEnumerable<ObjectTreeNode> EnumerateObjectNodes()
        => TreeWalker.Flatten(ObjectTree, n => n.Children).Where(n => n.OracleObj is not null);

    private ObjectTreeNode? FindSchemaNode(string schema)
        => EnumerateSchemaNodes()
            .FirstOrDefault(n => string.Equals(n.SchemaName, schema, StringComparison.OrdinalIgnoreCase));


    // 스키마 레이지 로딩.
    public async Task EnsureSchemaLoadedAsync(ObjectTreeNode schemaNode)
    {
        if (ObjectRepo is null) return;
        if (schemaNode.Type != NodeType.Schema || schemaNode.IsLoaded) return;

        // IsLoaded is set before the first await, so a second expand during loading returns early
        // instead of loading the schema again. A failed category is not retried, because the flag
        // stays set.
        schemaNode.IsLoaded = true;
        var owner = schemaNode.SchemaName;
        // The repository is captured once, so a switch of the active connection mid-load still
        // completes this schema from its own connection's catalog.
        var repo = ObjectRepo;

        schemaNode.Children.Clear();
        // All category nodes are created before any query runs. The loop below relies on
        // Children[i] lining up with Categories[i].
        for (int i = 0; i < Categories.Length; i++)
            schemaNode.Children.Add(new ObjectTreeNode
                { Name = CategoryLabel(i) + " ···", Type = NodeType.Category,
                  ObjectType = Categories[i].Type, SchemaName = owner });

        // 카테고리별로 읽고, 실패한 카테고리는 오류로 표시한 채 나머지를 계속 읽는다.
        var errors = new List<string>();
        for (int i = 0; i < Categories.Length; i++)
        {
            var label = CategoryLabel(i);
            var catNode = schemaNode.Children[i];
            try
            {
                var items = await repo.GetObjectsAsync(catNode.ObjectType, owner);
                catNode.Children.Clear();
                foreach (var obj in items)
                {
                    var objNode = new ObjectTreeNode
                    {
                        Name = obj.Name, Type = NodeType.Object,
                        OracleObj = obj, ObjectType = obj.Type, SchemaName = owner,
                    };
                    // Only tables get a placeholder child, so only tables show an expander for
                    // lazy detail.
                    if (obj.Type == OracleObjectType.Table)
                        objNode.Children.Add(new ObjectTreeNode { Name = "", Type = NodeType.Placeholder });
                    catNode.Children.Add(objNode);
                }
                catNode.Name = $"{label} ({items.Count})";
            }
            catch (Exception ex)
            {
                // A failure in one category marks only that node and does not stop the remaining
                // categories from loading.
                catNode.Name = label + " (" + L.T("Tree_Cat_Error", "오류") + ")";
                errors.Add(label + ": " + ex.Message);
            }
        }

        if (errors.Count > 0)
        {
            StatusBar = L.F("Tree_LoadError", "{0} 로딩 오류 — {1}", owner, string.Join(" / ", errors));
        }

        // The filter is reapplied because newly loaded objects may now match the current search
        // text.
        ApplyObjectFilter(ObjectSearchText);
    }

    public async Task FocusSchemaAsync(string schema)
    {
        var node = FindSchemaNode(schema);
        if (node is null) return;
        // 내장 스키마는 SchemaGroup 아래에 있다 — 부모 쪽도 연다.
        var group = ObjectTree.FirstOrDefault(n => n.Type == NodeType.SchemaGroup && n.Children.Contains(node));
        if (group is not null) group.IsExpanded = true;
        // The schema is loaded before it is expanded, so expansion shows real categories instead
        // of the placeholder.
        await EnsureSchemaLoadedAsync(node);
        node.IsExpanded = true;
        node.IsSelected = true;
    }

    private void ApplyObjectFilter(string? text)
    {
        FilteredObjectTree.Clear();

        if (string.IsNullOrWhiteSpace(text))
        {
            // With no search text, the filtered tree shares the original top-level nodes,
            // including the built-in group.
            foreach (var schema in ObjectTree)
                FilteredObjectTree.Add(schema);
            return;
        }

        // 스키마(→카테고리) 두 계층을 유지하고, 객체명이 일치하는 항목만 남긴다.
        foreach (var schema in EnumerateSchemaNodes())
        {
            var matched = new List<ObjectTreeNode>();
            foreach (var category in schema.Children.Where(c => c.Type == NodeType.Category))
            {
                // Only schemas that are already loaded can match, because unloaded schemas hold
                // only a placeholder and no category children.
                var catMatched = category.Children.Where(c => NamePattern.IsMatch(c.Name, text)).ToList();
                if (catMatched.Count == 0) continue;
                // Category and schema nodes are copied so that setting IsExpanded on them leaves
                // the real tree untouched. Matched object nodes are shared, not copied.
                var copy = new ObjectTreeNode { Name = category.Name, Type = category.Type, ObjectType = category.ObjectType, SchemaName = category.SchemaName, IsExpanded = true };
                foreach (var m in catMatched) copy.Children.Add(m);
                matched.Add(copy);
            }
            if (matched.Count > 0)
            {
                // 일치 트리에서 스키마와 그 아래 카테고리는 전부 펼친다.
                var schemaCopy = new ObjectTreeNode { Name = schema.Name, Type = NodeType.Schema, SchemaName = schema.SchemaName, IsCurrentUser = schema.IsCurrentUser, IsLoaded = true, IsExpanded = true };
                foreach (var m in matched) schemaCopy.Children.Add(m);
                FilteredObjectTree.Add(schemaCopy);
            }
        }
    }

    [RelayCommand]
    private void AddQueryTab()
    {
        if (_currentSession is null) return;
        var tab = new QueryTabViewModel(_currentSession,
            L.F("Tab_QueryN", "쿼리 {0}", SqlTabCount() + 1), _connectionManager, DialectProvider,
            SessionDialectProvider);
        // The callback runs before the tab is added, so the shell wires the tab up before the view
        // sees it.
        TabCreated?.Invoke(tab); // Shell 고유의 #engineering-mode(EngineeringMode.cs)는 Shell이 직접 처리
        UpdateTabConnectionBadge(tab);
        QueryTabs.Add(tab);
        SelectedTab = tab;
    }

    /// <summary>
    /// Tool tabs are left out of the count, so "쿼리 N" numbering counts only SQL and PL/SQL tabs.
    /// </summary>
    private int SqlTabCount() => QueryTabs.OfType<QueryTabViewModel>().Count();

    /// <summary>간트 차트처럼 입력 방식이 아닌 도구 화면을 탭으로 연다.</summary>
    public ToolTab OpenToolTab(object panel, string title, string toolKey)
    {
        // 이미 열린 같은 도구 ID 탭이 있으면 그 탭으로 돌아간다.
        foreach (var existing in QueryTabs.OfType<ToolTab>())
        {
            // One tool tab exists per toolKey. Reopening the same tool selects the existing tab,
            // and the new panel and title are ignored.
            if (existing.ToolKey == toolKey) { SelectedTab = existing; return existing; }
        }
        var tab = new ToolTab(panel, title, toolKey);
        QueryTabs.Add(tab);
        SelectedTab = tab;
        return tab;
    }

    [RelayCommand]
    private void AddPlSqlTab()
    {
        if (_currentSession is null) return;
        var tab = new QueryTabViewModel(_currentSession,
            $"PL/SQL {SqlTabCount() + 1}", _connectionManager, DialectProvider,
            SessionDialectProvider)
        {
            TabType = QueryTabType.PLSQL,
            SqlText = """
DECLARE
  -- 변수 선언
  v_result  VARCHAR2(200);
  v_count   NUMBER := 0;
BEGIN
  -- 실행 블록
  SELECT COUNT(*)
    INTO v_count
    FROM DUAL;

  DBMS_OUTPUT.PUT_LINE('결과: ' || v_count);
EXCEPTION
  WHEN NO_DATA_FOUND THEN
    DBMS_OUTPUT.PUT_LINE('데이터 없음');
  WHEN OTHERS THEN
    DBMS_OUTPUT.PUT_LINE('오류: ' || SQLERRM);
END;
""",
        };
        TabCreated?.Invoke(tab);
        UpdateTabConnectionBadge(tab);
        QueryTabs.Add(tab);
        SelectedTab = tab;
    }

    [RelayCommand]
    private void CloseTab(EditorTabItem? tab)
    {
        if (tab is null) return;
        QueryTabs.Remove(tab);
        // If the closed tab was selected, the selection falls back to the last remaining tab, or
        // to null when none are left.
        if (SelectedTab == tab)
            SelectedTab = QueryTabs.LastOrDefault();
    }

    // 로드된 스키마의 테이블·뷰 이름(소유자가 있으면 "소유자.이름")을 중복 없이 모은다.
    public List<string> GetTableNames()
        => EnumerateSchemaNodes().SelectMany(s => s.Children)
            .Where(c => c.Type == NodeType.Category
                     && c.ObjectType is OracleObjectType.Table or OracleObjectType.View)
            .SelectMany(c => c.Children).Where(n => n.OracleObj is not null)
            .Select(n => string.IsNullOrEmpty(n.OracleObj!.Owner) ? n.Name : n.OracleObj.Owner + "." + n.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>연결 종료 (툴바): 모든 열린 연결을 닫는다.
    /// 활성 연결과 트리는 마지막 연결이 닫히는 처리에서 비워진다.
    /// 도구 탭을 뺀 편집기 탭은 연결 종료 시 닫는다.</summary>
    public void Disconnect()
    {
        // The ids are copied into a list first, because closing a connection changes
        // OpenConnections while it is being enumerated.
        foreach (var id in OpenConnections.Select(c => c.SessionId).ToList())
            _coordinator.CloseConnection(id);

        IsConnected = false;
        ConnectedAs = string.Empty;
        StatusBar = "연결 없음";

        // The loop iterates backwards, so RemoveAt does not shift the indices of tabs still to be
        // checked.
        for (int i = QueryTabs.Count - 1; i >= 0; i--)
            if (QueryTabs[i] is not ToolTab) QueryTabs.RemoveAt(i);

        // 활성 연결이 없으면 피사드 속성(트리/콤보/저장소)이 비워진다.
        InvalidateConnectionScopedState();
    }

    partial void OnSelectedTabChanged(EditorTabItem? value) => OnPropertyChanged(nameof(SelectedSqlTab));

    partial void OnObjectSearchTextChanged(string value) => ApplyObjectFilter(value);
}
