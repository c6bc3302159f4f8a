/*
 * Loads the bundled libmpv library and exposes its C functions through P/Invoke. MpvNative's
 * static constructor installs a resolver, so every import of libmpv-2.dll is served by
 * MpvLibraryLoader. The loader loads the Vulkan loader and then libmpv from the application
 * directory once, under a lock, and keeps both handles for the life of the process. A failed load
 * becomes a DllNotFoundException whose message carries the Windows error code.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace PelleNor.Playback;

internal static class MpvLibraryLoader
{
    /// <summary>
    /// Guards both handles, so concurrent first calls load the libraries only once.
    /// </summary>
    private static readonly object Gate = new();
    private static nint _module;
    /// <summary>
    /// Loaded first so that libmpv's import of vulkan-1.dll can bind to the copy beside the
    /// application.
    /// </summary>
    private static nint _vulkan;
    [DllImport("kernel32.dll", EntryPoint = "LoadLibraryExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint LoadLibraryEx(string fileName, nint file, uint flags);

    internal static nint Load()
    {
        lock (Gate)
        {
            // A failed load throws before _module is set, so the next call tries again.
            if (_module != 0)
                return _module;
            _vulkan = LoadFile("vulkan-1.dll");
            _module = LoadFile("libmpv-2.dll");
            return _module;
        }
    }

    private static nint LoadFile(string name)
    {
        // Always an absolute path in the application directory, never a search by bare name.
        var path = Path.Combine(AppContext.BaseDirectory, name);
        if (!File.Exists(path))
            throw new DllNotFoundException($"安装文件缺失：{name}。请检查更新或重新安装完整客户端。");
        const uint SearchDllLoadDirectory = 0x100;
        const uint SearchSystem32 = 0x800;
        // The flags limit dependency search to the DLL's own folder and System32, leaving out the
        // current directory and PATH.
        var module = LoadLibraryEx(path, 0, SearchDllLoadDirectory | SearchSystem32);
        if (module != 0)
            return module;
        // A native dependency fault otherwise materializes as a generic
        // DllNotFoundException during first playback. Preserve the Windows
        // loader error so support can distinguish architecture, corruption,
        // and missing-entry-point cases.
        var code = Marshal.GetLastWin32Error();
        // Known loader codes get fixed explanations; any other code falls back to the system's
        // message text.
        var reason = code switch
        {
            126 => "文件存在，但它的系统依赖未能加载",
            193 => "文件损坏或架构不匹配（需要 x64）",
            127 => "系统组件缺少所需入口点，请检查 Windows 更新",
            1114 => "动态库初始化失败",
            _ => new System.ComponentModel.Win32Exception(code).Message
        };
        throw new DllNotFoundException($"无法加载 {name}：{reason}（Windows 错误 {code}）。请保留此错误信息联系支持。");
    }
}

internal static class MpvNative
{
    private const string Library = "libmpv-2.dll";

    /// <summary>
    /// Runs on first use of MpvNative; returning 0 for other library names leaves them to default
    /// probing.
    /// </summary>
    static MpvNative() =>
        NativeLibrary.SetDllImportResolver(typeof(MpvNative).Assembly, (name, _, _) =>
            name == Library ? MpvLibraryLoader.Load() : 0);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint mpv_create();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mpv_set_option_string(
        nint context, [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mpv_initialize(nint context);

    /// <summary>
    /// arguments points to a null-terminated array of UTF-8 strings, as libmpv's command API
    /// expects.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mpv_command(nint context, nint arguments);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mpv_get_property(
        nint context, [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        MpvFormat format, ref double value);

    /// <summary>
    /// Same native function as above, bound with an int reference for flag-format properties.
    /// </summary>
    [DllImport(Library, EntryPoint = "mpv_get_property", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mpv_get_property_flag(
        nint context, [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        MpvFormat format, ref int value);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mpv_set_property(
        nint context, [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        MpvFormat format, ref double value);

    [DllImport(Library, EntryPoint = "mpv_set_property", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mpv_set_property_flag(
        nint context, [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        MpvFormat format, ref int value);

    /// <summary>
    /// The returned string is owned by libmpv and must be released with mpv_free.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint mpv_get_property_string(
        nint context, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mpv_free(nint data);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint mpv_error_string(int error);

    /// <summary>
    /// Shuts down the player and frees the context; the handle must not be used afterwards.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mpv_terminate_destroy(nint context);
}
