using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace MelraFen.UI.Tutorial;

// tutorial/ 디렉터리의 featureId.json 파일을 읽어 TutorialStep 목록을 제공하는 JSON 저장소.
// 파일이 없거나 오류 시 잘못된 튜토리얼 파일이 코칭 마크 실행을 깨지 않도록 빈 목록을 반환.
public class JsonTutorialStepRepository : ITutorialProvider
{
    private static readonly string Dir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelraFen", "tutorial");

    private readonly Dictionary<string, IReadOnlyList<TutorialStep>> _cache = new();

    public IReadOnlyList<TutorialStep> GetSteps(string featureId)
    {
        // Only parsed files are cached. A missing file or a file that fails to parse is read again
        // on the next call, so fixing or adding it takes effect without a restart.
        if (_cache.TryGetValue(featureId, out var cached)) return cached;

        var path = Path.Combine(Dir, featureId + ".json");
        if (!File.Exists(path)) return Array.Empty<TutorialStep>();
        try
        {
            // A JSON null literal yields null here and is cached as an empty list. Steps are
            // sorted by Order, not by their position in the file.
            var steps = JsonSerializer.Deserialize<List<TutorialStep>>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?.OrderBy(s => s.Order).ToList().AsReadOnly();
            var result = steps ?? (IReadOnlyList<TutorialStep>)Array.Empty<TutorialStep>();
            _cache[featureId] = result;
            return result;
        }
        catch { return Array.Empty<TutorialStep>(); }   // 잘못된 파일이 코칭 마크 실행을 깨지 않음
    }
}
