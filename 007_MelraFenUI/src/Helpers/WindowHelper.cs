using System;
using System.Windows;

namespace MelraFen.UI.Helpers
{
    // 창 크기·위치를 현재 화면 작업 영역에 맞추는 헬퍼.
    // 보조창(Owner 있는 대화상자/설정창 등)은 부모창 크기에 맞추고, 독립창은 작업 영역에 맞춘다.
    internal static class WindowHelper
    {
        // 독립 창용: 주 작업 영역(SystemParameters.WorkArea)을 기준으로 크기·위치를 잡는다.
        internal static void FitToScreen(Window win)
        {
            // FitToScreen and FitToOwner hand off to each other on opposite Owner checks, so the
            // call never loops back.
            if (win.Owner != null)
            {
                FitToOwner(win);
                return;
            }

            var wa = SystemParameters.WorkArea;

            // 크기가 작업 영역을 넘으면 줄인다(가로세로 각각 최대 94%까지만 허용)
            if (win.Width  > wa.Width)  win.Width  = Math.Floor(wa.Width  * 0.94);
            // Only a window larger than the work area shrinks. For a 1920x1040 area that gives
            // 1804x977, so a window between 94% and 100% keeps its size.
            if (win.Height > wa.Height) win.Height = Math.Floor(wa.Height * 0.94);

            win.Left = wa.Left + (wa.Width  - win.Width)  / 2;
            win.Top  = wa.Top  + (wa.Height - win.Height) / 2;

            // 줄어든 크기까지 반영해 좌표를 다시 보정
            ClampToWorkArea(win, wa);
        }

        // 작업 영역 안쪽으로 좌표를 보정한다
        private static void ClampToWorkArea(Window win, Rect wa)
        {
            // Width and Height are already no larger than the area here, so the left/top and
            // right/bottom clamps cannot undo each other.
            if (win.Left < wa.Left)                       win.Left = wa.Left;
            if (win.Top  < wa.Top)                        win.Top  = wa.Top;
            if (win.Left + win.Width  > wa.Left + wa.Width)  win.Left = wa.Left + wa.Width  - win.Width;
            if (win.Top  + win.Height > wa.Top  + wa.Height) win.Top  = wa.Top  + wa.Height - win.Height;
        }

        // 보조창(Owner 있음)용: 부모창 크기·위치에 맞춘다.
        // - 크기는 부모창 대비 가로 92%, 세로 90% 이내로 줄인다(원래 크기는 넘지 않음).
        // - 위치는 부모창 중앙에 두고, 여러 모니터에 걸쳐 있을 수 있는 가상 화면 안으로 보정한다.
        internal static void FitToOwner(Window win)
        {
            var owner = win.Owner;
            if (owner == null)
            {
                FitToScreen(win);
                return;
            }

            // 부모창의 현재 크기(렌더 후엔 ActualWidth/Height, 그 전엔 Width/Height)
            double pw = owner.ActualWidth  > 0 ? owner.ActualWidth  : owner.Width;
            // ActualHeight is 0 until the owner has been laid out, so Height is used until then.
            double ph = owner.ActualHeight > 0 ? owner.ActualHeight : owner.Height;

            // 보조창은 부모창보다 크지 않게 한다(가로 92%, 세로 90% 이내)
            double maxW = Math.Max(pw * 0.92, win.MinWidth  > 0 ? win.MinWidth  : 320);
            double maxH = Math.Max(ph * 0.90, win.MinHeight > 0 ? win.MinHeight : 240);
            if (win.Width  > maxW) win.Width  = Math.Floor(maxW);
            if (win.Height > maxH) win.Height = Math.Floor(maxH);

            // 부모창 중앙에 배치
            win.Left = owner.Left + (pw - win.Width)  / 2;
            win.Top  = owner.Top  + (ph - win.Height) / 2;

            // 가상 화면(모든 모니터) 안으로 보정
            ClampToVirtualScreen(win);
        }

        // 모든 모니터를 합친 영역(가상 화면) 안쪽으로 좌표를 보정한다
        private static void ClampToVirtualScreen(Window win)
        {
            // VirtualScreenLeft/Top can be negative when a monitor sits left of or above the
            // primary one. The clamp uses the bounding box of all monitors, so gaps between
            // monitors still count as inside.
            double vl = SystemParameters.VirtualScreenLeft;
            double vt = SystemParameters.VirtualScreenTop;
            double vw = SystemParameters.VirtualScreenWidth;
            double vh = SystemParameters.VirtualScreenHeight;

            if (win.Left < vl)                   win.Left = vl;
            if (win.Top  < vt)                   win.Top  = vt;
            if (win.Left + win.Width  > vl + vw) win.Left = vl + vw - win.Width;
            if (win.Top  + win.Height > vt + vh) win.Top  = vt + vh - win.Height;
        }
    }
}
