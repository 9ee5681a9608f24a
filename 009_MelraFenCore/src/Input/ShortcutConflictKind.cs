namespace MelraFen.Core.Input {
    /// <summary>두 단축키 항목이 같은 스코프 안에서 충돌하는 두 갈래.</summary>
    public enum ShortcutConflictKind {
        /// <summary>
        /// Duplicate is two identical chords. ChordPrefix is one key sequence that begins another.
        /// </summary>
        Duplicate,
        ChordPrefix,
    }
}
