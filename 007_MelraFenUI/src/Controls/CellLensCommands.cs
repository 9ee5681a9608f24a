using System.Windows.Input;

namespace MelraFen.UI.Controls
{
    /// <summary>
    /// 셀 상세보기(CellLens) 라우티드 명령. 결과 그리드의 셀과 셀별 우클릭 메뉴가 이 명령 하나를 공유한다.
    /// </summary>
    public static class CellLensCommands
    {
        /// <summary>
        /// The display text is fixed and is not passed through the language lookup.
        /// </summary>
        public static readonly RoutedUICommand OpenCellLens = new("셀 상세보기", nameof(OpenCellLens),
            typeof(CellLensCommands));
    }
}
