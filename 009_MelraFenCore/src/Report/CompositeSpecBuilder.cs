/*
 * Builds a spec document for a mixed list of database objects by sending each target to a builder
 * chosen by its type. When the request has no Targets, the whole request goes to the table builder
 * unchanged. Otherwise tables are built one at a time by the table builder, other kinds go to the
 * object or routine builder, and kinds no builder takes become notes. Entries and notes are
 * gathered in target order.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MelraFen.Abstractions;

namespace MelraFen.Core.Report;

public sealed record SpecTarget(ObjectName Name, DbObjectType Type);

public sealed class CompositeSpecBuilder : ISpecBuilder
{
    /// <summary>
    /// Reason text for the note added when no builder takes a target's kind.
    /// </summary>
    public const string UnhandledKindReason = "이 종류의 명세를 만드는 조립기가 연결되지 않아 이 오브젝트는 명세서 본문에 담지 못했습니다.";

    private readonly ISpecBuilder _tables;
    private readonly ObjectSpecBuilder _objects;
    /// <summary>
    /// Optional; when null, routine kinds fall through to the unhandled-kind note.
    /// </summary>
    private readonly RoutineSpecBuilder? _routines;

    public CompositeSpecBuilder(ISpecBuilder tables, ObjectSpecBuilder objects, RoutineSpecBuilder? routines = null)
    {
        _tables = tables ?? throw new ArgumentNullException(nameof(tables));
        _objects = objects ?? throw new ArgumentNullException(nameof(objects));
        _routines = routines;
    }

    public async Task<SpecDocument> BuildAsync(
        SpecBuildRequest request,
        IProgress<SpecBuildProgress>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Null Targets means a plain table request, so the table builder's document is returned as
        // is and does its own progress reporting.
        if (request.Targets is null)
            return await _tables.BuildAsync(request, progress, ct).ConfigureAwait(false);

        var targets = request.Targets;
        var entries = new List<SpecEntry>(targets.Count);
        var notes = new List<SpecNote>();
        int total = targets.Count, done = 0;

        foreach (var t in targets)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(new SpecBuildProgress(done, total, t.Name.ToString()));

            if (t.Type == DbObjectType.Table)
            {
                // Narrows the request to this one table with Targets cleared; progress is withheld
                // so only this loop reports.
                var one = request with { Tables = new[] { t.Name }, Targets = null };
                var d = await _tables.BuildAsync(one, null, ct).ConfigureAwait(false);
                entries.AddRange(d.Entries);
                notes.AddRange(d.Notes);
            }
            else if (ObjectSpecBuilder.Handles(t.Type))
            {
                // The object builder is handed the shared notes list.
                entries.Add(await _objects.BuildAsync(t, notes, ct).ConfigureAwait(false));
            }
            else if (_routines is not null && RoutineSpecBuilder.Handles(t.Type))
            {
                entries.Add(await _routines.BuildAsync(t, notes, ct).ConfigureAwait(false));
            }
            else
            {
                notes.Add(new SpecNote($"{t.Name} ({t.Type})", UnhandledKindReason, "명세서 대상 종류"));
            }

            // With 3 targets, the second one reports 1/3 before it is built and 2/3 after.
            done++;
            progress?.Report(new SpecBuildProgress(done, total, t.Name.ToString()));
        }

        // Figures are always empty here, and the timestamp is local time.
        return new SpecDocument(request.Title, request.Provider, request.ConnectionLabel,
            DateTime.Now, request.ToolName, request.ToolVersion, entries, Array.Empty<SpecFigure>(), notes);
    }
}

public readonly record struct SpecBuildProgress(int Done, int Total, string CurrentItem);
