// Replacement for the one Windows user32 call on the UI library's keyboard path
// (MainPanel.HandleModifierKeys): the headless host's only window is its main window, whose
// handle is zero (RhinoApp.MainWindowHandle), so that is the foreground window.
extern "C" void *GetForegroundWindow()
{
  return 0;
}
