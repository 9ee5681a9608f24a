/*
 * Backs the connection dialog. The constructor builds the vendor list from the provider registry,
 * filtered by the VisibleProviders setting. Changing Provider resets the port, mode and input
 * method and re-raises the notifications of the computed Oracle-only flags.
 * EnsureVendorVisibleForSavedProfile can insert a hidden vendor at the top of the list until
 * another provider is chosen. Confirm validates the fields for the current input method and sets
 * IsConfirmed, and ToConnectionInfo turns the fields into a ConnectionInfo.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelraFen.Abstractions;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;
using MelraFen.Core.Providers;
using MelraFen.UI.Settings;
using MelraFen.UI.Themes;

namespace MelraFen.UI.ViewModels;

/// <summary>
/// 連接對話框的 ViewModel
/// <para>
/// 內含直接輸入 / TNS alias 兩種輸入方式，必填欄位的驗證在這層完成。
/// 供應商清單由 core 的 DbProviderRegistry 決定，並依 settings.json 的 VisibleProviders 篩選。
/// </para>
/// </summary>
public partial class ConnectionViewModel : BaseViewModel
{
    [ObservableProperty]
    private string _name = L.T("Conn_Default_Name", "새 연결");

    [ObservableProperty]
    private string _host = "localhost";

    [ObservableProperty]
    private int _port = 1521;   // Oracle 預設連接埠

    [ObservableProperty]
    private string _serviceName = string.Empty;

    /// <summary>
    /// 連線目標欄位的標籤：Oracle 為 Service Name，其他供應商為 Database。
    /// </summary>
    public string DatabaseFieldLabel =>
        Provider == DbProviderId.Oracle
            ? L.T("Conn_Field_ServiceName", "Service Name")
            : L.T("Conn_Field_Database", "데이터베이스");

    /// <summary>
    /// 連線目標欄位是否為必填（只有 Oracle 必填）。
    /// </summary>
    public bool IsDatabaseRequired => Provider == DbProviderId.Oracle;

    /// <summary>
    /// 連線模式只有 Oracle 可以選擇。
    /// </summary>
    public bool IsModeSelectable => Provider == DbProviderId.Oracle;

    /// <summary>
    /// tnsnames.ora 輸入方式只在 Oracle 裡有意義。
    /// </summary>
    public bool IsTnsAliasAvailable => Provider == DbProviderId.Oracle;

    /// <summary>
    /// Only Oracle can hold a mode other than Normal; OnProviderChanged forces Normal for every
    /// other provider.
    /// </summary>
    [ObservableProperty]
    private ConnectionMode _mode = ConnectionMode.Normal;

    [ObservableProperty]
    private string _userId = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    /// <summary>
    /// Written by validation, alias loading and the saved-profile notice, so the most recent of
    /// these wins.
    /// </summary>
    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _isTesting;

    /// <summary>
    /// 要連到哪個供應商（預設是 Oracle）。
    /// </summary>
    [ObservableProperty]
    private DbProviderId _provider = DbProviderId.Oracle;

    /// <summary>
    /// Drives IsDirectInput and IsTnsAlias, which OnInputMethodChanged re-announces whenever this
    /// changes.
    /// </summary>
    [ObservableProperty]
    private ConnectionInputMethod _inputMethod = ConnectionInputMethod.DirectFields;

    /// <summary>tnsnames.ora 所在的資料夾</summary>
    [ObservableProperty]
    private string _tnsAdmin = string.Empty;

    /// <summary>TNS 名稱 — 指定連線目標的 alias（例：ORCL）</summary>
    [ObservableProperty]
    private string _tnsAlias = string.Empty;

    /// <summary>
    /// 從 TNS_ADMIN 的 tnsnames.ora 中讀到的 alias 清單（TNS 名稱模式用）。
    /// <para>
    /// 從這裡挑一個，就不用盲打 alias；也可以直接輸入。
    /// </para>
    /// </summary>
    public ObservableCollection<string> AvailableAliases { get; } = new();

    /// <summary>
    /// 要顯示給使用者看的供應商及其預設連接埠。
    /// </summary>
    public ObservableCollection<VendorChoice> Vendors { get; } = new();

    /// <summary>
    /// The field initializers below run before this body, so _allProviderInfo and
    /// _visibleProviderIds already exist here even though they are declared after the constructor.
    /// </summary>
    public ConnectionViewModel()
    {
        // 先取得所有已註冊的供應商，再依 settings.json 的 VisibleProviders 篩選出要顯示的供應商。
        var providers = DbProviderRegistry.CreateDefault().All;
        // Providers are compared by their enum name as a string, so the filter result is matched
        // against p.Id.ToString() further down.
        var visibleNames = ProviderVisibilityFilter.Apply(
            providers.Select(p => p.Id.ToString()).ToList(),
            AppSettings.Instance.VisibleProviders);

        // Ordinal comparison means a visible name must match the enum name's exact casing to show
        // up in Vendors.
        var visibleSet = new HashSet<string>(visibleNames, StringComparer.Ordinal);

        // 設定檔的 VisibleProviders 與已註冊供應商全部不符時，記錄警告。
        if (visibleNames.Count > 0 && !AppSettings.Instance.VisibleProviders.Any(v => visibleNames.Contains(v)))
        {
            Serilog.Log.Warning(
                "BUG-29: settings.json 의 VisibleProviders({Configured})가 등록부와 하나도 안 맞아 Oracle 로 되돌렸어요.",
                string.Join(",", AppSettings.Instance.VisibleProviders));
        }

        // 所有供應商都放進 _allProviderInfo，只有可見者加入 Vendors。
        foreach (var p in providers)
        {
            // Every registered provider is recorded here, hidden ones included, so
            // EnsureVendorVisibleForSavedProfile can later find a display name and port for them.
            _allProviderInfo[p.Id] = (p.DisplayName, p.DefaultPort);
            if (visibleSet.Contains(p.Id.ToString()))
            {
                _visibleProviderIds.Add(p.Id);
                Vendors.Add(new VendorChoice(p.Id, p.DisplayName, p.DefaultPort));
            }
        }
    }

    /// <summary>全部已註冊供應商：提供方 id → (DisplayName, 預設連接埠)</summary>
    private readonly Dictionary<DbProviderId, (string DisplayName, int DefaultPort)> _allProviderInfo = new();

    /// <summary>實際顯示在清單中的提供方 id 集合（篩選結果）</summary>
    private readonly HashSet<DbProviderId> _visibleProviderIds = new();

    /// <summary>
    /// 已儲存的連線所用的供應商不在可顯示的清單中時，將其以帶後綴的標籤擺到清單最前面。
    /// </summary>
    public void EnsureVendorVisibleForSavedProfile(DbProviderId id)
    {
        // 已經可見時不做任何變更。
        if (_visibleProviderIds.Contains(id))
        {
            return;
        }

        // Guards against inserting the same hidden vendor twice when this is called again for the
        // same id; the status notice below is still rewritten each time.
        if (Vendors.All(v => v.Id != id))
        {
            // 沒有登錄的供應商無法加入清單。
            if (!_allProviderInfo.TryGetValue(id, out var info))
            {
                // An id missing from the registry gets no list entry and no notice.
                return;
            }

            var vendorLabel = L.F(
                "Conn_Vendor_LegacySuffix", "{0} (이 버전에서는 새로 만들 수 없어요)", info.DisplayName);
            // Index 0 puts the saved profile's vendor first, ahead of the normally visible ones.
            Vendors.Insert(0, new VendorChoice(id, vendorLabel, info.DefaultPort));

            // Remembered so OnProviderChanged can take this extra entry out again.
            _legacyVendorId = id;
        }

        var name = _allProviderInfo.TryGetValue(id, out var found) ? found.DisplayName : id.ToString();
        StatusMessage = L.F(
            "Conn_Vendor_LegacyNotice",
            "이 접속은 {0} 입니다. 이 버전은 화면에서 Oracle 만 고를 수 있어요. 이 접속은 그대로 됩니다.",
            name);
    }

    /// <summary>由 <see cref="EnsureVendorVisibleForSavedProfile"/> 暫時加入清單的供應商；切換到其他供應商時移除。</summary>
    private DbProviderId? _legacyVendorId;

    /// <summary>
    /// Runs after Provider takes a new value. For example, if a hidden provider was inserted for a
    /// saved profile and the user then picks Oracle, that entry is removed from Vendors and
    /// _legacyVendorId is cleared. Keeping the legacy id leaves the entry in place.
    /// </summary>
    partial void OnProviderChanged(DbProviderId value)
    {
        // 切換到其他供應商時，移除暫時加入的供應商標籤。
        if (_legacyVendorId is { } legacyId && value != legacyId)
        {
            var legacy = Vendors.FirstOrDefault(v => v.Id == legacyId);
            if (legacy is not null)
            {
                Vendors.Remove(legacy);
            }
            _legacyVendorId = null;
        }

        if (Vendors.FirstOrDefault(v => v.Id == value) is { } choice)
        {
            // Any port typed before the change is replaced with the vendor's default. A caller
            // restoring a saved profile must therefore set Provider before Port. If the provider
            // is not in Vendors, the port stays as it is.
            Port = choice.DefaultPort;
        }

        // 連線模式是 Oracle 專用，其他供應商回到 Normal。
        if (value != DbProviderId.Oracle)
        {
            Mode = ConnectionMode.Normal;
        }

        // TNS alias 輸入方式是 Oracle 專用，其他供應商回到 DirectFields。
        if (value != DbProviderId.Oracle)
        {
            // Setting InputMethod here also triggers OnInputMethodChanged, so the radio-style
            // flags refresh too.
            InputMethod = ConnectionInputMethod.DirectFields;
        }

        // These four are computed properties with no generated notifications, so bindings learn of
        // the change only through these calls.
        OnPropertyChanged(nameof(DatabaseFieldLabel));
        OnPropertyChanged(nameof(IsDatabaseRequired));
        OnPropertyChanged(nameof(IsModeSelectable));
        OnPropertyChanged(nameof(IsTnsAliasAvailable));
    }

    partial void OnInputMethodChanged(ConnectionInputMethod value)
    {
        OnPropertyChanged(nameof(IsDirectInput));
        OnPropertyChanged(nameof(IsTnsAlias));
    }

    /// <summary>
    /// Works like a radio-button pair with IsTnsAlias. Assigning false is ignored, so unchecking
    /// one button changes nothing, and the state moves only when the other button is checked.
    /// </summary>
    public bool IsDirectInput
    {
        get => InputMethod == ConnectionInputMethod.DirectFields;
        set { if (value) InputMethod = ConnectionInputMethod.DirectFields; }
    }

    public bool IsTnsAlias
    {
        get => InputMethod == ConnectionInputMethod.TnsAlias;
        set { if (value) InputMethod = ConnectionInputMethod.TnsAlias; }
    }

    /// <summary>
    /// 從 TnsAdmin 的 tnsnames.ora 中讀到 alias 清單並填入 <see cref="AvailableAliases"/>。
    /// <para>不會丟出例外 — 讀取失敗時在 <see cref="StatusMessage"/> 顯示原因，清單保持空白。</para>
    /// </summary>
    public void LoadAliasesFromTnsAdmin()
    {
        // Cleared first so that a failed read leaves no stale aliases from an earlier folder.
        AvailableAliases.Clear();
        if (TnsNamesReader.TryReadAliases(TnsAdmin, out var aliases, out var error))
        {
            foreach (var alias in aliases)
            {
                AvailableAliases.Add(alias);
            }

            StatusMessage = aliases.Count == 0
                ? L.T("Conn_Tns_NoneFound", "tnsnames.ora 에서 alias 를 찾지 못했어요. 직접 입력하세요.")
                : L.F("Conn_Tns_Loaded", "tnsnames.ora 에서 alias {0}개를 읽었어요.", aliases.Count);
        }
        else
        {
            // A null error becomes an empty string so the formatted message still has its
            // placeholder filled.
            StatusMessage = L.F(
                "Conn_Tns_ReadFail", "tnsnames.ora 를 읽지 못했어요: {0} (직접 입력하셔도 됩니다)",
                error ?? string.Empty);
        }
    }

    /// <summary>
    /// Set only by Confirm, and true only after the last Confirm passed all checks.
    /// </summary>
    public bool IsConfirmed { get; private set; }

    /// <summary>
    /// The toolkit generates a ConfirmCommand from this method for the view to bind.
    /// </summary>
    [RelayCommand]
    private void Confirm()
    {
        // 每次確認前先重設，避免留下前次的結果。
        IsConfirmed = false;

        // In TNS mode Host and ServiceName are not checked at all; only the alias and user are
        // required.
        if (IsTnsAlias)
        {
            if (string.IsNullOrWhiteSpace(TnsAlias) || string.IsNullOrWhiteSpace(UserId))
            {
                StatusMessage = L.T("Conn_Required_TnsAliasUser", "TNS alias, User ID는 필수입니다.");
                return;
            }
        }
        else
        {
            if (string.IsNullOrWhiteSpace(Host) || string.IsNullOrWhiteSpace(UserId))
            {
                StatusMessage = L.T("Conn_Required_HostUser", "Host, User ID는 필수입니다.");
                return;
            }

            // Only Oracle requires this field. For another provider, a blank database name passes,
            // while a blank Host or UserId still fails.
            if (IsDatabaseRequired && string.IsNullOrWhiteSpace(ServiceName))
            {
                StatusMessage = L.F("Conn_Required_Database", "{0}은(는) 필수입니다.", DatabaseFieldLabel);
                return;
            }
        }

        // Clears any earlier error message once every check has passed.
        StatusMessage = string.Empty;
        IsConfirmed = true;
    }

    /// <summary>
    /// 讀取這個對話框裡取得的設定。
    /// <para>TnsAlias/TnsAdmin 只在 TNS alias 模式下傳送，空白時為 null。</para>
    /// </summary>
    public ConnectionInfo ToConnectionInfo() => new()
    {
        Name = Name,
        Host = Host,
        Port = Port,
        ServiceName = ServiceName,
        UserId = UserId,
        Password = Password,
        Mode = Mode,
        Provider = Provider,
        InputMethod = InputMethod,
        TnsAlias = IsTnsAlias ? NullIfBlank(TnsAlias) : null,
        TnsAdmin = IsTnsAlias ? NullIfBlank(TnsAdmin) : null,
    };

    /// <summary>
    /// Whitespace-only input such as "  " becomes null, the same as an empty string.
    /// </summary>
    private static string? NullIfBlank(string s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// 供應商名稱與其預設連接埠的選項。
    /// </summary>
    public sealed record VendorChoice(DbProviderId Id, string DisplayName, int DefaultPort);
}
