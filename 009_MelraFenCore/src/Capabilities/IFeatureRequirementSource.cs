using System.Collections.Generic;

namespace MelraFen.Core.Capabilities
{
    /// <summary>
    /// 요구사항을 제공하는 면. 데이터만 제공하고 판정은 하지 않는다.
    /// 입력을 주는 쪽이 스스로 입력을 선언하는 순환을 피하려고 별도 계약으로 뺐다.
    /// </summary>
    public interface IFeatureRequirementSource
    {
        /// <summary>
        /// Requirements, Unsupported and AlwaysAvailable are plain data. The decision about what is
        /// blocked is made elsewhere, by the code that consumes them.
        /// </summary>
        IReadOnlyList<CapabilityRequirement> Requirements { get; }

        /// <summary>현재 아키텍처가 처리하지 못해 범위 밖으로 둔 기능.</summary>
        IReadOnlyList<AppFeature> Unsupported { get; }

        /// <summary>기능과 무관하게 항상 허용하는 항목.</summary>
        IReadOnlyList<AppFeature> AlwaysAvailable { get; }
    }
}
