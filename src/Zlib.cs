/*
 * Binds the native zlib library and exposes it to the rest of the assembly. The NativeMethods half
 * declares the zlib1.dll entry points, and each is resolved on first call, so a missing DLL
 * surfaces as DllNotFoundException only when a method is first used. ZLib forwards each internal
 * method unchanged to its import and adds Version, its one public member. As in zlib, a z_stream_s
 * must go through an init call (deflateInit_, inflateInit_ or their 2 forms) before deflate or
 * inflate, and through the matching End call afterwards to free its state. RS looks up messages
 * from an embedded resource.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal static partial class NativeMethods
{
  /// <summary>
  /// The returned pointer refers to a string held by zlib, which callers read and never free.
  /// </summary>
  [DllImport("zlib1.dll")]
  [MethodImpl(MethodImplOptions.PreserveSig)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern sbyte* zlibVersion();

  /// <summary>
  /// flush selects how much pending output is forced out. Z_NO_FLUSH (0) lets zlib buffer, and
  /// Z_FINISH (4) ends the stream, after which deflate returns Z_STREAM_END once all output fits in
  /// avail_out.
  /// </summary>
  [DllImport("zlib1.dll")]
  [MethodImpl(MethodImplOptions.PreserveSig)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern int deflate(z_stream_s* strm, int flush);

  [DllImport("zlib1.dll")]
  [MethodImpl(MethodImplOptions.PreserveSig)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern int deflateEnd(z_stream_s* strm);

  [DllImport("zlib1.dll")]
  [MethodImpl(MethodImplOptions.PreserveSig)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern int inflate(z_stream_s* strm, int flush);

  [DllImport("zlib1.dll")]
  [MethodImpl(MethodImplOptions.PreserveSig)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern int inflateEnd(z_stream_s* strm);

  [DllImport("zlib1.dll")]
  [MethodImpl(MethodImplOptions.PreserveSig)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern int deflateSetDictionary(z_stream_s* strm, byte* dictionary, uint dictLength);

  [DllImport("zlib1.dll")]
  [MethodImpl(MethodImplOptions.PreserveSig)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern int deflateCopy(z_stream_s* dest, z_stream_s* source);

  [DllImport("zlib1.dll")]
  [MethodImpl(MethodImplOptions.PreserveSig)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern int deflateReset(z_stream_s* strm);

  [DllImport("zlib1.dll")]
  [MethodImpl(MethodImplOptions.PreserveSig)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern int deflateParams(z_stream_s* strm, int level, int strategy);

  /// <summary>
  /// Gives an upper bound on the compressed size of sourceLen input bytes under this stream's
  /// current settings. An output buffer of that size lets a single deflate call with Z_FINISH
  /// complete.
  /// </summary>
  [DllImport("zlib1.dll")]
  [MethodImpl(MethodImplOptions.PreserveSig)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern uint deflateBound(z_stream_s* strm, uint sourceLen);

  [DllImport("zlib1.dll")]
  [MethodImpl(MethodImplOptions.PreserveSig)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern int deflatePrime(z_stream_s* strm, int bits, int value);

  [DllImport("zlib1.dll")]
  [MethodImpl(MethodImplOptions.PreserveSig)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern int inflateSetDictionary(z_stream_s* strm, byte* dictionary, uint dictLength);

  [DllImport("zlib1.dll")]
  [MethodImpl(MethodImplOptions.PreserveSig)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern int inflateSync(z_stream_s* strm);

  [DllImport("zlib1.dll")]
  [MethodImpl(MethodImplOptions.PreserveSig)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern int inflateCopy(z_stream_s* dest, z_stream_s* source);

  [DllImport("zlib1.dll")]
  [MethodImpl(MethodImplOptions.PreserveSig)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern int inflateReset(z_stream_s* strm);

  [DllImport("zlib1.dll")]
  [MethodImpl(MethodImplOptions.PreserveSig)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern int inflateBackEnd(z_stream_s* strm);

  [DllImport("zlib1.dll")]
  [MethodImpl(MethodImplOptions.PreserveSig)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern uint zlibCompileFlags();

  /// <summary>
  /// destLen is both input and output: on entry it holds the capacity of dest, and on return the
  /// number of bytes written. If dest is too small the result is Z_BUF_ERROR, and
  /// compressBound(sourceLen) gives a capacity that always suffices.
  /// </summary>
  [DllImport("zlib1.dll")]
  [MethodImpl(MethodImplOptions.PreserveSig)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern int compress(byte* dest, uint* destLen, byte* source, uint sourceLen);

  [DllImport("zlib1.dll")]
  [MethodImpl(MethodImplOptions.PreserveSig)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern int compress2(byte* dest, uint* destLen, byte* source, uint sourceLen, int level);

  /// <summary>
  /// Needs no unsafe modifier because it takes and returns only an integer.
  /// </summary>
  [DllImport("zlib1.dll")]
  [MethodImpl(MethodImplOptions.PreserveSig)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static extern uint compressBound(uint sourceLen);

  /// <summary>
  /// Unlike compress, the output size cannot be derived from the input, so the caller must know the
  /// original length and pass it as the capacity in destLen.
  /// </summary>
  [DllImport("zlib1.dll")]
  [MethodImpl(MethodImplOptions.PreserveSig)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern int uncompress(byte* dest, uint* destLen, byte* source, uint sourceLen);

  /// <summary>
  /// Computes a running checksum: pass the previous result to continue over the next buffer. A null
  /// buf returns the starting value, which is 1 for adler32.
  /// </summary>
  [DllImport("zlib1.dll")]
  [MethodImpl(MethodImplOptions.PreserveSig)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern uint adler32(uint adler, byte* buf, uint len);

  /// <summary>
  /// Chains like adler32 but starts from 0: crc32(crc32(0, a, 3), b, 5) equals the CRC of the 8
  /// bytes of a followed by b. This lets a CRC be built chunk by chunk, as a ZIP entry's CRC-32 is.
  /// </summary>
  [DllImport("zlib1.dll")]
  [MethodImpl(MethodImplOptions.PreserveSig)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern uint crc32(uint crc, byte* buf, uint len);

  /// <summary>
  /// version and stream_size let zlib check that the caller matches its header and z_stream_s
  /// layout, and a mismatch returns Z_VERSION_ERROR instead of corrupting memory. Passing
  /// zlibVersion() and sizeof(z_stream_s) satisfies both checks.
  /// </summary>
  [DllImport("zlib1.dll")]
  [MethodImpl(MethodImplOptions.PreserveSig)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern int deflateInit_(z_stream_s* strm, int level, sbyte* version, int stream_size);

  [DllImport("zlib1.dll")]
  [MethodImpl(MethodImplOptions.PreserveSig)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern int inflateInit_(z_stream_s* strm, sbyte* version, int stream_size);

  /// <summary>
  /// windowBits picks the framing. 9 to 15 gives the zlib wrapper with that log2 window size,
  /// negative values give raw deflate with no header or checksum as ZIP entries use, and adding 16
  /// gives gzip.
  /// </summary>
  [DllImport("zlib1.dll")]
  [MethodImpl(MethodImplOptions.PreserveSig)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern int deflateInit2_(z_stream_s* strm, int level, int method, int windowBits, int memLevel, int strategy, sbyte* version, int stream_size);

  /// <summary>
  /// For inflate, windowBits 0 takes the window size from the zlib header, and adding 32 detects
  /// zlib or gzip framing automatically.
  /// </summary>
  [DllImport("zlib1.dll")]
  [MethodImpl(MethodImplOptions.PreserveSig)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern int inflateInit2_(z_stream_s* strm, int windowBits, sbyte* version, int stream_size);

  /// <summary>
  /// window must point to a buffer of 1 &lt;&lt; windowBits bytes that stays valid until
  /// inflateBackEnd; for windowBits 15 that is 32768 bytes.
  /// </summary>
  [DllImport("zlib1.dll")]
  [MethodImpl(MethodImplOptions.PreserveSig)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern int inflateBackInit_(z_stream_s* strm, int windowBits, byte* window, sbyte* version, int stream_size);

  /// <summary>
  /// Maps a zlib return code to a static message string whose pointer must not be freed.
  /// </summary>
  [DllImport("zlib1.dll")]
  [MethodImpl(MethodImplOptions.PreserveSig)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern sbyte* zError(int err);
}

namespace MivoTix.Compression
{
  /// <summary>
  /// Private constructor prevents instances; the messages come from the resource file RS.resx
  /// embedded in the library.
  /// </summary>
  internal sealed class RS
  {
    /// <summary>
    /// The base name must equal the namespace-qualified name of the embedded RS resources, or
    /// lookups throw MissingManifestResourceException. Lookups use the current UI culture.
    /// </summary>
    private static readonly System.Resources.ResourceManager _resources =
      new System.Resources.ResourceManager("MivoTix.Compression.RS", typeof(RS).Assembly);

    private RS()
    {
    }

    /// <summary>
    /// Returns the named message, or null for an unknown name.
    /// </summary>
    internal static string GetResourceString(string name)
    {
      return _resources.GetString(name);
    }
  }

  public sealed class ZLib
  {
    private ZLib()
    {
    }

    /// <summary>
    /// Each read converts zlib's null-terminated version bytes into a new managed string using the
    /// system default ANSI code page.
    /// </summary>
    public static unsafe string Version
    {
      get { return new string(NativeMethods.zlibVersion()); }
    }

    internal static unsafe sbyte* zlibVersion()
    {
      return NativeMethods.zlibVersion();
    }

    /// <summary>
    /// Compresses from next_in into next_out and advances both pointers and the avail counters.
    /// Callers repeat the call whenever the output space runs out.
    /// </summary>
    internal static unsafe int deflate(z_stream_s* stream, int flush)
    {
      return NativeMethods.deflate(stream, flush);
    }

    /// <summary>
    /// Frees the state allocated by the init call, and the stream cannot be used again until it is
    /// initialized anew.
    /// </summary>
    internal static unsafe int deflateEnd(z_stream_s* stream)
    {
      return NativeMethods.deflateEnd(stream);
    }

    internal static unsafe int inflate(z_stream_s* stream, int flush)
    {
      return NativeMethods.inflate(stream, flush);
    }

    internal static unsafe int inflateEnd(z_stream_s* stream)
    {
      return NativeMethods.inflateEnd(stream);
    }

    internal static unsafe int deflateSetDictionary(z_stream_s* stream, byte* dictionary, uint dictLength)
    {
      return NativeMethods.deflateSetDictionary(stream, dictionary, dictLength);
    }

    internal static unsafe int deflateCopy(z_stream_s* dest, z_stream_s* source)
    {
      return NativeMethods.deflateCopy(dest, source);
    }

    /// <summary>
    /// Returns the stream to its freshly initialized state while keeping its allocated memory and
    /// settings. This avoids the reallocation of deflateEnd followed by a new init.
    /// </summary>
    internal static unsafe int deflateReset(z_stream_s* stream)
    {
      return NativeMethods.deflateReset(stream);
    }

    internal static unsafe int deflateParams(z_stream_s* stream, int level, int strategy)
    {
      return NativeMethods.deflateParams(stream, level, strategy);
    }

    internal static unsafe uint deflateBound(z_stream_s* stream, uint sourceLen)
    {
      return NativeMethods.deflateBound(stream, sourceLen);
    }

    internal static unsafe int deflatePrime(z_stream_s* stream, int bits, int value)
    {
      return NativeMethods.deflatePrime(stream, bits, value);
    }

    /// <summary>
    /// Used after inflate returns Z_NEED_DICT. The dictionary must be the same bytes that were
    /// given to deflateSetDictionary when compressing.
    /// </summary>
    internal static unsafe int inflateSetDictionary(z_stream_s* stream, byte* dictionary, uint dictLength)
    {
      return NativeMethods.inflateSetDictionary(stream, dictionary, dictLength);
    }

    internal static unsafe int inflateSync(z_stream_s* stream)
    {
      return NativeMethods.inflateSync(stream);
    }

    internal static unsafe int inflateCopy(z_stream_s* dest, z_stream_s* source)
    {
      return NativeMethods.inflateCopy(dest, source);
    }

    internal static unsafe int inflateReset(z_stream_s* stream)
    {
      return NativeMethods.inflateReset(stream);
    }

    internal static unsafe int inflateBackEnd(z_stream_s* stream)
    {
      return NativeMethods.inflateBackEnd(stream);
    }

    internal static uint zlibCompileFlags()
    {
      return NativeMethods.zlibCompileFlags();
    }

    internal static unsafe int compress(byte* dest, uint* destLen, byte* source, uint sourceLen)
    {
      return NativeMethods.compress(dest, destLen, source, sourceLen);
    }

    internal static unsafe int compress2(byte* dest, uint* destLen, byte* source, uint sourceLen, int level)
    {
      return NativeMethods.compress2(dest, destLen, source, sourceLen, level);
    }

    internal static uint compressBound(uint sourceLen)
    {
      return NativeMethods.compressBound(sourceLen);
    }

    internal static unsafe int uncompress(byte* dest, uint* destLen, byte* source, uint sourceLen)
    {
      return NativeMethods.uncompress(dest, destLen, source, sourceLen);
    }

    internal static unsafe uint adler32(uint adler, byte* buf, uint len)
    {
      return NativeMethods.adler32(adler, buf, len);
    }

    internal static unsafe uint crc32(uint crc, byte* buf, uint len)
    {
      return NativeMethods.crc32(crc, buf, len);
    }

    internal static unsafe int deflateInit_(z_stream_s* stream, int level, sbyte* version, int stream_size)
    {
      return NativeMethods.deflateInit_(stream, level, version, stream_size);
    }

    internal static unsafe int inflateInit_(z_stream_s* stream, sbyte* version, int stream_size)
    {
      return NativeMethods.inflateInit_(stream, version, stream_size);
    }

    internal static unsafe int deflateInit2_(z_stream_s* stream, int level, int method, int windowBits, int memLevel, int strategy, sbyte* version, int stream_size)
    {
      return NativeMethods.deflateInit2_(stream, level, method, windowBits, memLevel, strategy, version, stream_size);
    }

    internal static unsafe int inflateInit2_(z_stream_s* stream, int windowBits, sbyte* version, int stream_size)
    {
      return NativeMethods.inflateInit2_(stream, windowBits, version, stream_size);
    }

    internal static unsafe int inflateBackInit_(z_stream_s* stream, int windowBits, byte* window, sbyte* version, int stream_size)
    {
      return NativeMethods.inflateBackInit_(stream, windowBits, window, version, stream_size);
    }

    internal static unsafe sbyte* zError(int err)
    {
      return NativeMethods.zError(err);
    }
  }
}
