using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal static partial class NativeMethods
{
  /// <summary>
  /// Off Windows the DllImport name "zlib1.dll" is resolved to the system's zlib; on Windows
  /// IntPtr.Zero keeps the default lookup.
  /// </summary>
  [ModuleInitializer]
  internal static void RegisterZlibResolver()
  {
    NativeLibrary.SetDllImportResolver(typeof(NativeMethods).Assembly, ResolveZlib);
  }

  private static IntPtr ResolveZlib(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
  {
    if (libraryName == "zlib1.dll" && !OperatingSystem.IsWindows())
      return NativeLibrary.Load("libz.so.1");
    return IntPtr.Zero;
  }
}
