using Rhino;

namespace Welrolor;

/// <summary>
/// Uploads session-saved sizable templates to the server when a document closes.
/// </summary>
public static class SizableTemplateUpload
{
    static bool _installed;

    public static void Install()
    {
        // The close handler is subscribed at most once; upload errors are swallowed.
        if (_installed) return;
        _installed = true;
        RhinoDoc.CloseDocument += (s, e) =>
        {
            try { SizableTemplateStore.Instance.UploadSessionTemplatesQuietly(); }
            catch { }
        };
    }
}
