/*
 * Maps a SQL Server error number to a DbFailureKind through one fixed static lookup table, in
 * which some numbers read as NotPermitted and others as Defect. Classify is the only entry point,
 * and the class keeps no per-call state, so a single instance can be reused.
 */
using System.Collections.Generic;
using MelraFen.Core.Diagnostics;

namespace MelraFen.Providers.MSSql
{
    /// <summary>SQL Server(Msg) 번호 표에 기반한 오류 모양→<see cref="DbFailureKind"/> 분류기.</summary>
    public sealed class MsSqlErrorClassifier : IDbErrorClassifier
    {
        /// <summary>MSSQL 오류 번호별 분류표예요 — 우리 도구가 실제로 부딪히는 것 위주예요.</summary>
        private static readonly IReadOnlyDictionary<int, DbFailureKind> Table =
            new Dictionary<int, DbFailureKind>
            {
                // 권한 없음으로 읽는 번호예요.
                [208] = DbFailureKind.NotPermitted,
                [229] = DbFailureKind.NotPermitted,
                [230] = DbFailureKind.NotPermitted,
                [262] = DbFailureKind.NotPermitted,
                [297] = DbFailureKind.NotPermitted,
                [300] = DbFailureKind.NotPermitted,
                [916] = DbFailureKind.NotPermitted,
                [4060] = DbFailureKind.NotPermitted,
                [15247] = DbFailureKind.NotPermitted,
                [18456] = DbFailureKind.NotPermitted,

                // 문법 오류로 읽는 번호예요.
                [102] = DbFailureKind.Defect,
                [105] = DbFailureKind.Defect,
                [156] = DbFailureKind.Defect,
                [195] = DbFailureKind.Defect,
                [207] = DbFailureKind.Defect,
                [209] = DbFailureKind.Defect,
                [402] = DbFailureKind.Defect,
                [1033] = DbFailureKind.Defect,
                [2812] = DbFailureKind.Defect,
                [4104] = DbFailureKind.Defect,
                [8120] = DbFailureKind.Defect,
                [8134] = DbFailureKind.Defect,
            };

        /// <inheritdoc />
        public DbFailureKind Classify(int? errorCode)
        {
            // A null code and any number missing from the table both fall through to Unknown; for
            // example 102 yields Defect, 18456 yields NotPermitted, and 0 yields Unknown.
            if (errorCode is int code && Table.TryGetValue(code, out DbFailureKind kind))
            {
                return kind;
            }

            return DbFailureKind.Unknown;
        }
    }
}
