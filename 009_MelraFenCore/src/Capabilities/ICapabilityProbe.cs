using System.Threading;
using System.Threading.Tasks;
using MelraFen.Core.Connection;

namespace MelraFen.Core.Capabilities
{
    /// <summary>뷰 진단기. 읽기 전용으로만 동작한다.</summary>
    public interface ICapabilityProbe
    {
        /// <summary>세션의 가용성 스냅샷을 만든다. 민감 면적 금지.</summary>
        Task<CapabilitySnapshot> ProbeAsync(IOracleSession session, IFeatureRequirementSource requirements, CapabilityProbeOptions options, CancellationToken ct = default);
    }
}
