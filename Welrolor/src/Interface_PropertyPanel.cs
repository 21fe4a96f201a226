/*
 * Manages the HUD's docked properties popup. CreateOrUpdatePropertyPanel checks the mode, takes a
 * non-blocking semaphore and hands the selected object to a type-specific builder.
 * MountPropertiesPanel runs on Rhino's UI thread and reuses, adopts or builds the popup around the
 * given layout. The shared static state is PropertiesPanel, _propertiesLayout and _propertyPopups.
 * Handlers are detached before being reattached, so repeated mounts never stack subscriptions, and
 * the legend is kept placed under the panel.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;

namespace Welrolor
{
    public partial class Interface
    {
        /// <summary>
        /// Displays or updates the properties panel for the selected terrain object.
        /// </summary>
        private static void MountPropertiesPanel(Control layout, ObjectBase tag)
        {
            // Eto controls are touched only inside this callback, which Rhino runs on its UI
            // thread.
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                using var _hudScope = HudInputProbe.Scope(nameof(MountPropertiesPanel));
                // A panel that was disposed or closed is thrown away so that an adopted or new one
                // can replace it. Both disposal attempts swallow exceptions, so a half-destroyed
                // window cannot abort the mount.
                if (PropertiesPanel != null && (PropertiesPanel.IsDisposed || PropertiesPanel.WasClosed))
                {
                    try
                    {
                        InterfaceHelpers.DisposeAndClear(ref PropertiesPanel);
                    }
                    catch { }

                    try
                    {
                        PropertiesPanel?.Dispose();
                    }
                    catch { }

                    PropertiesPanel = null;
                }

                if (PropertiesPanel == null)
                {
                    // An existing live popup is adopted before a fresh one is built.
                    PropertiesPanel = AdoptLivePropertyPopup();
                }

                CloseOrphanedPropertyPanels();

                // The old layout is unhooked first so that its size and load events stop driving
                // the fit of the panel.
                if (_propertiesLayout != null)
                {
                    _propertiesLayout.SizeChanged -= PropertiesContent_SizeChanged;
                    _propertiesLayout.LoadComplete -= PropertiesContent_LoadComplete;
                }

                _propertiesLayout = layout;
                layout.SizeChanged += PropertiesContent_SizeChanged;
                layout.LoadComplete += PropertiesContent_LoadComplete;

                if (PropertiesPanel == null)
                {
                    // The new panel docks directly below MainPanel, with Y equal to MainPanel's
                    // height plus its Y offset. For example, a height of 40 at Y 10 puts it at Y
                    // 50.
                    PropertiesPanel = new UI.PopupBuilder(layout)
                        .SetBackgroundColor(UI.Settings.Instance.Colors.ButtonColorDark)
                        .SetBorderColor(Eto.Drawing.Colors.Transparent)
                        .AddRoundCorners(6f)
                        .DockToViewport()
                        .SetPosition(UI.PopupPosition.TopLeft)
                        .SetStatic()
                        .SetOffset(new Point(MainPanel.Offset.X, MainPanel.Height + MainPanel.Offset.Y))
                        .Build();
                    _propertyPopups.Add(PropertiesPanel);
                }
                else
                {
                    // A reused panel only swaps its content and keeps its current position.
                    PropertiesPanel.UpdateContent(layout);
                }

                PropertiesPanel.Tag = tag;
                AllowKeyboardFocus(PropertiesPanel);
                // Each handler is removed and then added again, so it stays subscribed once no
                // matter how often the panel is mounted.
                PropertiesPanel.MouseEnter -= EnterHUDControls;
                PropertiesPanel.MouseEnter += EnterHUDControls;
                PropertiesPanel.MouseLeave -= LeaveHUDControls;
                PropertiesPanel.MouseLeave += LeaveHUDControls;
                PropertiesPanel.SizeChanged -= PropertiesPanel_SizeChanged;
                PropertiesPanel.SizeChanged += PropertiesPanel_SizeChanged;
                UI.Settings.Instance.Events.ViewModified -= PropertiesPanel_ViewModified;
                UI.Settings.Instance.Events.ViewModified += PropertiesPanel_ViewModified;

                if (!PropertiesPanel.Visible)
                {
                    // After the panel is shown, focus goes back to Rhino's main window so that
                    // viewport input keeps working.
                    PropertiesPanel.Show(true);
                    RhinoApp.SetFocusToMainWindow();
                }

                // Fitting happens last, after the content and visibility are final.
                ApplyPropertiesPanelFit();
                FitPropertiesPanelToContent();
            }));
        }

        /// <summary>Creates the properties panel if necessary, using information about the currect terrain.</summary>
        ///
        /// <purpose>Creates the properties panel if necessary, using information about the currect terrain.</purpose>
        public static async Task CreateOrUpdatePropertyPanel(ObjectBase objectBase)
        {
            if (_currentDisplayMode != DisplayMode.Edit)
                return;

            if (MainPanel == null)
                return;

            // With a zero timeout, WaitAsync returns false at once when the semaphore is held, so
            // overlapping calls are dropped rather than queued.
            if (!await _panelSemaphore.WaitAsync(0)) // 0 timeout → if someone else holds it, just skip
                return;

            using var _hudScope = HudInputProbe.Scope(nameof(CreateOrUpdatePropertyPanel));

            try
            {
                // The first type check that matches wins, so this order decides which builder runs
                // for an object that matches more than one type.
                if (objectBase is Stair stair)
                {
                    BuildStairPropertyPanel(stair);
                    return;
                }

                if (objectBase is WelrolorPath path)
                {
                    BuildWelrolorPathPropertyPanel(path);
                    return;
                }

                if (objectBase is Terrain terrain)
                {
                    BuildTerrainPropertyPanel(terrain);
                    return;
                }

                if (objectBase is Wall wall)
                {
                    BuildWallPropertyPanel(wall);
                    return;
                }

                // Fallback: nothing matched, release immediately.
                _panelSemaphore.Release();
            }
            finally
            {
                // This runs on every path past the semaphore, including the early returns after
                // each builder.
                UpdateLegend();
            }
        }


        /// <summary>
        /// Clears both Eto's NoActivate flag and the Win32 WS_EX_NOACTIVATE extended style, because
        /// text fields need real keyboard focus.
        /// </summary>
        private static void AllowKeyboardFocus(UI.Popup popup)
        {
            if (popup == null || popup.IsDisposed)
                return;

            // Text fields need actual keyboard focus, otherwise Rhino keeps stealing key input.
            popup.NoActivate = false;

            try
            {
                var hwnd = popup.NativeHandle;
                // If the native window does not exist yet, there is no style to patch.
                if (hwnd == IntPtr.Zero)
                    return;

                var exStyle = GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64();
                // When the bit is already clear, no write is made. Otherwise only that bit is
                // masked out and the other extended styles are kept.
                if ((exStyle & WS_EX_NOACTIVATE) == 0)
                    return;

                _ = SetWindowLongPtr(hwnd, GWL_EXSTYLE, new IntPtr(exStyle & ~WS_EX_NOACTIVATE));
            }
            catch
            {
                // Keep HUD stability if the platform call misbehaves.
            }
        }

        private static void PropertiesPanel_SizeChanged(object sender, EventArgs e)
        {
            // The legend is placed directly under the properties panel, following the same
            // stacking rule the panel uses with MainPanel.
            if (Legend?.Visible == true)
            {
                Legend.Offset = new Point(PropertiesPanel.Offset.X, PropertiesPanel.Height + PropertiesPanel.Offset.Y);
                Legend.UpdateViewportDockedPopUpPosition();
            }
        }
    }
}
