/*
 * Gives zlib-shaped alloc and free callbacks backed by the Windows process heap, and both ignore
 * the opaque argument.
 */
using System.Runtime.InteropServices;
using System.Security;

internal static partial class NativeMethods
{
  [DllImport("kernel32", SetLastError = true)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern void* HeapAlloc(void* hHeap, uint dwFlags, uint dwBytes);

  [DllImport("kernel32", SetLastError = true)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern void* GetProcessHeap();

  [DllImport("kernel32", SetLastError = true)]
  [SecurityCritical]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern int HeapFree(void* hHeap, uint dwFlags, void * lpMem);

  public static unsafe void * zcalloc(void* opaque, uint items, uint size)
  {
    // HeapAlloc with flags 0 leaves the memory unzeroed and returns null on failure. In unchecked
    // arithmetic, items*size wraps past uint.MaxValue; for example, 4 items of 16 bytes request 64
    // bytes.
    return NativeMethods.HeapAlloc(NativeMethods.GetProcessHeap(), 0, items*size);
  }

  public static unsafe void zcfree(void* opaque, void* ptr)
  {
    NativeMethods.HeapFree(NativeMethods.GetProcessHeap(), 0, ptr);
  }
}
