// Stand-in for Rhino's SDK: the archives a plug-in writes its document data to and reads it
// back from. The format is the stand-in's own: plain little-endian binary values.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Rhino.Geometry;

namespace Rhino.FileIO
{
  public class FileReadOptions
  {
    internal FileReadOptions() { }

    public bool OpenMode { get; internal set; }

    public bool NewMode { get; internal set; }

    public bool ImportMode { get; internal set; }
  }

  public class FileWriteOptions
  {
    public FileWriteOptions() { }

    public bool IncludeBitmapTable { get; set; } = true;

    public bool IncludeRenderMeshes { get; set; } = true;

    public bool SuppressDialogBoxes { get; set; }
  }

  public class BinaryArchiveWriter
  {
    readonly BinaryWriter writer;

    internal BinaryArchiveWriter(Stream stream) { writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true); }

    public void Write3dmChunkVersion(int major, int minor) { writer.Write(major); writer.Write(minor); }

    public void WriteBool(bool value) => writer.Write(value);

    public void WriteByte(byte value) => writer.Write(value);

    public void WriteInt(int value) => writer.Write(value);

    public void WriteUInt(uint value) => writer.Write(value);

    public void WriteInt64(long value) => writer.Write(value);

    public void WriteSingle(float value) => writer.Write(value);

    public void WriteDouble(double value) => writer.Write(value);

    public void WriteString(string value)
    {
      writer.Write(value != null);
      if (value != null) writer.Write(value);
    }

    public void WriteGuid(Guid value) => writer.Write(value.ToByteArray());

    public void WriteColor(Color value) => writer.Write(value.ToArgb());

    public void WritePoint3d(Point3d value) { writer.Write(value.X); writer.Write(value.Y); writer.Write(value.Z); }

    public void WriteVector3d(Vector3d value) { writer.Write(value.X); writer.Write(value.Y); writer.Write(value.Z); }

    public void WriteByteArray(IEnumerable<byte> value)
    {
      var a = value == null ? new byte[0] : new List<byte>(value).ToArray();
      writer.Write(a.Length);
      writer.Write(a);
    }

    public void WriteIntArray(IEnumerable<int> value)
    {
      var a = value == null ? new List<int>() : new List<int>(value);
      writer.Write(a.Count);
      foreach (var v in a) writer.Write(v);
    }

    public void WriteDoubleArray(IEnumerable<double> value)
    {
      var a = value == null ? new List<double>() : new List<double>(value);
      writer.Write(a.Count);
      foreach (var v in a) writer.Write(v);
    }

    public void WriteStringArray(IEnumerable<string> value)
    {
      var a = value == null ? new List<string>() : new List<string>(value);
      writer.Write(a.Count);
      foreach (var v in a) WriteString(v);
    }

    internal void Flush() => writer.Flush();
  }

  public class BinaryArchiveReader
  {
    readonly BinaryReader reader;

    internal BinaryArchiveReader(Stream stream) { reader = new BinaryReader(stream, System.Text.Encoding.UTF8, true); }

    /// <summary>True after a read past the end of the plug-in's data.</summary>
    public bool ReadErrorOccured { get; set; }

    /// <summary>
    /// An overrun throws a plain IOException here, while RhinoCommon's reader throws
    /// BinaryArchiveException, a subclass of IOException, so code that catches IOException handles
    /// both.
    /// </summary>
    T Read<T>(Func<T> read)
    {
      try { return read(); }
      catch (EndOfStreamException)
      {
        ReadErrorOccured = true;
        throw new IOException("Read past the end of the plug-in's document data.");
      }
    }

    public void Read3dmChunkVersion(out int major, out int minor)
    {
      major = Read(reader.ReadInt32);
      minor = Read(reader.ReadInt32);
    }

    public bool ReadBool() => Read(reader.ReadBoolean);

    public byte ReadByte() => Read(reader.ReadByte);

    public int ReadInt() => Read(reader.ReadInt32);

    public uint ReadUInt() => Read(reader.ReadUInt32);

    public long ReadInt64() => Read(reader.ReadInt64);

    public float ReadSingle() => Read(reader.ReadSingle);

    public double ReadDouble() => Read(reader.ReadDouble);

    public string ReadString() => ReadBool() ? Read(reader.ReadString) : null;

    public Guid ReadGuid() => new Guid(Read(() => reader.ReadBytes(16)));

    public Color ReadColor() => Color.FromArgb(ReadInt());

    public Point3d ReadPoint3d() => new Point3d(ReadDouble(), ReadDouble(), ReadDouble());

    public Vector3d ReadVector3d() => new Vector3d(ReadDouble(), ReadDouble(), ReadDouble());

    public byte[] ReadByteArray()
    {
      int n = ReadInt();
      var a = Read(() => reader.ReadBytes(n));
      if (a.Length != n) { ReadErrorOccured = true; throw new IOException("Read past the end of the plug-in's document data."); }
      return a;
    }

    public int[] ReadIntArray()
    {
      var a = new int[ReadInt()];
      for (int i = 0; i < a.Length; i++) a[i] = ReadInt();
      return a;
    }

    public double[] ReadDoubleArray()
    {
      var a = new double[ReadInt()];
      for (int i = 0; i < a.Length; i++) a[i] = ReadDouble();
      return a;
    }

    public string[] ReadStringArray()
    {
      var a = new string[ReadInt()];
      for (int i = 0; i < a.Length; i++) a[i] = ReadString();
      return a;
    }
  }
}
