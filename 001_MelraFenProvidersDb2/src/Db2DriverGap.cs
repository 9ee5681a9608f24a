/*
 * Holds the explanation of why no Db2 session can be created as one compile-time constant. Its
 * text is word for word the message that Db2DbProvider.CreateSession throws.
 */
namespace MelraFen.Providers.Db2;

/// <summary>Db2 세션을 만들 수 없는 이유 문구예요.</summary>
public static class Db2DriverGap
{
    /// <summary>
    /// Because it is const, this text is copied into any assembly that reads it when that assembly
    /// is compiled.
    /// </summary>
    public const string Reason =
        "Db2 세션은 아직 만들 수 없어요 — 이 어셈블리에 Db2 드라이버가 없어요(P3 가 일부러 넣지 않았어요). "
        + "근거 셋 전부 실측이에요: ① Net.IBM.Data.Db2 10.x 는 lib/net10.0 하나뿐인데 NuGet 은 '모든 프레임워크와 호환' 이라고 답해요 — "
        + "복원도 빌드도 통과하고 using IBM.Data.Db2; 에서만 CS0246 이 나요. "
        + "② 라이선스가 MIT 가 아니라 IBM IPLA(독점) 이고 requireLicenseAcceptance=true 라, 패키지를 참조에 넣는 것이 발주자를 대신해 IBM 약관에 동의하는 일이 돼요. "
        + "③ 패키지가 111MB(네이티브 clidriver) 라 설치본이 그만큼 커져요. "
        + "그리고 Db2 서버가 없어서 드라이버를 넣어도 증명되는 것은 '컴파일된다' 까지예요. "
        + "여기서 빈 세션을 돌려주면 화면에는 붙은 것처럼 보이다가 첫 조회에서 죽어요 — 그래서 던져요. "
        + "넣기로 결정되면 csproj 에 <PackageReference Include=\"Net.IBM.Data.Db2\" Version=\"9.0.0.400\" /> 를 추가하고(⛔ 버전 고정 필수) "
        + "이 자리에 Db2Session 을 끼우면 돼요 — Core 도 Abstractions 도 안 고쳐요.";
}
