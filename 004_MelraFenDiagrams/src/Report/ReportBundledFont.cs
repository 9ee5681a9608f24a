namespace MelraFen.Diagrams.Report;

/// <summary>보고서에 묶어 넣은 글꼴 한 카드 — 파일 이름, 글꼴 가족, 굵기.</summary>
public sealed record ReportBundledFont(string FileName, string Family, string Weight);
