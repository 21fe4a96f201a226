using System;
using System.Windows.Forms.Design;
using System.Diagnostics;
using System.Runtime.InteropServices;
using WinForms = System.Windows.Forms;
namespace System.Windows
{
	/// <summary>
	/// Wraps Win32 WinEvent hooks scoped to the process and thread that own one window. A hook
	/// handle is kept per event kind so that StopListening can remove both.
	/// </summary>
	public class Win32WindowEvents
	{
		#region Methods
		[DllImport("user32.dll")]
		static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr hmodWinEventProc, WinEventDelegate lpfnWinEventProc, uint idProcess, uint idThread, uint dwFlags);

		[DllImport("user32.dll")]
		static extern bool UnhookWinEvent(IntPtr hWinEventHook);

		[DllImport("user32.dll", SetLastError = true)]
		static extern bool GetWindowRect(IntPtr hwnd, out RECT lpRect);

		[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

		[DllImport("user32.dll", SetLastError = true)]
		static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
		#endregion

		#region Properties
		/// <summary>
		/// Window we're subscribed to
		/// </summary>
		Win32Window _subscribed_Window;

		/// <summary>
		/// Keeps the focus and reorder callbacks reachable while native code holds them
		/// </summary>
		WinEventDelegate _focusEventDelegate;
		WinEventDelegate _reorderEventDelegate;
		#endregion

		#region Constructor
		public Win32WindowEvents(Win32Window window)
		{
			_subscribed_Window = window;
		}
		#endregion

		#region Public function methods
		/// <summary>
		/// Register with windows os event: focus event of HWND
		/// </summary>
		public void StartListeningToViewportFocusEvent(WinEventDelegate procdelegate)
		{
			// The window handle is read at subscription time, so the wrapped window must already
			// exist.
			var hWnd = this._subscribed_Window.hWnd;
			// get pId and tId
			uint lpdwProcessId;
			// The owning thread and process ids restrict the hook to events raised by that
			// window's thread, rather than every process on the desktop.
			uint threadId = GetWindowThreadProcessId(hWnd, out lpdwProcessId);
			// subscribe
			_focusEventDelegate = procdelegate;
			_hhookForFocusEvent = SetWinEventHook((uint)EventTypes.EVENT_OBJECT_FOCUS,
													(uint)EventTypes.EVENT_OBJECT_FOCUS,
													hWnd,
													procdelegate,
													lpdwProcessId,
													threadId,
													(uint)WinHookParameter.OUTOFCONTEXT);
		}

		/// <summary>
		/// Register with windows os event: reorder event of HWND
		/// </summary>
		public void StartListeningToViewportReorderEvent(WinEventDelegate procdelegate)
		{
			var hWnd = this._subscribed_Window.hWnd;
			// get pId and tId
			uint lpdwProcessId;
			// This is the same scoping as the focus hook. Calling a Start method twice overwrites
			// the stored handle, and the earlier hook is then never unhooked by StopListening.
			uint threadId = GetWindowThreadProcessId(hWnd, out lpdwProcessId);
			// subscribe
			_reorderEventDelegate = procdelegate;
			_hhookForReorderEvent = SetWinEventHook((uint)EventTypes.EVENT_OBJECT_REORDER,
													(uint)EventTypes.EVENT_OBJECT_REORDER,
													hWnd,
													procdelegate,
													lpdwProcessId,
													threadId,
													(uint)WinHookParameter.OUTOFCONTEXT);
		}

		/// <summary>
		/// Stop listenting to win32 events (dispose)
		/// </summary>
		public void StopListening()
		{
			// Handles that were never assigned stay IntPtr.Zero. The handles are not reset after
			// unhooking, so calling this twice unhooks the same values again.
			if (_hhookForFocusEvent != null) // this is applying on RHINO EDITOR WINDOW
				UnhookWinEvent(_hhookForFocusEvent);
			if (_hhookForReorderEvent != null)
				UnhookWinEvent(_hhookForReorderEvent);
		}
		#endregion

		#region Properties
		/// <summary>
		/// These fields hold the return values of SetWinEventHook; zero means no hook was
		/// installed.
		/// </summary>
		IntPtr _hhookForFocusEvent;
		IntPtr _hhookForReorderEvent;
		#endregion

		#region Embedded Types
		/// <summary>
		/// This enum mixes hook flag values (0, 1, 2, 4) with event ids, so several names share a
		/// numeric value with WinHookParameter and with EVENT_MIN/EVENT_SYSTEM_SOUND. Compare by
		/// value, not by name.
		/// </summary>
		public enum EventTypes : uint
		{
			WINEVENT_OUTOFCONTEXT = 0,   // Events are ASYNC
			WINEVENT_SKIPOWNTHREAD = 1,   // Don't call back for events on installer's thread
			WINEVENT_SKIPOWNPROCESS = 2,  // Don't call back for events on installer's process
			WINEVENT_INCONTEXT = 4,  // Events are SYNC, this causes your dll to be injected into every process

			// Console specific constants
			EVENT_CONSOLE_CARET = 0x4001,
			EVENT_CONSOLE_UPDATE_REGION = 0x4002,
			EVENT_CONSOLE_UPDATE_SIMPLE = 0x4003,
			EVENT_CONSOLE_UPDATE_SCROLL = 0x4004,
			EVENT_CONSOLE_LAYOUT = 0x4005,
			EVENT_CONSOLE_START_APPLICATION = 0x4006,
			EVENT_CONSOLE_END_APPLICATION = 0x4007,
			EVENT_CONSOLE_END = 0x40FF,

			/// <summary>
			/// EVENT_MIN and EVENT_MAX span every event id when passed as the hook range.
			/// </summary>
			EVENT_MIN = 0x00000001,
			EVENT_MAX = 0x7FFFFFFF,

			EVENT_SYSTEM_SOUND = 0x0001,
			EVENT_SYSTEM_ALERT = 0x0002,
			EVENT_SYSTEM_FOREGROUND = 0x0003,
			EVENT_SYSTEM_MENUSTART = 0x0004,
			EVENT_SYSTEM_MENUEND = 0x0005,
			EVENT_SYSTEM_MENUPOPUPSTART = 0x0006,
			EVENT_SYSTEM_MENUPOPUPEND = 0x0007,
			EVENT_SYSTEM_CAPTURESTART = 0x0008,
			EVENT_SYSTEM_CAPTUREEND = 0x0009,
			EVENT_SYSTEM_MOVESIZESTART = 0x000A,
			EVENT_SYSTEM_MOVESIZEEND = 0x000B,
			EVENT_SYSTEM_CONTEXTHELPSTART = 0x000C,
			EVENT_SYSTEM_CONTEXTHELPEND = 0x000D,
			EVENT_SYSTEM_DRAGDROPSTART = 0x000E,
			EVENT_SYSTEM_DRAGDROPEND = 0x000F,
			EVENT_SYSTEM_DIALOGSTART = 0x0010,
			EVENT_SYSTEM_DIALOGEND = 0x0011,
			EVENT_SYSTEM_SCROLLINGSTART = 0x0012,
			EVENT_SYSTEM_SCROLLINGEND = 0x0013,
			EVENT_SYSTEM_SWITCHSTART = 0x0014,
			EVENT_SYSTEM_SWITCHEND = 0x0015,
			EVENT_SYSTEM_MINIMIZESTART = 0x0016,
			EVENT_SYSTEM_MINIMIZEEND = 0x0017,
			EVENT_SYSTEM_DESKTOPSWITCH = 0x0020,

			/// <summary>
			/// System events occupy 0x0001..0x00FF; object events start at 0x8000.
			/// </summary>
			EVENT_SYSTEM_END = 0x00FF,

														/// <summary>
														/// Beginning of a range reserved for manufacturers' usage.
														/// </summary>
			EVENT_OEM_DEFINED_START = 0x0101,
														/// <summary>
														/// Ending of a range reserved for manufacturers' usage.
														/// </summary>
			EVENT_OEM_DEFINED_END = 0x01FF,


			// UIA Event IDs
			EVENT_UIA_EVENTID_START = 0x4E00,
			EVENT_UIA_EVENTID_END = 0x4EFF,

																/// <summary>
																/// Start of a range reserved for UIA Event IDs. Used when adding properties to a UI Automation event, when an event depends on properties which are not parameters of the event.
																/// For more informaiton see https://msdn.microsoft.com/en-us/library/windows/desktop/ee671203.aspx
																/// </summary>
			EVENT_UIA_PROPID_START = 0x7500,
																/// <summary>
																/// End of a range reserved for UIA Event IDs.
																/// For more informaiton see https://msdn.microsoft.com/en-us/library/windows/desktop/ee671203.aspx
																/// </summary>
			EVENT_UIA_PROPID_END = 0x75FF,


			/// <summary>
			/// Occurs when an object is created.
			/// </summary>
			EVENT_OBJECT_CREATE = 0x8000,
			/// <summary>
			/// Occurs immediately before an object is destroyed. The event is sent for all child objects first, then is sent for the parent object. User Input Hooks in Windows 7 and Windows Server 2008 R2: Before Windows 8, an application that hosts a child object in another process is responsible for also firing this event for the child object. Starting with Windows 8, this event is automatically fired for any child objects in other processes. An application that hosts child objects in the same process is still responsible for also firing this event for the child object.
			/// </summary>
			EVENT_OBJECT_DESTROY = 0x8001,
			/// <summary>
			/// Occurs when a hidden object is shown. This event is sent for all child objects first, then is sent for the parent object. User Input Hooks in Windows 7 and Windows Server 2008 R2: Before Windows 8, an application that hosts a child object in another process is responsible for also firing this event for the child object. Starting with Windows 8, this event is automatically fired for any child objects in other processes. An application that hosts child objects in the same process is still responsible for also firing this event for the child object.
			/// </summary>
			EVENT_OBJECT_SHOW = 0x8002,
			/// <summary>
			/// Occurs when a visible object is hidden. This event is sent for all child objects first, then is sent for the parent object. User Input Hooks in Windows 7 and Windows Server 2008 R2: Before Windows 8, an application that hosts a child object in another process is responsible for also firing this event for the child object. Starting with Windows 8, this event is automatically fired for any child objects in other processes. An application that hosts child objects in the same process is still responsible for also firing this event for the child object.
			/// </summary>
			EVENT_OBJECT_HIDE = 0x8003,
			/// <summary>
			/// Sent when the children have been re-ordered in a container object. This event is sent first by the hosted child, and then by its parent.
			/// </summary>
			EVENT_OBJECT_REORDER = 0x8004,
			/// <summary>
			/// Sent by an object when the object receives focus. The foreground event is sent by the operating system even if the focus is set to an object within the currently active window. For example, focus within a thread moves from a menu item to an edit box. The thread sends foreground, menustart, menuend, focus on edit box and menu item being left.
			/// </summary>
			EVENT_OBJECT_FOCUS = 0x8005,
			/// <summary>
			/// Occurs when the selection within container is changed.
			/// </summary>
			EVENT_OBJECT_SELECTION = 0x8006,
			/// <summary>
			/// Occurs when an item is added to an object that already has a selection and that supports multiple selection.
			/// </summary>
			EVENT_OBJECT_SELECTIONADD = 0x8007,
			/// <summary>
			/// Occurs when an item is removed from a selection within a container.
			/// </summary>
			EVENT_OBJECT_SELECTIONREMOVE = 0x8008,
			/// <summary>
			/// Occurs when the selection has changed significantly within a container.
			/// </summary>
			EVENT_OBJECT_SELECTIONWITHIN = 0x8009,
			/// <summary>
			/// Occurs when an object changes states. This event is sent by objects whose state changes do not trigger other events, such as focus and caret events.
			/// </summary>
			EVENT_OBJECT_STATECHANGE = 0x800A,
			/// <summary>
			/// Occurs when an object's location, size, or visibility changes.
			/// </summary>
			EVENT_OBJECT_LOCATIONCHANGE = 0x800B,
			/// <summary>
			/// Occurs when an object's Name property changes.
			/// </summary>
			EVENT_OBJECT_NAMECHANGE = 0x800C,
			/// <summary>
			/// Occurs when an object's Description property changes.
			/// </summary>
			EVENT_OBJECT_DESCRIPTIONCHANGE = 0x800D,
			/// <summary>
			/// Occurs when an object's value changes. This includes the state flags for the objects as well as the Value, Role, and State properties.
			/// </summary>
			EVENT_OBJECT_VALUECHANGE = 0x800E,
			/// <summary>
			/// Occurs when an object has a new parent object.
			/// </summary>
			EVENT_OBJECT_PARENTCHANGE = 0x800F,
			/// <summary>
			/// Occurs when an object's Help property changes.
			/// </summary>
			EVENT_OBJECT_HELPCHANGE = 0x8010,
			/// <summary>
			/// Occurs when an object's DefaultAction property changes.
			/// </summary>
			EVENT_OBJECT_DEFACTIONCHANGE = 0x8011,
			/// <summary>
			/// Occurs when an object's KeyboardShortcut property changes.
			/// </summary>
			EVENT_OBJECT_ACCELERATORCHANGE = 0x8012,

			/// <summary>
			/// Occurs when an object's is invoked.
			/// </summary>
			EVENT_OBJECT_INVOKED = 0x8013,
			/// <summary>
			/// Occurs when text is selected within an object.
			/// </summary>
			EVENT_OBJECT_TEXTSELECTIONCHANGED = 0x8014,
			/// <summary>
			/// Windows Vista and later. Occurs when the window scroll ends.
			/// </summary>
			EVENT_OBJECT_CONTENTSCROLLED = 0x8015,

			/// <summary>
			/// Windows 8: Sent when the a window is cloaked, becomes the arranged active frame window, or is uncloaked for an application having immersive views.
			/// </summary>
			EVENT_SYSTEM_ARRANGMENTPREVIEW = 0x8016,

			/// <summary>
			/// Object event ids run from 0x8000 to this end marker.
			/// </summary>
			EVENT_OBJECT_END = 0x80FF,


			// AIA Event IDs
			EVENT_AIA_START = 0xA000,
			EVENT_AIA_END = 0xAFFF
		}
		/// <summary>
		/// Win Event Delegate to derive event from os-handle based events
		/// </summary>
		public delegate void WinEventDelegate(IntPtr hWinEventHook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint dwEventThread, uint dwmsEventTime);

		/// <summary>
		/// WINDOW EVENT
		/// </summary>
		public delegate void WinEvent(Process Process, Win32Window Window, EventTypes type);

		/// <summary>
		/// win hook event type param
		/// </summary>
		[Flags]
		internal enum WinHookParameter : uint
		{
			/// <summary>
			/// OUTOFCONTEXT is zero, so combining it with the SKIP flags leaves only those flags
			/// set. INCONTEXT needs a native module handle and is not used here.
			/// </summary>
			INCONTEXT = 4,
			OUTOFCONTEXT = 0,  // Events are ASYNC
			SKIPOWNPROCESS = 2, // Don't call back for events on installer's process
			SKIPOWNTHREAD = 1  // Don't call back for events on installer's thread
		}
		#endregion
	}
}
