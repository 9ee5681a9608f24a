using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MelraFen.Abstractions;

namespace MelraFen.Core.Connection
{
    /// <summary>결과 열 출처 지정 계약.</summary>
    public interface IResultColumnOriginDescriber
    {
        /// <summary>실행하지 않고 열 출처를 지정한다.</summary>
        Task<QueryOutcome<IReadOnlyList<ResultColumnOrigin>>> DescribeResultColumnsAsync(string sql, CancellationToken ct = default);
    }
}
