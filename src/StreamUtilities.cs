using System;
using System.IO;

namespace MivoTix.Compression
{
  /// <summary>
  /// Block copies between streams. A source that ends before count bytes throws
  /// EndOfStreamException.
  /// </summary>
  internal static class StreamUtilities
  {
    private const int BlockSize = 0x10000;

    internal static long StreamCopy(Stream source, Stream destination, long count)
    {
      return Transfer(source, -1, count, (buffer, read, done) => destination.Write(buffer, 0, read));
    }

    /// <summary>
    /// Seeks each side before each block, so data can move toward the start of one stream.
    /// </summary>
    internal static long StreamCopy(Stream source, long sourceOffset, Stream destination, long destinationOffset, long count)
    {
      return Transfer(source, sourceOffset, count, (buffer, read, done) =>
      {
        destination.Seek(destinationOffset + done, SeekOrigin.Begin);
        destination.Write(buffer, 0, read);
      });
    }

    internal static void StreamChecksum(Stream source, IChecksum checksum, long count)
    {
      Transfer(source, -1, count, (buffer, read, done) => checksum.Update(buffer, 0, read));
    }

    /// <summary>
    /// Reads count bytes in blocks, from sourceOffset on when it is not negative, and hands each
    /// block with the count done before it to consume.
    /// </summary>
    private static long Transfer(Stream source, long sourceOffset, long count, Action<byte[], int, long> consume)
    {
      byte[] buffer = new byte[BlockSize];
      long done = 0;
      while (done < count)
      {
        if (sourceOffset >= 0)
          source.Seek(sourceOffset + done, SeekOrigin.Begin);
        int read = source.Read(buffer, 0, (int)Math.Min(count - done, BlockSize));
        if (0 == read)
          throw new EndOfStreamException();
        consume(buffer, read, done);
        done += read;
      }
      return done;
    }
  }
}
