using System;
using MelraFen.UI.Ports;
using MelraFen.UI.Settings;

namespace MelraFen.UI.Adapters;

/// <summary>
/// 영속 설정 어댑터. 전역 Instance를 그대로 감싼다.
/// </summary>
public sealed class AppSettingsStore : ISettingsStore
{
    /// <summary>
    /// Reads the shared instance on every access, so a replaced Instance is picked up without
    /// rebuilding the adapter.
    /// </summary>
    public AppSettings Current => AppSettings.Instance;
    public bool Save() => AppSettings.Instance.Save();
}

/// <summary>
/// 편집 명령 어댑터. 호출자가 넘긴 동작으로 위임한다.
/// </summary>
public sealed class DelegatingEditorCommandSink : IEditorCommandSink
{
    private readonly Action<string> _insertAtCaret;

    /// <summary>
    /// The delegate is required at construction, so InsertAtCaret never has to check for null.
    /// </summary>
    public DelegatingEditorCommandSink(Action<string> insertAtCaret)
    {
        _insertAtCaret = insertAtCaret ?? throw new ArgumentNullException(nameof(insertAtCaret));
    }

    public void InsertAtCaret(string text) => _insertAtCaret(text);
}
