using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using MelraFen.UI.Help;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Services;

/// <summary>
/// 학습 팁 막대의 글 — 도움말 꼭지마다 본문 첫 문장을 팁 하나로 삼아, 일정 간격으로 돌려 보여 준다.
/// 팁은 지금 언어의 도움말 글에서 읽으므로 언어를 바꾸면 다음 팁부터 그 언어로 나온다.
/// </summary>
public sealed class LearningTipsService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    private DispatcherTimer? _timer;
    private int _next;

    /// <summary>첫 팁을 바로 보이고, 이후 간격마다 다음 팁을 <paramref name="show"/> 로 넘긴다. 다시 부르면 처음부터 새로 돈다.</summary>
    public void Start(Action<string> show)
    {
        ArgumentNullException.ThrowIfNull(show);
        Stop();
        var count = HelpCatalog.Topics.Count;
        if (count == 0)
            return;
        _next = Random.Shared.Next(count);
        show(NextTip());
        _timer = new DispatcherTimer { Interval = Interval };
        _timer.Tick += (_, _) => show(NextTip());
        _timer.Start();
    }

    /// <summary>돌리기를 멈춘다(막대를 닫을 때).</summary>
    public void Stop()
    {
        _timer?.Stop();
        _timer = null;
    }

    private string NextTip()
    {
        var topics = HelpCatalog.Topics;
        var topic = topics[_next % topics.Count];
        _next = (_next + 1) % topics.Count;
        var title = L.T(topic.TitleKey, topic.TitleFallback);
        return $"{title} — {FirstSentence(L.T(topic.BodyKey, topic.BodyFallback))}";
    }

    /// <summary>본문의 첫 문장(마침표·물음표·느낌표까지). 못 찾으면 앞 120자.</summary>
    private static string FirstSentence(string body)
    {
        var text = body.Trim();
        var end = text.IndexOfAny(new[] { '.', '?', '!', '。' });
        var sentence = end >= 0 ? text[..(end + 1)] : text;
        return sentence.Length > 120 ? sentence[..120] + "…" : sentence;
    }
}
