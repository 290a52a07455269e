using System;
using System.IO;
using System.Runtime.InteropServices;

namespace MivoTix.Compression
{
  /// <summary>
  /// Deflates what is written to it into a base stream, or inflates what is read from one.
  /// CompressionLevel.None passes the bytes through unchanged. The checksum, when given, sees the
  /// uncompressed bytes. Close ends the zlib stream but never closes the base stream.
  /// </summary>
  public unsafe class ZStream : Stream
  {
    private const int Z_FINISH = 4;
    private const int Z_STREAM_END = 1;
    private const int Z_BUF_ERROR = -5;
    private const int BufferSize = 0x10000;

    private Stream _stream;
    private CompressionMode _mode;
    private IChecksum _checksum;
    private long _compressedLength;
    private bool _streamEnd;
    private byte[] _buffer;

    /// <summary>
    /// Native, since zlib keeps a pointer back to the stream structure from init to end and the
    /// inflater's input stays buffered between reads. Both are null for CompressionLevel.None.
    /// </summary>
    private z_stream_s* _zstream;
    private byte* _input;

    public ZStream(Stream stream, CompressionMode mode, CompressionLevel level, CompressionStrategy strategy, int windowBits, IChecksum checksum)
    {
      this._stream = stream;
      this._mode = mode;
      this._checksum = checksum;
      if (CompressionLevel.None == level)
        return;

      this._zstream = (z_stream_s*)NativeMemory.AllocZeroed((nuint)sizeof(z_stream_s));
      int err;
      if (CompressionMode.Compress == mode)
      {
        this._buffer = new byte[BufferSize];
        err = ZLib.deflateInit2_(this._zstream, (int)level, 8, windowBits, 8, (int)strategy, ZLib.zlibVersion(), sizeof(z_stream_s));
      }
      else
      {
        this._input = (byte*)NativeMemory.Alloc(BufferSize);
        err = ZLib.inflateInit2_(this._zstream, windowBits, ZLib.zlibVersion(), sizeof(z_stream_s));
      }
      if (0 != err)
      {
        this.FreeNative();
        throw new ZException(RS.GetResourceString("ZStream Error"), err);
      }
    }

    public ZStream(Stream stream, CompressionMode mode, CompressionLevel level, CompressionStrategy strategy, int windowBits)
      : this(stream, mode, level, strategy, windowBits, null)
    {
    }

    /// <summary>
    /// The count of bytes written to the base stream.
    /// </summary>
    public long CompressedLength
    {
      get { return this._compressedLength; }
    }

    public override bool CanRead
    {
      get { return CompressionMode.Decompress == this._mode; }
    }

    public override bool CanWrite
    {
      get { return CompressionMode.Compress == this._mode; }
    }

    public override bool CanSeek
    {
      get { return this.CanRead && this._stream.CanSeek; }
    }

    /// <summary>
    /// Length and Position are those of the base stream, less the input the inflater holds.
    /// </summary>
    public override long Length
    {
      get { return this._stream.Length; }
    }

    public override long Position
    {
      get { return this._stream.Position - ((null != this._zstream) ? this._zstream->avail_in : 0); }
      set { this.Seek(value, SeekOrigin.Begin); }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
      if (!this.CanRead)
        throw new NotSupportedException();

      int read;
      if (null == this._zstream)
      {
        read = this._stream.Read(buffer, offset, count);
      }
      else
      {
        fixed (byte* output = buffer)
        {
          this._zstream->next_out = output + offset;
          this._zstream->avail_out = (uint)count;
          while (this._zstream->avail_out > 0 && !this._streamEnd)
          {
            if (0 == this._zstream->avail_in)
            {
              int filled = this._stream.Read(new Span<byte>(this._input, BufferSize));
              // The deflate data ends too soon.
              if (0 == filled)
                throw new ZException(RS.GetResourceString("ZStream Error"), Z_BUF_ERROR);
              this._zstream->next_in = this._input;
              this._zstream->avail_in = (uint)filled;
            }
            int err = ZLib.inflate(this._zstream, 0);
            if (Z_STREAM_END == err)
              this._streamEnd = true;
            else if (0 != err)
              throw new ZException(RS.GetResourceString("ZStream Error"), err);
          }
          read = count - (int)this._zstream->avail_out;
        }
      }
      if (null != this._checksum && read > 0)
        this._checksum.Update(buffer, offset, read);
      return read;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
      if (!this.CanWrite)
        throw new NotSupportedException();

      if (null != this._checksum && count > 0)
        this._checksum.Update(buffer, offset, count);
      if (null == this._zstream)
      {
        this._stream.Write(buffer, offset, count);
        this._compressedLength += count;
        return;
      }
      fixed (byte* input = buffer)
      {
        this._zstream->next_in = input + offset;
        this._zstream->avail_in = (uint)count;
        this.Deflate(0);
      }
    }

    /// <summary>
    /// Seeks the base stream and restarts inflation there, dropping the buffered input.
    /// </summary>
    public override long Seek(long offset, SeekOrigin origin)
    {
      if (!this.CanRead)
        throw new NotSupportedException();

      long position = this._stream.Seek(offset, origin);
      if (null != this._zstream)
      {
        ZLib.inflateReset(this._zstream);
        this._zstream->avail_in = 0;
        this._streamEnd = false;
      }
      return position;
    }

    public override void Flush()
    {
      this._stream.Flush();
    }

    public override void SetLength(long value)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Finishes the deflate data, then frees the native state; the base stream stays open.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      try
      {
        if (null != this._zstream && this.CanWrite)
        {
          this._zstream->avail_in = 0;
          this.Deflate(Z_FINISH);
        }
      }
      finally
      {
        this.FreeNative();
        base.Dispose(disposing);
      }
    }

    /// <summary>
    /// Deflates the pending input into the base stream; with Z_FINISH, until the deflate data ends.
    /// </summary>
    private void Deflate(int flush)
    {
      int err;
      do
      {
        fixed (byte* output = this._buffer)
        {
          this._zstream->next_out = output;
          this._zstream->avail_out = BufferSize;
          err = ZLib.deflate(this._zstream, flush);
        }
        // Z_BUF_ERROR only says that no progress was possible.
        if (err < 0 && Z_BUF_ERROR != err)
          throw new ZException(RS.GetResourceString("ZStream Error"), err);
        int written = BufferSize - (int)this._zstream->avail_out;
        this._stream.Write(this._buffer, 0, written);
        this._compressedLength += written;
      }
      while ((Z_FINISH == flush) ? (Z_STREAM_END != err) : (0 == this._zstream->avail_out));
    }

    private void FreeNative()
    {
      if (null != this._zstream)
      {
        if (CompressionMode.Compress == this._mode)
          ZLib.deflateEnd(this._zstream);
        else
          ZLib.inflateEnd(this._zstream);
        NativeMemory.Free(this._zstream);
        NativeMemory.Free(this._input);
        this._zstream = null;
        this._input = null;
      }
    }
  }
}
