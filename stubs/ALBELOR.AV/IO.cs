// Stand-in for the ALBELOR.AV library (the maker's own audio/video library, served nowhere):
// the memory stream and the IO manager through which its encoder and decoder read and write.
using System;
using System.IO;

namespace ALBELOR.AV
{
  public enum IOModes
  {
    Read,
    Write
  }

  public class AVMemoryStream : MemoryStream
  {
    public AVMemoryStream()
    {
    }

    public AVMemoryStream(byte[] bytes) : base(bytes)
    {
    }

    public unsafe void Write(byte* bytes, int count)
    {
      Write(new ReadOnlySpan<byte>(bytes, count));
    }

    public byte[] GetBytes()
    {
      return ToArray();
    }
  }

  // hands an encoder or a decoder the stream to write to or read from
  public class IOManager : IDisposable
  {
    private readonly IOModes Mode;
    private readonly Func<bool, Stream> OpenStream;

    public IOManager(IOModes mode, Func<bool, Stream> openStream)
    {
      Mode = mode;
      OpenStream = openStream;
    }

    internal Stream Open()
    {
      return OpenStream(Mode == IOModes.Write);
    }

    public void Dispose()
    {
    }
  }
}
