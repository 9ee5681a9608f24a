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
                [208] = DbFailureKind.Authorization,
                [229] = DbFailureKind.Authorization,
                [230] = DbFailureKind.Authorization,
                [262] = DbFailureKind.Authorization,
                [297] = DbFailureKind.Authorization,
                [300] = DbFailureKind.Authorization,
                [916] = DbFailureKind.Authorization,
                [4060] = DbFailureKind.Authorization,
                [15247] = DbFailureKind.Authorization,
                [18456] = DbFailureKind.Authorization,

                // 문법 오류로 읽는 번호예요.
                [102] = DbFailureKind.Syntax,
                [105] = DbFailureKind.Syntax,
                [156] = DbFailureKind.Syntax,
                [195] = DbFailureKind.Syntax,
                [207] = DbFailureKind.Syntax,
                [209] = DbFailureKind.Syntax,
                [402] = DbFailureKind.Syntax,
                [1033] = DbFailureKind.Syntax,
                [2812] = DbFailureKind.Syntax,
                [4104] = DbFailureKind.Syntax,
                [8120] = DbFailureKind.Syntax,
                [8134] = DbFailureKind.Syntax,
            };

        /// <inheritdoc />
        public DbFailureKind Classify(int? errorCode)
        {
            // A null code and any number missing from the table both fall through to Unknown, so
            // adding a number here is the only way to give it a kind.
            if (errorCode is int code && Table.TryGetValue(code, out DbFailureKind kind))
            {
                return kind;
            }

            // Unknown is the default for everything not listed, including codes that belong to
            // neither group, so callers must not read Unknown as success.
            return DbFailureKind.Unknown;
        }
    }
}
