using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MelraFen.Abstractions;
using MelraFen.Core.Connection;
using MelraFen.Core.Diagnostics;
using MelraFen.Core.Report;

namespace MelraFen.UI.Views;

/// <summary>
/// 보고서 빌더에 넘길 연결 묶음.
/// </summary>
public sealed record ReportConnection(
    IObjectRepository Objects,
    IForeignKeyReader? ForeignKeys,
    IDbErrorClassifier Classifier,
    DbProviderId Provider,
    string ProviderName,
    string ConnectionLabel,
    string ConnectionKey,
    IReadOnlyList<string> Schemas,
    string InitialSchema,
    Func<CancellationToken, Task<QueryOutcome<ReportBuildScope>>> OpenBuildScopeAsync);
