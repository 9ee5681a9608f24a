/*
 * Menu and command-hub clicks are turned into tool windows by passing _tools.Open a name and a
 * factory. A factory that takes a session s receives one from Open, builds the tool's service
 * (sometimes over s) and returns the window; a parameterless factory builds its window without a
 * session. Some calls also pass an AppFeature. The object usage search builds a provider-specific
 * reader chain and subscribes to result activation, which loads the object's source into a new
 * editor tab. RunHubCommand maps command-hub ids back onto these same handlers.
 */
using MelraFen.Abstractions;
using MelraFen.Abstractions.ObjectCatalog;
using MelraFen.Core.Capabilities.Oracle;
using MelraFen.Core.Connection;
using MelraFen.Core.Providers;
using MelraFen.Core.Services;
using MelraFen.Core.Tuning;
using MelraFen.Providers.Oracle;
using MelraFen.UI.Controllers;
using MelraFen.UI.Themes;
using MelraFen.UI.ViewModels;
using MelraFen.UI.Views;
using Models = MelraFen.Core.Models;
using System;
using System.Windows;
using Controls = System.Windows.Controls;

namespace MelraFen.UI;

public partial class MainWindow : Window
{
    // ==================================================================================
    // v2 (Tier 1 + Tier 2) — DBA tool window opens
    // ==================================================================================

    // ---- Tier 1 ----
    private void LintScope_Click(object sender, RoutedEventArgs e)
        => _tools.Open("LintScope", s => new LintScopeWindow(new LintScopeService(), s));

    /// <summary>
    /// Unlike LintScope, this service receives the session in its constructor as well as the
    /// window, so the service itself is bound to s.
    /// </summary>
    private void RecompileChain_Click(object sender, RoutedEventArgs e)
        => _tools.Open("RecompileChain", s => new RecompileChainWindow(new RecompileChainService(s), s));

    /// <summary>
    /// SpecBody follows the same pattern: the service is bound to s, and the window also receives
    /// s.
    /// </summary>
    private void SpecBody_Click(object sender, RoutedEventArgs e)
        => _tools.Open("SpecBody", s => new SpecBodyWindow(new SpecBodyService(s), s));

    /// <summary>
    /// Each click constructs a new PlsqlDebuggerService over the session Open supplies.
    /// </summary>
    private void PlsqlDebugger_Click(object sender, RoutedEventArgs e)
        => _tools.Open("PlsqlDebugger", s => new PlsqlDebuggerWindow(new PlsqlDebuggerService(s), s));

    // ---- Tier 2 ----
    private void VarWatcher_Click(object sender, RoutedEventArgs e)
        => _tools.Open("VarWatcher", s =>
        {
            // The window builds its panel; the panel gets its service here, over the debugger of this session.
            var window = new VarWatcherWindow();
            // The watcher gets its own new PlsqlDebuggerService over s, a separate object from the
            // one PlsqlDebugger_Click creates.
            var svc = new VarWatcherService(new PlsqlDebuggerService(s));
            // If the window's content is not a VarWatcherPanel, the service is built but never
            // attached, no inject handler is hooked, and the window is still returned.
            if (window.Content is VarWatcherPanel panel)
            {
                // The CodeInjected handler receives the names as one comma-separated string; empty
                // entries are dropped, so "v_a,,v_b" yields v_a and v_b. TransformText hands the
                // editor's current text to InjectVariableCapture along with those names.
                panel.Initialize(svc);
                // Inject puts the capture code for the named variables into the editor's PL/SQL.
                panel.CodeInjected += names => _editor.TransformText(sql => svc.InjectVariableCapture(
                    sql, names.Split(',', StringSplitOptions.RemoveEmptyEntries)));
            }
            // The window is returned whether or not the panel was wired, so Open always receives a
            // window from this factory.
            return window;
        });

    /// <summary>
    /// The feature argument gives Open an AppFeature with the factory. Six handlers here supply
    /// one: LineProfiler, PlanDiff, AWRViewer, WaitRadar, TuneAdvisor and EnvRadar.
    /// </summary>
    private void LineProfiler_Click(object sender, RoutedEventArgs e)
        => _tools.Open("LineProfiler", s => new LineProfilerWindow(new LineProfilerService(), s),
            feature: MelraFen.Core.Capabilities.AppFeature.LineProfiler);

    /// <summary>
    /// The `as` cast combined with ?. means Initialize is skipped without error when the content is
    /// not an OutputStreamPanel.
    /// </summary>
    private void OutputStream_Click(object sender, RoutedEventArgs e)
        => _tools.Open("OutputStream", s =>
        {
            // The window builds its panel; the panel gets its service and session here.
            var window = new OutputStreamWindow();
            (window.Content as OutputStreamPanel)?.Initialize(new OutputStreamService(), s);
            // The window is returned even when the panel was not initialized.
            return window;
        });

    /// <summary>
    /// IndexWhisperer's service is constructed over the session, and the window receives s as well.
    /// </summary>
    private void IndexWhisperer_Click(object sender, RoutedEventArgs e)
        => _tools.Open("IndexWhisperer", s => new IndexWhispererWindow(new IndexWhispererService(s), s));

    /// <summary>
    /// PlanDiff passes AppFeature.PlanDiff to Open.
    /// </summary>
    private void PlanDiff_Click(object sender, RoutedEventArgs e)
        => _tools.Open("PlanDiff", s => new PlanDiffWindow(new PlanDiffService(s), s),
            feature: MelraFen.Core.Capabilities.AppFeature.PlanDiff);

    /// <summary>
    /// AWRViewer passes AppFeature.AwrViewer to Open.
    /// </summary>
    private void AWRViewer_Click(object sender, RoutedEventArgs e)
        => _tools.Open("AWRViewer", s => new AWRViewerWindow(new AWRViewerService(s), s),
            feature: MelraFen.Core.Capabilities.AppFeature.AwrViewer);

    /// <summary>
    /// WaitRadar passes AppFeature.WaitRadar to Open.
    /// </summary>
    private void WaitRadar_Click(object sender, RoutedEventArgs e)
        => _tools.Open("WaitRadar", s => new WaitRadarWindow(new WaitRadarService(s), s),
            feature: MelraFen.Core.Capabilities.AppFeature.WaitRadar);

    /// <summary>
    /// TuneAdvisorService is built without the session; only the window receives s.
    /// </summary>
    private void TuneAdvisor_Click(object sender, RoutedEventArgs e)
        => _tools.Open("TuneAdvisor", s => new TuneAdvisorWindow(new TuneAdvisorService(), s),
            feature: MelraFen.Core.Capabilities.AppFeature.TuneAdvisor);

    /// <summary>
    /// StatManagerService takes no session either; s goes to the window alone.
    /// </summary>
    private void StatManager_Click(object sender, RoutedEventArgs e)
        => _tools.Open("StatManager", s => new StatManagerWindow(new StatManagerService(), s));

    private void SqlTournament_Click(object sender, RoutedEventArgs e)
        => _tools.Open("SqlTournament", s =>
        {
            // The fingerprint service is created first because the tournament service takes it as
            // a constructor argument.
            var observedSnapshotService = new SqlResultFingerprintService();
            var tournamentService = new SqlTournamentService(observedSnapshotService);
            // The capability and candidate services go straight to the view model, not through the
            // tournament service.
            var capabilityService = new OracleTuningCapabilityService();
            var candidateService = new CandidateGenerationService();
            // This window receives only the view model; the session reaches it through the view
            // model's first argument.
            return new SqlTournamentWindow(
                new ViewModels.SqlTournamentViewModel(s, tournamentService, capabilityService, candidateService));
        });

    /// <summary>
    /// DependTreeService takes no session; the window receives s.
    /// </summary>
    private void DependTree_Click(object sender, RoutedEventArgs e)
        => _tools.Open("DependTree", s => new DependTreeWindow(new DependTreeService(), s));

    // ==================================================================================
    // ObjectUsageSearch — DBA tier 7
    // ==================================================================================

    /// <summary>Open the ObjectUsageSearchWindow from the DBA menu — search all objects freely.</summary>
    private void ObjectUsageSearch_Click(object sender, RoutedEventArgs e)
    {
        // Open returns the window as an ObjectUsageSearchWindow or null, which is why the result
        // is checked before ResultActivated is used.
        var window = _tools.Open(
            "ObjectUsageSearch",
            s =>
            {
                // A new default registry is created on each factory run, and the provider is
                // picked by the session's Info.Provider.
                var provider = DbProviderRegistry.CreateDefault().Get(s.Info.Provider);
                var errorClassifier = new OracleErrorClassifier();
                // The single adapter combines the session, the provider's dialect and
                // capabilities, and the error classifier; all three readers and the view model
                // share it.
                var adapter = new DbSessionAdapter(s, provider.Dialect, provider.Capabilities, errorClassifier);
                var catalogReader = new OracleObjectCatalogReader(adapter);
                var specReader = new OracleRoutineSpecReader(adapter);
                var objectSpecReader = new OracleObjectSpecReader(adapter);
                var schedulerService = new SchedulerService(s);
                // The search service reuses the same error classifier instance that the adapter
                // was given.
                var service = new ObjectUsageSearchService(
                    catalogReader, specReader, objectSpecReader, errorClassifier, schedulerService);
                var vm = new ObjectUsageSearchViewModel(service, catalogReader, adapter);
                return new ObjectUsageSearchWindow(vm);
            });

        // ResultActivated is subscribed only when a window actually came back from Open.
        if (window is not null)
        {
            window.ResultActivated += ObjectUsageSearchResult_Activated;
        }
    }

    /// <summary>
    /// Open the ObjectUsageSearchWindow from the ObjectTree context menu — pre-fills one
    /// search term with the selected node's name.
    /// </summary>
    private void ObjectUsageSearchFromTree_Click(object sender, RoutedEventArgs e)
    {
        // The node is read before Open and captured by the factory. It is null when nothing is
        // selected or when the selection is not an ObjectTreeNode.
        var node = ObjectTreeView.SelectedItem as ObjectTreeNode;

        // The construction chain matches ObjectUsageSearch_Click step for step, so a change to one
        // factory has to be made in the other too; the only difference is the pre-filled term.
        var window = _tools.Open(
            "ObjectUsageSearch",
            s =>
            {
                var provider = DbProviderRegistry.CreateDefault().Get(s.Info.Provider);
                var errorClassifier = new OracleErrorClassifier();
                var adapter = new DbSessionAdapter(s, provider.Dialect, provider.Capabilities, errorClassifier);
                var catalogReader = new OracleObjectCatalogReader(adapter);
                var specReader = new OracleRoutineSpecReader(adapter);
                var objectSpecReader = new OracleObjectSpecReader(adapter);
                var schedulerService = new SchedulerService(s);
                var service = new ObjectUsageSearchService(
                    catalogReader, specReader, objectSpecReader, errorClassifier, schedulerService);
                var vm = new ObjectUsageSearchViewModel(service, catalogReader, adapter);

                // With no node, the view model keeps its default terms.
                if (node is not null)
                {
                    // TermsText is set before the window is constructed, so the window starts with
                    // the node name already in its search box.
                    vm.TermsText = node.Name;
                }

                return new ObjectUsageSearchWindow(vm);
            });

        if (window is not null)
        {
            window.ResultActivated += ObjectUsageSearchResult_Activated;
        }
    }

    /// <summary>
    /// Handles double-click activation of a result row from ObjectUsageSearchWindow.
    /// Loads the object source and opens it in a new editor tab; if a line is specified,
    /// scrolls to + highlights that line after tab creation.
    /// </summary>
    private async void ObjectUsageSearchResult_Activated(ObjectUsageResultRow row)
    {
        // Without a current session the handler returns without touching the status bar.
        if (VM.CurrentSession is null)
        {
            return;
        }

        // The row's type is converted into the form that GetObjectSourceAsync takes.
        var legacyType = DbSessionAdapter.ToLegacyObjectType(row.Type);
        // L.F receives a resource key, a fallback format string and the object name as {0}.
        VM.StatusBar = L.F("Status_SourceLoading", "{0} 소스 로딩 중...", row.ObjectName);

        try
        {
            // The loading status is set before the await, so it shows while the source is fetched.
            string? source = await VM.CurrentSession.GetObjectSourceAsync(
                row.Schema, row.ObjectName, legacyType);

            // Both null and an empty string are reported as not found, and no tab is opened.
            if (string.IsNullOrEmpty(source))
            {
                VM.StatusBar = L.F("Status_SourceNotFound", "{0} — 소스를 찾을 수 없습니다", row.ObjectName);
                return;
            }

            // TrimEnd removes trailing whitespace and newlines before the source goes into a new
            // tab titled with the object name.
            _editor.NewTab(source.TrimEnd(), row.ObjectName);
            VM.StatusBar = L.F("Status_SourceLoaded", "{0} 소스 로드 완료", row.ObjectName);

            // A Line of 0 or less means no line is given, so the tab opens without a jump.
            if (row.Line > 0)
            {
                // Scroll to and highlight the matched line after the editor finishes rendering.
                int capturedLine = row.Line;
                // The callback is queued at Loaded priority with a local copy of the line.
                // GoToLine runs before HighlightLine, so the view scrolls first and then marks the
                // line.
                Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Loaded,
                    new Action(() =>
                    {
                        _editor.GoToLine(capturedLine);
                        _editor.HighlightLine(capturedLine);
                    }));
            }
        }
        catch (Exception ex)
        {
            // Any exception from the fetch or from opening the tab ends up as a status message
            // carrying ex.Message, and it does not propagate out of this async void handler.
            VM.StatusBar = L.F("Status_SourceLoadError", "{0} 소스 로드 오류: {1}", row.ObjectName, ex.Message);
        }
    }

    // ==================================================================================
    // Wave 2 Tier 3 — assistant tool window opens
    // ==================================================================================

    private void ObjectForge_Click(object sender, RoutedEventArgs e)
    {
        // ObjectForge builds no service here; the window receives only the session.
        _tools.Open("ObjectForge", s => new ObjectForgeWindow(s));
    }

    private void PartitionWizard_Click(object sender, RoutedEventArgs e)
    {
        // PartitionWizardService is built without the session, which goes to the window.
        _tools.Open("PartitionWizard", s => new PartitionWizardWindow(new PartitionWizardService(), s));
    }

    private void NamingLint_Click(object sender, RoutedEventArgs e)
    {
        // NamingLintService is built without the session, which goes to the window.
        _tools.Open("NamingLint", s => new NamingLintWindow(new NamingLintService(), s));
    }

    private void DDLSnapshot_Click(object sender, RoutedEventArgs e)
    {
        // DDLSnapshotService is built without the session, which goes to the window.
        _tools.Open("DDLSnapshot", s => new DDLSnapshotWindow(new DDLSnapshotService(), s));
    }

    private void CanvasToDDL_Click(object sender, RoutedEventArgs e)
    {
        // This is a parameterless factory, so the window is built without any session argument.
        _tools.Open("CanvasToDDL", () => new CanvasToDDLWindow(new CanvasToDDLService()));
    }

    // ---- Wave 2 Tier 4 ----

    private void SourceDiff_Click(object sender, RoutedEventArgs e)
    {
        // SourceDiffService is built without the session, which goes to the window.
        _tools.Open("SourceDiff", s => new SourceDiffWindow(new SourceDiffService(), s));
    }

    private void EnvRadar_Click(object sender, RoutedEventArgs e)
    {
        // EnvRadar receives a read-only list of labelled sessions. It holds exactly one entry: the
        // current session s under a Korean label.
        _tools.Open("EnvRadar", s => new EnvRadarWindow(
            new EnvRadarService(),
            new System.Collections.Generic.List<(string, Core.Connection.IOracleSession)>
            {
                ("현재 환경", s),
            }.AsReadOnly()),
            feature: MelraFen.Core.Capabilities.AppFeature.EnvRadar);
    }

    /// <summary>
    /// RunHubCommand is passed as a method group, so the hub calls back into this window with the
    /// chosen id.
    /// </summary>
    private void CommandHub_Click(object sender, RoutedEventArgs e)
    {
        // The hub hands back the id of the command picked; RunHubCommand opens what the id names.
        _tools.Open("CommandHub", () => new CommandHubWindow(
            new CommandHubService(),
            RunHubCommand));
    }

    /// <summary>
    /// 명령 허브에서 고른 명령을 실행한다 — 허브 목록(CommandHubService)의 id 가 가리키는 메뉴 처리기나 도구 창.
    /// 목록에 없는 id(사용자가 등록한 명령 등)는 상태줄에 알린다.
    /// </summary>
    private void RunHubCommand(string id)
    {
        // One empty RoutedEventArgs is shared by every routed call below, and each call passes
        // this as the sender.
        var none = new RoutedEventArgs();
        // Matching is an exact, case-sensitive string comparison, so hub ids must match these
        // literals character for character, including "tool.canvastoDdl".
        switch (id)
        {
            // When no SQL tab is selected, the null-conditional passes null to Invoke.
            case "exec.run": Invoke(VM.SelectedSqlTab?.ExecuteCommand); break;
            case "exec.format": FormatSql_Click(this, none); break;
            case "tool.sourcediff": SourceDiff_Click(this, none); break;
            case "tool.envradar": EnvRadar_Click(this, none); break;
            case "tool.lintscope": LintScope_Click(this, none); break;
            case "tool.recompilechain": RecompileChain_Click(this, none); break;
            case "tool.indexwhisperer": IndexWhisperer_Click(this, none); break;
            case "tool.plandiff": PlanDiff_Click(this, none); break;
            case "tool.awrviewer": AWRViewer_Click(this, none); break;
            case "tool.waitradar": WaitRadar_Click(this, none); break;
            case "tool.specbody": SpecBody_Click(this, none); break;
            case "tool.plsqldebugger": PlsqlDebugger_Click(this, none); break;
            case "tool.varwatcher": VarWatcher_Click(this, none); break;
            case "tool.dependtree": DependTree_Click(this, none); break;
            case "tool.ddlsnapshot": DDLSnapshot_Click(this, none); break;
            case "tool.objectforge": ObjectForge_Click(this, none); break;
            case "tool.partitionwizard": PartitionWizard_Click(this, none); break;
            case "tool.naminglint": NamingLint_Click(this, none); break;
            case "tool.canvastoDdl": CanvasToDDL_Click(this, none); break;
            // From here on, ids open their windows directly instead of going through a click
            // handler, and none of these calls passes a feature argument.
            case "tool.databeam": _tools.Open("DataBeam", s => new DataBeamWizard(new DataBeamService(), s)); break;
            case "tool.datashot": _tools.Open("DataShot", s => new DataShotWindow(new DataShotService(), s)); break;
            case "tool.datadiff": _tools.Open("DataDiff", s => new DataDiffWindow(new DataDiffService(), s)); break;
            case "tool.errorjumper": _tools.Open("ErrorJumper", s => new ErrorJumperWindow(new ErrorJumperService(s), s)); break;
            case "tool.dataprofiler": _tools.Open("DataProfiler", s => new DataProfilerWindow(new DataProfilerService(), s)); break;
            case "tool.datamask": _tools.Open("DataMask", s => new DataMaskWindow(new DataMaskService(), s)); break;
            case "tool.databridge": _tools.Open("DataBridge", s => new DataBridgeWizard(new DataBridgeService(), s)); break;
            // ResultVault uses a parameterless factory, so it is built without a session.
            case "tool.resultvault": _tools.Open("ResultVault", () => new ResultVaultWindow(new ResultVaultService())); break;
            case "tool.orphanhunter": _tools.Open("OrphanHunter", s => new OrphanHunterWindow(new OrphanHunterService(), s)); break;
            case "tool.qualityrules": _tools.Open("QualityRules", s => new QualityRulesWindow(new QualityRulesService(), s)); break;
            // Any other id leaves every window untouched and only reports the id in the status bar
            // through L.F.
            default:
                VM.StatusBar = L.F("Hub_NoRoute", "명령 허브: '{0}' 명령은 이 판에서 여는 곳이 없어요.", id);
                break;
        }
    }

    /// <summary>
    /// KeyForge is built from its service alone, with no session.
    /// </summary>
    private void KeyForge_Click(object sender, RoutedEventArgs e)
    {
        _tools.Open("KeyForge", () => new KeyForgeWindow(new KeyForgeService()));
    }

    // ---- Wave 2 Tier 5 ----

    private void NLSwitch_Click(object sender, RoutedEventArgs e)
    {
        // NLSwitchService is built without the session, which goes to the window.
        _tools.Open("NLSwitch", s => new NLSwitchWindow(new NLSwitchService(), s));
    }

    private void SqlTranslator_Click(object sender, RoutedEventArgs e)
    {
        // SqlTranslator uses a parameterless factory, so no session is involved.
        _tools.Open("SqlTranslator", () => new SqlTranslatorWindow(new SqlTranslatorService()));
    }

    private void AICodeAudit_Click(object sender, RoutedEventArgs e)
    {
        // AICodeAudit uses a parameterless factory, so no session is involved.
        _tools.Open("AICodeAudit", () => new AICodeAuditWindow(new AICodeAuditService()));
    }

    // ---- Wave 2 Tier 6 ----

    private void AIOptimization_Click(object sender, RoutedEventArgs e)
    {
        // AIOptimizationService is built without the session, which goes to the window.
        _tools.Open("AIOptimization", s => new AIOptimizationWindow(new AIOptimizationService(), s));
    }

    private void ConnectTag_Click(object sender, RoutedEventArgs e)
    {
        // ConnectTag uses a parameterless factory, so no session is involved.
        _tools.Open("ConnectTag", () => new ConnectTagWindow(new ConnectTagService()));
    }

    private void WorkSession_Click(object sender, RoutedEventArgs e)
    {
        // The two lambdas let the window call back into this one: getCurrentTabs runs
        // CollectCurrentTabs each time it is invoked, and onLoad hands the chosen session to
        // ApplyWorkSession.
        _tools.Open("WorkSession", () => new WorkSessionWindow(
            new WorkSessionService(),
            getCurrentTabs: () => CollectCurrentTabs(),
            onLoad: session => ApplyWorkSession(session)));
    }
}
