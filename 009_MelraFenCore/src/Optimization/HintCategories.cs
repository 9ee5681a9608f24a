/*
 * Pairs each hint category's Korean display name with its localization key. Every Name constant
 * sits beside its NameKey constant, so adding a category takes both.
 */
namespace MelraFen.Core.Optimization
{
    /// <summary>최적화 힌트 분류 이름과 그 지역화 키.</summary>
    public static class HintCategories
    {
        /// <summary>
        /// Display names are Korean literals; each key follows the Hint_Cat_ prefix pattern.
        /// </summary>
        public const string Plan = "계획";
        public const string PlanKey = "Hint_Cat_Plan";
        public const string Index = "인덱스";
        public const string IndexKey = "Hint_Cat_Index";
        public const string Rewrite = "재작성";
        public const string RewriteKey = "Hint_Cat_Rewrite";
        public const string Sort = "정렬";
        public const string SortKey = "Hint_Cat_Sort";
        public const string Convert = "형변환";
        public const string ConvertKey = "Hint_Cat_Convert";
        public const string Select = "선택";
        public const string SelectKey = "Hint_Cat_Select";
        public const string Join = "조인";
        public const string JoinKey = "Hint_Cat_Join";
        public const string Bind = "바인드";
        public const string BindKey = "Hint_Cat_Bind";
        public const string Correctness = "정확성";
        public const string CorrectnessKey = "Hint_Cat_Correctness";
        public const string Check = "점검";
        public const string CheckKey = "Hint_Cat_Check";
    }
}
