/*
 * Collects DBMS_OUTPUT text from a session the caller passes in. EnableAsync turns the output
 * buffer on, and GetLinesAsync reads the output text that a session call returns. StartPolling
 * repeats that read on a timer and hands each non-empty batch to a callback. The instance keeps a
 * single timer in one field, and StopPolling stops and disposes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services
{
    /// <summary>
    /// DBMS_OUTPUT 실시간 출력 스트림(실행 4모드 ③). PL/SQL 실행 중 출력을 폴링으로 수집.
    /// </summary>
    public class OutputStreamService : IOutputStreamService
    {
        private System.Timers.Timer? _timer;

        public async Task EnableAsync(Connection.IOracleSession session, CancellationToken ct = default)
        {
            await session.ExecutePlSqlAsync("BEGIN DBMS_OUTPUT.ENABLE(buffer_size => 1000000); END;", ct);
        }

        public async Task DisableAsync(Connection.IOracleSession session, CancellationToken ct = default)
        {
            await session.ExecutePlSqlAsync("BEGIN DBMS_OUTPUT.DISABLE; END;", ct);
        }

        /// <summary>세션의 PL/SQL 실행 출력 텍스트를 줄 단위로 가져옴</summary>
        public async Task<IReadOnlyList<string>> GetLinesAsync(Connection.IOracleSession session, CancellationToken ct = default)
        {
            // Runs an empty block only to get the output text that ExecutePlSqlAsync returns as
            // the tuple's second item; the first item is discarded.
            var (_, lines) = await session.ExecutePlSqlAsync(@"BEGIN NULL; END;", ct);
            if (string.IsNullOrEmpty(lines)) return Array.Empty<string>();
            // Empty segments are removed before the '\r' trim, so "a\nb\n" gives "a" and "b", but
            // a blank line ending in CRLF survives as an empty string.
            return lines.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToList().AsReadOnly();
        }

        /// <summary>2초(기본) 간격 폴링으로 새 출력을 가져옴 (PL/SQL 실행 중 호출)</summary>
        public void StartPolling(Connection.IOracleSession session, Action<IReadOnlyList<string>> onLines, TimeSpan? interval = null)
        {
            // Any earlier timer is stopped first, so each instance runs only one polling loop.
            StopPolling();
            _timer = new System.Timers.Timer((interval ?? TimeSpan.FromSeconds(2)).TotalMilliseconds);
            // busy belongs to this StartPolling call. CompareExchange skips a tick while the
            // previous read is still running, because the timer raises Elapsed on the thread pool
            // without waiting for the async handler to finish.
            int busy = 0;
            _timer.Elapsed += async (_, _) =>
            {
                if (Interlocked.CompareExchange(ref busy, 1, 0) != 0) return;
                // Exceptions from the read are swallowed, so a failing tick produces no callback,
                // and the finally block always clears busy for the next tick.
                try
                {
                    var lines = await GetLinesAsync(session);
                    if (lines.Count > 0) onLines(lines);
                }
                catch { }
                finally { Interlocked.Exchange(ref busy, 0); }
            };
            _timer.AutoReset = true;
            _timer.Start();
        }

        public void StopPolling() { _timer?.Stop(); _timer?.Dispose(); _timer = null; }
    }
}
