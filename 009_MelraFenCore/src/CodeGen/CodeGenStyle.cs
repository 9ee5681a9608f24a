using System;

namespace MelraFen.Core.CodeGen;

/// <summary>DTO 생성 스타일. 둘 이상을 함께 켜는 것도 허용.</summary>
[Flags]
public enum CodeGenStyle
{
    None = 0,
    /// <summary>
    /// The values are distinct bits, so styles combine with |. None (0) means plain output.
    /// </summary>
    Lombok = 1 << 0,
    Builder = 1 << 1,
    Jpa = 1 << 2,
}
