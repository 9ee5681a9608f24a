using System.Collections.Generic;
using MelraFen.Core.Diagnostics;

namespace MelraFen.Providers.MySql;

/// <summary>MySQL/MariaDB 오류 번호 표에 기반한 오류 번호→<see cref="DbFailureKind"/> 분류기.</summary>
/// <remarks>
/// 번호는 서버가 주는 것(ER_…)과 MySqlConnector 가 <c>MySqlException.Number</c> 로 싣는 것이 같은 축이에요.
/// 표에 없는 번호와 번호 없음(null)은 모두 <see cref="DbFailureKind.Unknown"/> 이에요.
/// </remarks>
public sealed class MySqlErrorClassifier : IDbErrorClassifier
{
    /// <summary>MySQL 오류 번호별 분류표예요 — 우리 도구가 실제로 부딪히는 것 위주예요.</summary>
    private static readonly IReadOnlyDictionary<int, DbFailureKind> Table =
        new Dictionary<int, DbFailureKind>
        {
            // 권한 없음으로 읽는 번호예요.
            [1044] = DbFailureKind.NotPermitted,   // ER_DBACCESS_DENIED_ERROR
            [1045] = DbFailureKind.NotPermitted,   // ER_ACCESS_DENIED_ERROR (잘못된 비밀번호 포함)
            [1142] = DbFailureKind.NotPermitted,   // ER_TABLEACCESS_DENIED_ERROR
            [1143] = DbFailureKind.NotPermitted,   // ER_COLUMNACCESS_DENIED_ERROR
            [1227] = DbFailureKind.NotPermitted,   // ER_SPECIFIC_ACCESS_DENIED_ERROR
            [1370] = DbFailureKind.NotPermitted,   // ER_PROCACCESS_DENIED_ERROR
            [1698] = DbFailureKind.NotPermitted,   // ER_ACCESS_DENIED_NO_PASSWORD_ERROR

            // 없는 객체로 읽는 번호예요.
            [1049] = DbFailureKind.MissingObject,  // ER_BAD_DB_ERROR (unknown database)
            [1051] = DbFailureKind.MissingObject,  // ER_BAD_TABLE_ERROR (unknown table)
            [1146] = DbFailureKind.MissingObject,  // ER_NO_SUCH_TABLE
            [1305] = DbFailureKind.MissingObject,  // ER_SP_DOES_NOT_EXIST
            [1360] = DbFailureKind.MissingObject,  // ER_TRG_DOES_NOT_EXIST

            // 문장의 결함(문법·이름·모양)으로 읽는 번호예요.
            [1052] = DbFailureKind.Defect,         // ER_NON_UNIQ_ERROR (ambiguous column)
            [1054] = DbFailureKind.Defect,         // ER_BAD_FIELD_ERROR (unknown column)
            [1055] = DbFailureKind.Defect,         // ER_WRONG_FIELD_WITH_GROUP
            [1064] = DbFailureKind.Defect,         // ER_PARSE_ERROR
            [1065] = DbFailureKind.Defect,         // ER_EMPTY_QUERY
            [1066] = DbFailureKind.Defect,         // ER_NONUNIQ_TABLE (not unique table/alias)
            [1111] = DbFailureKind.Defect,         // ER_INVALID_GROUP_FUNC_USE
            [1136] = DbFailureKind.Defect,         // ER_WRONG_VALUE_COUNT_ON_ROW
            [1222] = DbFailureKind.Defect,         // ER_WRONG_NUMBER_OF_COLUMNS_IN_SELECT
            [1241] = DbFailureKind.Defect,         // ER_OPERAND_COLUMNS
            [1242] = DbFailureKind.Defect,         // ER_SUBQUERY_NO_1_ROW
            [1248] = DbFailureKind.Defect,         // ER_DERIVED_MUST_HAVE_ALIAS
            [1318] = DbFailureKind.Defect,         // ER_SP_WRONG_NO_OF_ARGS
            [1582] = DbFailureKind.Defect,         // ER_WRONG_PARAMCOUNT_TO_NATIVE_FCT
            [1583] = DbFailureKind.Defect,         // ER_WRONG_PARAMETERS_TO_NATIVE_FCT

            // 전제 조건이 빠진 요청이에요.
            [1046] = DbFailureKind.InvalidRequest, // ER_NO_DB_ERROR (no database selected)

            // 데이터가 제약·형식에 맞지 않아 문장이 실패한 번호예요.
            [1048] = DbFailureKind.SqlError,       // ER_BAD_NULL_ERROR
            [1062] = DbFailureKind.SqlError,       // ER_DUP_ENTRY
            [1264] = DbFailureKind.SqlError,       // ER_WARN_DATA_OUT_OF_RANGE
            [1292] = DbFailureKind.SqlError,       // ER_TRUNCATED_WRONG_VALUE
            [1366] = DbFailureKind.SqlError,       // ER_TRUNCATED_WRONG_VALUE_FOR_FIELD
            [1406] = DbFailureKind.SqlError,       // ER_DATA_TOO_LONG
            [1451] = DbFailureKind.SqlError,       // ER_ROW_IS_REFERENCED_2
            [1452] = DbFailureKind.SqlError,       // ER_NO_REFERENCED_ROW_2

            // 잠금·교착 — 다른 세션과의 다툼이에요.
            [1099] = DbFailureKind.ResourceConflict, // ER_TABLE_NOT_LOCKED_FOR_WRITE
            [1205] = DbFailureKind.ResourceConflict, // ER_LOCK_WAIT_TIMEOUT
            [1213] = DbFailureKind.ResourceConflict, // ER_LOCK_DEADLOCK
            [3572] = DbFailureKind.ResourceConflict, // ER_LOCK_NOWAIT

            // 시간 제한·중단이에요.
            [1317] = DbFailureKind.Canceled,       // ER_QUERY_INTERRUPTED
            [1969] = DbFailureKind.Timeout,        // ER_STATEMENT_TIMEOUT (MariaDB max_statement_time)
            [3024] = DbFailureKind.Timeout,        // ER_QUERY_TIMEOUT (MySQL max_execution_time)

            // 연결이 끊겼거나 닿지 않는 번호예요.
            [1042] = DbFailureKind.Disconnected,   // UnableToConnectToHost (MySqlConnector) / ER_BAD_HOST_ERROR
            [1053] = DbFailureKind.Disconnected,   // ER_SERVER_SHUTDOWN
            [2006] = DbFailureKind.Disconnected,   // CR_SERVER_GONE_ERROR
            [2013] = DbFailureKind.Disconnected,   // CR_SERVER_LOST

            // 다시 시도하면 지나갈 수 있는 번호예요.
            [1040] = DbFailureKind.Transient,      // ER_CON_COUNT_ERROR (too many connections)
            [1203] = DbFailureKind.Transient,      // ER_TOO_MANY_USER_CONNECTIONS

            // 이 서버(버전·엔진)에 없는 기능이에요.
            [1178] = DbFailureKind.NotSupported,   // ER_CHECK_NOT_IMPLEMENTED (engine)
            [1235] = DbFailureKind.NotSupported,   // ER_NOT_SUPPORTED_YET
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

        return DbFailureKind.Unknown;
    }
}
