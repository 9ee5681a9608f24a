namespace MelraFen.Core.Capabilities.Oracle
{
    /// <summary>카탈로그 뷰·권한·역할을 내부에서 구분하는 종류.</summary>
    public enum CatalogObjectKind
    {
        /// <summary>
        /// The enum separates dictionary objects, package visibility, system privileges and roles,
        /// because each kind is checked in a different way.
        /// </summary>
        DictionaryObject,
        PackageVisibility,
        SystemPrivilege,
        Role,
    }
}
