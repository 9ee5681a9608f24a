/*
 * Draws a fading background highlight over a recently inserted text range in an AvalonEdit
 * TextView. Show records or merges the range, resets elapsed time to zero and starts a
 * Render-priority timer. Each tick adds 16 ms and repaints the Selection layer until the core fade
 * factor drops to zero, at which point Clear stops the timer and empties the span.
 * OnDocumentChanged must be fed every document change so the span follows edits. Draw clamps the
 * span to the document, builds rounded geometry and paints it with one reused brush, colored by
 * the theme and faded by theme opacity times fade factor.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using MelraFen.Core.SqlEditing;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using UiThemes = MelraFen.UI.Themes;

namespace MelraFen.UI.Controls
{
    /// <summary>
    /// 삽입 하이라이트. 방금 삽입된 구간을 강조 색으로 그리고 DispatcherTimer(16ms)로 감쇠시킨다.
    /// 겹침·감쇠 정책은 코어 정책(<see cref="InsertHighlight"/>)이 정한다.
    /// </summary>
    public sealed class InsertHighlightRenderer : IBackgroundRenderer
    {
        /// <summary>
        /// Also the amount added to elapsed time per tick, so elapsed time counts ticks rather than
        /// measuring the clock, and a delayed tick stretches the fade.
        /// </summary>
        private const int TickMs = 16;
        private readonly TextView _view;
        private DispatcherTimer? _timer;
        private int _elapsedMs;
        /// <summary>
        /// Shared by every Draw call; its Color and Opacity are overwritten each frame.
        /// </summary>
        private readonly SolidColorBrush _brush = new(Colors.Transparent);
        private static readonly Color FallbackAccent = Color.FromRgb(0x4E, 0xC9, 0xB0);

        public InsertHighlightRenderer(TextView view)
        {
            _view = view ?? throw new ArgumentNullException(nameof(view));
        }

        /// <summary>선택 영역 레이어에 그린다.</summary>
        public KnownLayer Layer => KnownLayer.Selection;

        /// <summary>현재 강조 구간(비면 비활성).</summary>
        public HighlightSpan Span { get; private set; }

        /// <summary>활성 여부(강조 구간이 비어 있지 않을 때).</summary>
        public bool IsShowing => !Span.IsEmpty;

        /// <summary>경과 ms(Show 시 0으로 리셋, 타이머 tick마다 증가).</summary>
        public int ElapsedMs => _elapsedMs;

        /// <summary>현재 프레임 그리기 불투명도(테마 불투명도 × 감쇠).</summary>
        public double CurrentOpacity
            => IsShowing ? InsertHighlight.OpacityFor(UiThemes.ThemeManager.Current) * InsertHighlight.FadeFactor(_elapsedMs) : 0;

        /// <summary>강조 구간을 켠다(또는 활성 구간과 합친다 — <see cref="InsertHighlight.Merge"/>).</summary>
        public void Show(int offset, int length)
        {
            // Zero or negative lengths are ignored without touching the current span or timer.
            if(length <= 0)
                return;
            // IsShowing is read before Span is reassigned, so Merge sees the state from before
            // this call.
            Span = InsertHighlight.Merge(Span, IsShowing, new HighlightSpan(offset, length));
            // An empty merge result returns before the fade is restarted.
            if(Span.IsEmpty)
                return;
            // The fade restarts from zero, and the previous timer is stopped before a new one
            // replaces it, so only the newest timer keeps ticking.
            _elapsedMs = 0;
            _timer?.Stop();
            _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(TickMs) };
            _timer.Tick += OnTick;
            _timer.Start();
            Invalidate();
        }

        /// <summary>강조를 끈다.</summary>
        public void Clear()
        {
            // The timer is stopped even when no span is shown, but the layer is only invalidated
            // when there was a span to erase.
            _timer?.Stop();
            _timer = null;
            if(Span.IsEmpty)
                return;
            Span = default;
            Invalidate();
        }

        /// <summary>문서 변경을 강조 구간에 반영한다: 시작은 AfterInsertion, 끝은 BeforeInsertion으로 옮기며,
        /// 구간이 닫히면(길이 0 이하) Clear.</summary>
        public void OnDocumentChanged(DocumentChangeEventArgs? e)
        {
            if(Span.IsEmpty || e == null)
                return;
            // Example: span 10..15, with 3 characters inserted at offset 10, gives start 13 and
            // end 18, so text typed at the start is outside the highlight. Text inserted at offset
            // 15 leaves the end at 15, so text typed at the end is also excluded.
            var newStart = e.GetNewOffset(Span.Start, AnchorMovementType.AfterInsertion);
            var newEnd = e.GetNewOffset(Span.End, AnchorMovementType.BeforeInsertion);
            // A deletion covering the whole span collapses both ends onto one offset, for example
            // deleting 10..15 gives 10 and 10, so the highlight is cleared.
            if(newEnd <= newStart)
            {
                Clear();
                return;
            }
            Span = new HighlightSpan(newStart, newEnd - newStart);
        }

        private void OnTick(object? sender, EventArgs e)
        {
            _elapsedMs += TickMs;
            // Elapsed time grows 16, 32, 48 and so on; once FadeFactor returns zero or less the
            // timer stops and the span is emptied.
            if(InsertHighlight.FadeFactor(_elapsedMs) <= 0)
            {
                Clear();
                return;
            }
            Invalidate();
        }

        /// <summary>폐기된 TextView의 InvalidateLayer가 던지는 예외는 삼킨다.</summary>
        private void Invalidate()
        {
            try
            {
                _view.InvalidateLayer(Layer);
            }
            catch(InvalidOperationException)
            {
            }
        }

        public void Draw(TextView textView, DrawingContext drawingContext)
        {
            if(textView == null || drawingContext == null || Span.IsEmpty)
                return;
            var document = textView.Document;
            if(document == null)
                return;
            // Clamping protects against offsets that run past a shortened document, for example
            // span 90..110 in a 100-character document draws 90..100.
            var start = Math.Clamp(Span.Start, 0, document.TextLength);
            var end = Math.Clamp(Span.End, 0, document.TextLength);
            if(end <= start)
                return;
            var opacity = CurrentOpacity;
            if(opacity <= 0)
                return;
            // BackgroundGeometryBuilder needs built visual lines to turn offsets into rectangles.
            textView.EnsureVisualLines();
            var builder = new BackgroundGeometryBuilder { AlignToWholePixels = true, CornerRadius = 2 };
            builder.AddSegment(textView, new TextSegment { StartOffset = start, EndOffset = end });
            var geometry = builder.CreateGeometry();
            // No geometry means nothing in the segment produced a rectangle to paint.
            if(geometry == null)
                return;
            // The color is looked up every frame, so a theme switch takes effect mid-fade.
            _brush.Color = AccentColor();
            _brush.Opacity = opacity;
            drawingContext.DrawGeometry(_brush, null, geometry);
        }

        /// <summary>강조 색 — 활성 테마의 AccentBrush 색, 리소스를 찾지 못하면 폴백 색.</summary>
        private static Color AccentColor()
        {
            try
            {
                // When there is no Application or the resource is not a SolidColorBrush, the
                // fallback color is used.
                var brush = Application.Current?.TryFindResource("AccentBrush") as SolidColorBrush;
                if(brush != null)
                    return brush.Color;
            }
            catch(InvalidOperationException)
            {
            }
            return FallbackAccent;
        }
    }
}
