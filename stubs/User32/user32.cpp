// Replacement for the Windows user32 calls the plug-in and the UI library make: the headless
// host's window system. Its main window has handle zero (RhinoApp.MainWindowHandle) and is the
// foreground window; the host registers its other windows (the views) in a table with
// HostSetWindow, and WindowFromPoint, IsChild and GetAncestor answer from that table.
#include <vector>

struct Point { int x, y; };
struct Window { void *handle, *parent; int left, top, right, bottom; };

static std::vector<Window> windows;

static Window *Find(void *handle)
{
  for (auto &w : windows)
    if (w.handle == handle) return &w;
  return 0;
}

// Registers a window (or moves it: an empty rectangle takes it off the screen).
extern "C" void HostSetWindow(void *handle, void *parent, int left, int top, int width, int height)
{
  Window *w = Find(handle);
  if (!w) { windows.push_back(Window()); w = &windows.back(); }
  *w = Window{handle, parent, left, top, left + width, top + height};
}

extern "C" void *GetForegroundWindow()
{
  return 0;
}

static int Depth(void *handle)
{
  int depth = 0;
  for (Window *w = Find(handle); w; w = Find(w->parent)) depth++;
  return depth;
}

// The innermost registered window holding the point, else none.
extern "C" void *WindowFromPoint(Point p)
{
  void *found = 0;
  int best = 0;
  for (auto &w : windows)
  {
    int depth = Depth(w.handle);
    if (p.x >= w.left && p.x < w.right && p.y >= w.top && p.y < w.bottom && depth > best)
    {
      found = w.handle;
      best = depth;
    }
  }
  return found;
}

// Is the window below parent in the chain of parents?
extern "C" int IsChild(void *parent, void *handle)
{
  for (Window *w = Find(handle); w; w = Find(w->parent))
    if (w->parent == parent) return 1;
  return 0;
}

// GA_ROOT and GA_ROOTOWNER alike: the top of the window's chain of parents (the main window, 0, for a view).
extern "C" void *GetAncestor(void *handle, unsigned flags)
{
  for (Window *w = Find(handle); w; w = Find(w->parent))
    handle = w->parent;
  return handle;
}
