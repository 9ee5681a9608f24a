using System;

namespace MelraFen.Core.Input {
    /// <summary>
    /// 조합키 수식키.
    /// WPF 형 의존을 피하려고 둔 자체 열거형이다. WPF 플랫폼 형은 쓰지 않는다.
    /// </summary>
    [Flags]
    public enum KeyMod {
        None = 0,
        /// <summary>
        /// The values are distinct bits, so modifiers combine, for example Ctrl|Shift = 0x0005.
        /// </summary>
        Ctrl = 0x0001,
        Alt = 0x0002,
        Shift = 0x0004,
        Win = 0x0008,
    }
}
