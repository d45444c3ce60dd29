/*
 * Binds Mapa3dClear, a cdecl entry point in the native Mapa3dNativeReader library, which is
 * searched for only in safe directories.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia;

internal static class NativeRender
{
    [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    [DllImport("Mapa3dNativeReader", CallingConvention = CallingConvention.Cdecl)]
    public static extern void Mapa3dClear();

}
