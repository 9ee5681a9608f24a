/*
 * Steps a user through a feature's tutorial over a view: Show loads the steps from the provider
 * and draws the first, Next and Prev move a zero-based index and redraw, and Hide removes the
 * drawing. At most one adorner exists, because Render always removes and detaches the previous one
 * before adding a new one to the root's adorner layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Tutorial;

public class TutorialController
{
    public static TutorialController Instance { get; } = new(new JsonTutorialStepRepository());

    private readonly ITutorialProvider _provider;
    private AdornerLayer? _layer;
    private TutorialAdorner? _adorner;
    /// <summary>
    /// Zero-based; CurrentStep reports it one-based.
    /// </summary>
    private int _index = 0;
    private FrameworkElement? _currentRoot;                 // 현재 튜토리얼 대상 뷰 루트
    private IReadOnlyList<TutorialStep> _steps = Array.Empty<TutorialStep>();
    private string _currentFeatureId = "";

    public TutorialController(ITutorialProvider provider) => _provider = provider;

    /// <summary>
    /// Can be false while a root is set if Render found no adorner layer.
    /// </summary>
    public bool IsActive => _adorner != null;
    public int CurrentStep => _index + 1;
    public int TotalSteps => _steps.Count;

    public void Show(FrameworkElement root, string featureId)
    {
        // Returns without drawing when tutorials are switched off or the feature has no steps.
        if (!TutorialState.Instance.IsEnabled) return;
        _steps = _provider.GetSteps(featureId);
        if (!_steps.Any()) return;
        _currentRoot = root;
        _currentFeatureId = featureId;
        _index = 0;
        Render();
    }

    public void Next()
    {
        if (_currentRoot is null) return;
        // Moving past the last step ends the tutorial: with 3 steps, Next at index 2 calls Hide.
        if (_index < _steps.Count - 1) { _index++; Render(); }
        else Hide();
    }

    public void Prev()
    {
        if (_currentRoot is null || _index <= 0) return;
        _index--;
        Render();
    }

    public void Hide()
    {
        RemoveAdorner();
        // With no root, Next and Prev do nothing until Show is called again.
        _currentRoot = null;
    }

    private void Render()
    {
        if (_currentRoot is null) return;
        RemoveAdorner();
        // Looked up on each render; if it is null, no adorner is added and IsActive stays false.
        _layer = AdornerLayer.GetAdornerLayer(_currentRoot);
        if (_layer is null) return;

        var raw = _steps[_index];
        // The copy replaces Title or Body only when a key is present, leaving the provider's step
        // unchanged.
        var step = raw with
        {
            Title = raw.TitleKey is not null ? L.T(raw.TitleKey, raw.Title) : raw.Title,
            Body  = raw.BodyKey  is not null ? L.T(raw.BodyKey, raw.Body)   : raw.Body,
        };

        // 앵커 요소 찾기 (FindName)
        var anchor = _currentRoot.FindName(step.AnchorName ?? "") as FrameworkElement;

        // The anchor is null when AnchorName is missing or not found, in which case the bubble is
        // drawn at the bottom.
        _adorner = new TutorialAdorner(_currentRoot, step, anchor);
        _layer.Add(_adorner);
    }

    private void RemoveAdorner()
    {
        if (_layer is not null && _adorner is not null)
        {
            // An exception from Remove is ignored, so cleanup continues.
            try { _layer.Remove(_adorner); }
            catch { /* 이미 제거됨 */ }
        }
        // Detach runs even when the layer removal is skipped, so the font subscription is always
        // dropped.
        _adorner?.Detach();
        _adorner = null;
        _layer = null;
    }
}
