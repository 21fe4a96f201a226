// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Runtime.CommonObject, written from the plug-in's calls.
namespace Rhino.Runtime
{
    /// <summary>Base of the SDK's geometry objects: disposable, with a validity flag.</summary>
    public abstract class CommonObject : System.IDisposable
    {
        bool _disposed;

        public bool Disposed => _disposed;

        public virtual bool IsValid => !_disposed;

        public void Dispose()
        {
            _disposed = true;
            System.GC.SuppressFinalize(this);
        }
    }
}
