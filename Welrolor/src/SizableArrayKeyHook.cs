using System;
using Rhino;

namespace Welrolor
{
    /// <summary>
    /// Hears Rhino's keyboard while a sizable array flow is open: Enter commits, Escape closes.
    /// The panels pause it while the pointer is outside them, so keys typed elsewhere are left
    /// alone.
    /// </summary>
    public static class SizableArrayKeyHook
    {
        private const int EnterKey = 13;
        private const int EscapeKey = 27;

        public static Action OnCommitKey;
        public static Action OnEscapeKey;

        private static bool _installed;
        private static bool _listening;

        public static void Install()
        {
            // Removed before it is added, so installing twice never doubles the handler.
            RhinoApp.KeyboardEvent -= OnKey;
            RhinoApp.KeyboardEvent += OnKey;
            _installed = true;
            _listening = true;
        }

        public static void Uninstall()
        {
            RhinoApp.KeyboardEvent -= OnKey;
            _installed = false;
            _listening = false;
        }

        public static void PauseListening() => _listening = false;

        // A flow that resumes after another one uninstalled the hook hooks it again.
        public static void ResumeListening()
        {
            if (!_installed) Install();
            _listening = true;
        }

        private static void OnKey(int key)
        {
            if (!_listening) return;
            // The callback is read before it runs, since a commit clears it.
            if (key == EnterKey) OnCommitKey?.Invoke();
            else if (key == EscapeKey) OnEscapeKey?.Invoke();
        }
    }
}
