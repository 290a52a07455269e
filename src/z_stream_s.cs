using System.Runtime.InteropServices;

/// <summary>
/// The native z_stream layout. zlib's uLong is CULong, 8 bytes on 64-bit Linux and 4 on Windows, so
/// sizeof(z_stream_s) matches the size the init calls check.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct z_stream_s
{
  public byte* next_in;
  public uint avail_in;
  public CULong total_in;
  public byte* next_out;
  public uint avail_out;
  public CULong total_out;
  public sbyte* msg;
  public void* state;
  public void* zalloc;
  public void* zfree;
  public void* opaque;
  public int data_type;
  public CULong adler;
  public CULong reserved;
}
