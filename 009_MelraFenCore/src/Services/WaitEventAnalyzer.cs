using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services
{
    /// <summary>대기 이벤트 카테고리(I/O·Lock·Network·CPU·Other) 분석 결과</summary>
    public record WaitCategory(
        string Category,       // I/O / Lock / Network / CPU / Other
        double TotalWaitSec,   // 카테고리 전체 대기 합 (초)
        int SessionCount,      // 해당 카테고리를 유발한 세션 수
        IReadOnlyList<WaitEvent> TopEvents // 주요 이벤트 목록
    );

    /// <summary>개별 대기 이벤트(이벤트명·카테고리·대기 합·건수)</summary>
    public record WaitEvent(
        string EventName,   // 이벤트명
        string Category,    // 카테고리
        double WaitSec,     // 대기 합 (초)
        long Waits         // 발생 건수
    );
}
