namespace MelraFen.Core.Help
{
    /// <summary>도움말 문서 묶음의 종류. 순수 데이터 속성이다 — 어떤 UI 컨트롤에도 결합하지 않는다.</summary>
    public enum HelpBlockKind
    {
        /// <summary>
        /// This kind only labels a help block. How each kind is shown is left to the UI.
        /// </summary>
        Paragraph,
        Steps,
        Warning,
        Caution,
        Note,
        Code,
    }
}
