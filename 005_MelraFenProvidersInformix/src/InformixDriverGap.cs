/*
 * Holds one constant text that explains why an Informix session cannot be created yet; the class
 * has no other members or behaviour.
 */
namespace MelraFen.Providers.Informix;

/// <summary>
/// InformixSession 이 또 다른 가짜 구현이 되지 않도록 일부러 만들지 않는 간극 문구예요.
/// 넣을 패키지는 Informix.Net.Core 4.1501.2.2026 이에요 — ibm.data.informix 후보는 .NET 8 에서 못 써요.
/// </summary>
public static class InformixDriverGap
{
    /// <summary>
    /// Because this is a const, the compiler folds the concatenated literals into one string and
    /// copies that value into every assembly that references it. Editing the text only reaches
    /// those callers after they are rebuilt.
    /// </summary>
    public const string Reason =
        "Informix 세션은 아직 만들 수 없어요 — 이 어셈블리에 Informix 드라이버가 없어요(P4 가 일부러 넣지 않았어요). "
        + "근거 셋 전부 실측이에요: "
        + "① ⛔ 라이선스가 막아요. Informix.Net.Core 는 HCL 의 'LICENSE AGREEMENT FOR NON-WARRANTED PROGRAMS' 이고 requireLicenseAcceptance=true 인데, "
        + "본문에 'PROGRAMS LICENSED UNDER THIS AGREEMENT SHOULD NOT BE USED IN A LIVE PRODUCTION ENVIRONMENT EXCEPT WHERE LICENSEE IS EXPRESSLY AUTHORIZED TO DO SO BY HCLSOFTWARE IN WRITING' 이 있어요. "
        + "이 도구는 폐쇄소스로 배포되므로, 이 패키지를 참조에 넣는 것은 발주자를 대신해 '제품에 못 쓰는 부품' 을 제품에 넣는 일이 돼요. "
        + "② 관리형 어셈블리의 TFM 이 lib/netcoreapp3.1 하나뿐이에요(2022-12 지원 종료). 대안이던 ibm.data.informix 3.0.0.2(2015)는 lib/ 루트에 TFM 폴더조차 없어서 net8.0 에서 못 써요. "
        + "③ 패키지가 25.4MB 이고 네이티브 Client SDK(iclit15a·isqlt15a·gls 코드셋 변환표)를 통째로 들고 오며, Windows 와 Linux 가 서로 다른 패키지예요. "
        + "그리고 Informix 서버가 없어서 드라이버를 넣어도 증명되는 것은 '컴파일된다' 까지예요. "
        + "여기서 빈 세션을 돌려주면 화면에는 붙은 것처럼 보이다가 첫 조회에서 죽어요 — 그래서 던져요. "
        + "넣기로 결정되면(⛔ 발주자의 라이선스 동의가 먼저예요) csproj 에 <PackageReference Include=\"Informix.Net.Core\" Version=\"4.1501.2.2026\" /> 를 추가하고(⛔ 버전 고정 필수) 이 자리에 InformixSession 을 끼우면 돼요 — Core 도 Abstractions 도 안 고쳐요.";
}
