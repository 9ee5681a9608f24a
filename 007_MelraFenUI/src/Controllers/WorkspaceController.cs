/*
 * Binds a TreeView to an observable collection of workspace node view models and keeps it in step
 * with a WorkspaceService that stores the tree and each work item's SQL by id. Each change to the
 * tree edits the in-memory nodes first and then saves the whole tree by converting the roots back
 * to nodes. Creating or deleting work also writes or deletes SQL, after that tree save. New items
 * go into a target folder taken from the current selection: the selected folder, the selected
 * work's parent, or the roots.
 */
using MelraFen.Core.Collections;
using MelraFen.Core.Models;
using MelraFen.Core.Services;
using MelraFen.Core.Workspace;
using MelraFen.UI.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using TreeView = System.Windows.Controls.TreeView;

namespace MelraFen.UI.Controllers;

public sealed class WorkspaceController
{
    private readonly WorkspaceService _svc;
    private readonly TreeView _tree;

    public ObservableCollection<WorkspaceNodeVm> Roots { get; } = new();

    public WorkspaceController(TreeView tree, string? rootOverride = null)
    {
        _tree = tree;
        _svc = new WorkspaceService(rootOverride);
        // ItemsSource is set once; ReloadAsync refills this same collection, so the binding is
        // never replaced.
        _tree.ItemsSource = Roots;
    }

    public string RootPath => _svc.RootPath;
    public string? LastLoadNotice => _svc.LastLoadNotice;

    public WorkspaceNodeVm? Selected => _tree.SelectedItem as WorkspaceNodeVm;

    public async Task ReloadAsync()
    {
        // Loading finishes before Clear, so the tree keeps its old nodes until new ones are ready.
        var nodes = await _svc.LoadTreeAsync();
        Roots.Clear();
        foreach (var n in nodes)
            Roots.Add(WorkspaceNodeVm.FromNode(n));
    }

    public Task SaveAsync()
    {
        var nodes = Roots.Select(vm => vm.ToNode()).ToList();
        return _svc.SaveTreeAsync(nodes);
    }

    public async Task<WorkspaceNodeVm> AddFolderAsync(string name)
    {
        // Ids use the Guid "N" format, 32 hex digits with no hyphens; FindWorkById matches them
        // case-insensitively.
        var vm = new WorkspaceNodeVm(WorkspaceNodeKind.Folder, Guid.NewGuid().ToString("N"))
        {
            Name = name,
            Created = DateTime.Now,
            Modified = DateTime.Now
        };
        TargetFolderChildren().Add(vm);
        await SaveAsync();
        return vm;
    }

    public async Task<WorkspaceNodeVm> AddWorkAsync(string title, string? sql = null)
    {
        var id = Guid.NewGuid().ToString("N");
        var vm = new WorkspaceNodeVm(WorkspaceNodeKind.Work, id)
        {
            Name = title,
            SqlFile = $"{id}.sql",
            Created = DateTime.Now,
            Modified = DateTime.Now
        };
        TargetFolderChildren().Add(vm);
        await SaveAsync();
        // The tree is saved before the SQL is written; a null sql writes an empty string.
        await _svc.WriteSqlAsync(id, sql ?? string.Empty);
        return vm;
    }

    public async Task RenameAsync(WorkspaceNodeVm node, string newName)
    {
        node.Name = newName;
        node.Modified = DateTime.Now;
        await SaveAsync();
    }

    public async Task DeleteAsync(WorkspaceNodeVm node)
    {
        // Ids are gathered before the node leaves the tree; the list includes the node itself when
        // it is a work.
        var descendantWorkIds = TreeWalker.Flatten<WorkspaceNodeVm>([node], n => n.Children)
            .Where(n => n.IsWork)
            .Select(n => n.Id)
            .ToList();

        // A node that is not in the tree causes no save and no SQL deletion.
        if (!RemoveFromParent(Roots, node))
            return;

        await SaveAsync();

        // SQL is deleted one work at a time, only after the tree without these nodes is saved.
        foreach (var workId in descendantWorkIds)
            await _svc.DeleteSqlAsync(workId);
    }

    public Task<string> ReadSqlAsync(WorkspaceNodeVm work) => _svc.ReadSqlAsync(work.Id);

    public async Task SaveSqlToWorkAsync(WorkspaceNodeVm work, string sql)
    {
        // The SQL is written before the timestamp changes and the tree is saved; if the write
        // throws, neither happens.
        await _svc.WriteSqlAsync(work.Id, sql);
        work.Modified = DateTime.Now;
        await SaveAsync();
    }

    public bool HasPreviousSql(WorkspaceNodeVm work) => _svc.HasPreviousSql(work.Id);

    public async Task<bool> RestorePreviousSqlAsync(WorkspaceNodeVm work)
    {
        // On failure, Modified and the saved tree stay untouched.
        var ok = await _svc.RestorePreviousSqlAsync(work.Id);
        if (!ok)
            return false;

        work.Modified = DateTime.Now;
        await SaveAsync();
        return true;
    }

    /// <param name="id">워크스페이스 항목 Guid(N) 문자열. 비어 있으면 null.</param>
    public WorkspaceNodeVm? FindWorkById(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return null;

        // Searches the whole tree; a folder with a matching id is skipped.
        return TreeWalker.Flatten<WorkspaceNodeVm>(Roots, n => n.Children)
            .FirstOrDefault(n => n.IsWork && string.Equals(n.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    public bool WorkExists(string? id) => FindWorkById(id) is not null;

    /// <summary>id로 워크를 찾아 SQL을 저장하고 트리를 다시 기록한다. 워크가 없으면 false.</summary>
    public async Task<bool> SaveSqlToWorkIdAsync(string id, string sql)
    {
        var work = FindWorkById(id);
        if (work is null)
            return false;

        await SaveSqlToWorkAsync(work, sql);
        return true;
    }

    public System.Collections.Generic.IReadOnlyList<WorkspaceSibling> TargetFolderSiblings()
        => TargetFolderChildren().Select(n => new WorkspaceSibling(n.Name, n.IsWork)).ToList();

    public WorkspaceNodeVm? FindDuplicateWorkInTargetFolder(string? title)
    {
        var dup = WorkspaceNameGuard.FindDuplicate(title, TargetFolderSiblings());
        if (dup is null)
            return null;

        // The guard reports a sibling name, which is mapped back to a work by trimmed,
        // case-insensitive name, so a folder with that name yields null.
        var needle = (dup.Value.Name ?? string.Empty).Trim();
        return TargetFolderChildren().FirstOrDefault(n =>
            n.IsWork && string.Equals((n.Name ?? string.Empty).Trim(), needle, StringComparison.OrdinalIgnoreCase));
    }

    private ObservableCollection<WorkspaceNodeVm> TargetFolderChildren()
    {
        // With no selection new items go to the roots; with a folder selected they go inside it.
        if (Selected is null)
            return Roots;
        if (Selected.IsFolder)
            return Selected.Children;

        // A selected work at root level has no parent, so this falls back to Roots.
        var parent = FindParent(Roots, Selected);
        return parent?.Children ?? Roots;
    }

    private static WorkspaceNodeVm? FindParent(ObservableCollection<WorkspaceNodeVm> roots, WorkspaceNodeVm target)
        => TreeWalker.Flatten<WorkspaceNodeVm>(roots, n => n.Children)
            .FirstOrDefault(n => n.Children.Contains(target));

    private static bool RemoveFromParent(ObservableCollection<WorkspaceNodeVm> roots, WorkspaceNodeVm target)
    {
        // The roots are tried first, then each node's children; only the first occurrence is
        // removed.
        if (roots.Remove(target))
            return true;

        foreach (var root in TreeWalker.Flatten<WorkspaceNodeVm>(roots, n => n.Children))
        {
            if (root.Children.Remove(target))
                return true;
        }

        return false;
    }
}
