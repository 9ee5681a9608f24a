using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MelraFen.Core.Connection;

namespace MelraFen.Core.Compare
{
    /// <summary>스키마 간 객체 구조 비교(항목 7). 두 연결을 받아 DDL을 수집하고 diff를 계산한다.</summary>
    public interface ISchemaCompareService
    {
        /// <summary>
        /// The DDL is gathered from both sessions. Argument order decides which side counts as
        /// Added and which as Removed.
        /// </summary>
        Task<IReadOnlyList<SchemaDiffItem>> CompareAsync(IOracleSession source, IOracleSession target, CancellationToken ct = default);
    }
}
