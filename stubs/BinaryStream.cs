// Stand-in for Selvovan NetCode's BinaryStream (not published): a growable byte buffer, written and read a byte at a time.
using System;
using System.IO;

namespace Selvovan.NetCode.Serialization.Serializers
{
  public class BinaryStream
  {
    private byte[] buffer;
    private int position;

    public BinaryStream()
    {
      buffer = new byte[16];
    }

    public BinaryStream(byte[] bytes)
    {
      buffer = bytes;
      Length = bytes.Length;
    }

    public byte[] Buffer => buffer;

    public int Length { get; private set; }

    public void WriteByte(byte value)
    {
      if (Length == buffer.Length)
      {
        Array.Resize(ref buffer, buffer.Length * 2 + 1);
      }
      buffer[Length++] = value;
    }

    public byte ReadByte()
    {
      if (position >= Length)
      {
        throw new EndOfStreamException();
      }
      return buffer[position++];
    }
  }
}
