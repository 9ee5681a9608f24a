namespace MelraFen.Core.Report.Picker;

/// <summary>
/// 행 하나를 누른 결과.
/// </summary>
/// <param name="Status">판정.</param>
/// <param name="TurnedOn">켜는 누르기였는지(끄는 누르기면 false).</param>
/// <param name="Added">이 누르기로 고르기 목록에 더해진 키 수(응답이 늦게 온 칸의 몫 포함).</param>
/// <param name="Removed">이 누르기로 고르기 목록에서 빠진 키 수.</param>
/// <param name="LoadsStarted">이 누르기가 새로 시작한 조회 수(스키마마다 1건).</param>
/// <param name="NotLoadedCategories">누르기가 끝났을 때 받지 못했거나 멈춘 분류 칸 수 — 그 칸은 체크하지 않았다.</param>
public sealed record PickerPressResult(
    PickerPressStatus Status,
    bool TurnedOn,
    int Added,
    int Removed,
    int LoadsStarted,
    int NotLoadedCategories);
