namespace MelraFen.Core.Services;

/// <summary>Sonuç — sıkıştırılmış + istatistik.</summary>
public record CodePressResult(
    string CompressedCode, int OriginalLength,
    int CompressedLength, double CompressionRatio);
