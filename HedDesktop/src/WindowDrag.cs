/*
 * Hooks left-button presses on the given controls and resends each press to their form as a
 * non-client left-button-down message through user32.
 */
using System.Runtime.InteropServices;

namespace HedDesktop;

internal static class WindowDrag
{
    private const int NonClientLeftButtonDown = 161;

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern nint SendMessage(nint window, int message, nint parameter, nint position);

    public static void Attach(Form window, params Control[] surfaces)
    {
        foreach (Control surface in surfaces)
        {
            surface.MouseDown += (_, e) =>
            {
                // Other buttons and double-clicks return early, so they stay with the control's
                // own handling.
                if (e.Button != MouseButtons.Left || e.Clicks > 1) return;
                // Mouse capture is released before the press is sent on to the window.
                ReleaseCapture();
                _ = SendMessage(window.Handle, NonClientLeftButtonDown, 2, nint.Zero);
            };
        }
    }
}
