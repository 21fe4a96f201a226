// Stand-in for Rhino's SDK (RhinoCommon): Rhino.FileIO.DracoCompression. Draco is a full mesh
// codec; the stand-in does not decode it and answers null, which the caller handles.
namespace Rhino.FileIO
{
  public class DracoCompression
  {
    public static Rhino.Geometry.GeometryBase DecompressByteArray(byte[] bytes)
    {
      return null;
    }
  }
}
