namespace MelraFen.Core.CodeGen;

/// <summary>
/// Java VO 코드 생성 옵션
/// </summary>
public class JavaVoOptions
{
    /// <summary>Builder 패턴 여부 (Lombok @Builder 또는 직접 구현)</summary>
    public bool UseBuilder { get; set; }
    /// <summary>JPA @Id, @Column 어노테이션 추가 여부</summary>
    public bool UseJpa { get; set; }
    /// <summary>camelCase 필드명 사용</summary>
    public bool UseCamelCase { get; set; }
    /// <summary>Lombok @Data 어노테이션 사용</summary>
    public bool UseLombok { get; set; } = true;
    /// <summary>패키지명</summary>
    public string PackageName { get; set; } = "com.example.vo";
}
