/*
 * Reads blocker and waiter pairs from Oracle's V$SESSION and V$LOCK views and maps each row to a
 * LockNode, longest wait first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services
{
    public class LockChainService : ILockChainService
    {
        private readonly IOracleSession _session;
        public LockChainService(IOracleSession session) { _session = session; }

        public async Task<IReadOnlyList<LockNode>> GetLockChainsAsync(CancellationToken ct = default)
        {
            // A blocker is a session holding a lock with BLOCK = 1, and every session with a BLOCK
            // = 0 lock on the same ID1/ID2 resource is reported as its waiter, one row per pair; a
            // blocker with three waiters gives three rows.
            const string sql =
                "SELECT b.SID AS BLOCKER_SID, b.USERNAME AS BLOCKER_USER, b.STATUS AS BLOCKER_STATUS, " +
                "       w.SID AS WAITER_SID,  w.USERNAME AS WAITER_USER, " +
                "       w.ROW_WAIT_OBJ# AS WAITER_OBJECT, " +
                "       ROUND(w.SECONDS_IN_WAIT,0) AS WAIT_SECONDS " +
                "FROM V$SESSION b " +
                "JOIN V$LOCK l1 ON b.SID = l1.SID AND l1.BLOCK = 1 " +
                "JOIN V$LOCK l2 ON l2.ID1 = l1.ID1 AND l2.ID2 = l1.ID2 AND l2.BLOCK = 0 " +
                "JOIN V$SESSION w ON w.SID = l2.SID " +
                "ORDER BY WAIT_SECONDS DESC";
            var result = await _session.ExecuteAsync(sql, ct);
            var dt = Connection.QueryFailureGuard.RequireTable(result, "V$SESSION·V$LOCK 잠금 체인");
            // Null columns become empty strings, and a WAIT_SECONDS that fails to parse becomes 0.
            return dt.Rows.Cast<System.Data.DataRow>().Select(r => new LockNode(
                r["BLOCKER_SID"]?.ToString() ?? "", r["BLOCKER_USER"]?.ToString() ?? "",
                r["BLOCKER_STATUS"]?.ToString() ?? "",
                r["WAITER_SID"]?.ToString() ?? "", r["WAITER_USER"]?.ToString() ?? "",
                r["WAITER_OBJECT"]?.ToString() ?? "",
                int.TryParse(r["WAIT_SECONDS"]?.ToString(), out int ws) ? ws : 0)).ToList().AsReadOnly();
        }
    }
}
