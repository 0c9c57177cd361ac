using System.Runtime.InteropServices;

namespace Fenvavik.Platform;

/// <summary>
/// Gives one window its own taskbar button.
/// </summary>
/// <remarks>
/// Grouping is driven by the window's AppUserModelID, and the
/// process-wide ID (<see cref="AppIdentity"/>) is inherited by every
/// window the process creates.
///
/// The window itself is the would-be group leader: the button takes
/// its icon, its name, and its relaunch action from its own
/// properties, so stamping those applies to whichever ID groups it.
/// </remarks>
public static class TaskbarIdentity
{
    /// <summary>
    /// Stamps the app ID, icon, relaunch command and display name on one window. A zero handle or
    /// an unknown process path returns without writing anything, and every failure is swallowed.
    /// </summary>
    public static void Apply(nint hwnd, string displayName)
    {
        try
        {
            // Without the process path, neither the icon resource nor the relaunch command can be
            // formed.
            var exe = Environment.ProcessPath;
            if (hwnd == IntPtr.Zero || exe is null) return;

            var iid = ShellProperties.PropertyStoreIid;
            // Any nonzero HRESULT, S_FALSE included, leaves the window untouched.
            if (ShellProperties.SHGetPropertyStoreForWindow(hwnd, in iid, out var store) != 0)
                return;

            // The ID is read back from the process rather than taken from AppIdentity.Id. Without
            // a prior Claim it is null, the ID is left unset and the window inherits.
            var id = ShellProperties.ProcessAppId();
            if (id is not null)
                ShellProperties.SetString(store, ShellProperties.AppUserModelId, id);
            // ",0" names the first icon resource in the executable.
            ShellProperties.SetString(store, ShellProperties.RelaunchIconResource, exe + ",0");
            // The command is split on whitespace: an unquoted path
            // with a space in it leaves the button unable to start
            // the app at all.
            ShellProperties.SetString(store, ShellProperties.RelaunchCommand, "\"" + exe + "\"");
            ShellProperties.SetString(store, ShellProperties.RelaunchDisplayNameResource, displayName);

            // The values are only set in the store until Commit.
            store.Commit();
            // Drops the COM reference now rather than leaving it to finalization.
            Marshal.FinalReleaseComObject(store);
        }
        catch
        {
            // The button simply falls back to inheriting; cosmetic.
        }
    }
}

/// <summary>
/// The handful of IPropertyStore members this needs, declared by hand
/// because <c>Microsoft.WindowsAPICodePack</c> (the usual borrow for
/// <c>IShellProperties</c>) has been unmaintained since 2017.
/// </summary>
internal static class ShellProperties
{
    /// <summary>
    /// The only variant type this code writes or reads.
    /// </summary>
    internal const ushort VT_LPWSTR = 31;

    [DllImport("shell32.dll", SetLastError = false)]
    internal static extern int SHGetPropertyStoreForWindow(
        nint hwnd, in Guid riid, out IPropertyStore store);

    [DllImport("ole32.dll", SetLastError = false)]
    private static extern int PropVariantClear(ref PropVariant pvar);

    [DllImport("shell32.dll", SetLastError = false)]
    private static extern int GetCurrentProcessExplicitAppUserModelID(out nint appId);

    /// <summary>
    /// Must match the Guid on IPropertyStore below, or the cast of the returned store fails.
    /// </summary>
    internal static Guid PropertyStoreIid =>
        new("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99");

    /// <summary>
    /// Format ID of the AppUserModel property set; property IDs 2 to 5 below select members of it.
    /// </summary>
    private static readonly Guid AppUserModel =
        new("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3");

    internal static PropertyKey RelaunchCommand =>
        new() { FormatId = AppUserModel, PropertyId = 2 };
    internal static PropertyKey RelaunchIconResource =>
        new() { FormatId = AppUserModel, PropertyId = 3 };
    internal static PropertyKey RelaunchDisplayNameResource =>
        new() { FormatId = AppUserModel, PropertyId = 4 };
    internal static PropertyKey AppUserModelId =>
        new() { FormatId = AppUserModel, PropertyId = 5 };

    /// <summary>
    /// The explicit ID as Windows sees it, or <c>null</c> if the
    /// process carries none.
    /// </summary>
    internal static string? ProcessAppId()
    {
        // A failed HRESULT or a null pointer both mean no explicit ID.
        if (GetCurrentProcessExplicitAppUserModelID(out var p) != 0 || p == IntPtr.Zero)
            return null;
        // The string is allocated with CoTaskMem for the caller, so it is freed here even if the
        // copy throws.
        try { return Marshal.PtrToStringUni(p); }
        finally { Marshal.FreeCoTaskMem(p); }
    }

    internal static void SetString(IPropertyStore store, PropertyKey key, string value)
    {
        var variant = new PropVariant
        {
            vt = VT_LPWSTR,
            data = Marshal.StringToCoTaskMemUni(value),
        };
        // With vt set to VT_LPWSTR, PropVariantClear frees the CoTaskMem string allocated above,
        // whether SetValue succeeds or throws.
        try { store.SetValue(in key, in variant); }
        finally { PropVariantClear(ref variant); }
    }

    internal static string? GetString(IPropertyStore store, PropertyKey key)
    {
        var variant = new PropVariant();
        try
        {
            // A failed HRESULT arrives as an exception and becomes null through the catch.
            store.GetValue(in key, out variant);
            return variant.vt == VT_LPWSTR ? Marshal.PtrToStringUni(variant.data) : null;
        }
        catch
        {
            return null;
        }
        finally
        {
            // Frees any string the store allocated for the result. On a still-empty variant the
            // clear does nothing.
            PropVariantClear(ref variant);
        }
    }

    /// <summary>
    /// Members are called by slot, so their order must stay the vtable order. Because they return
    /// void, a failed HRESULT throws instead of being returned.
    /// </summary>
    [ComImport, Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPropertyStore
    {
        void GetCount(out uint count);
        void GetAt(uint index, out PropertyKey key);
        void GetValue(in PropertyKey key, out PropVariant value);
        void SetValue(in PropertyKey key, in PropVariant value);
        void Commit();
    }

    /// <summary>
    /// Same layout as <c>PROPVARIANT</c> (24 bytes on x64: besides
    /// the LPWSTR this puts on the wire, the other union arms need a
    /// pointer of slack).
    /// </summary>
    internal struct PropVariant
    {
        /// <summary>
        /// vt plus the three reserved words fill 8 bytes, which puts data at offset 8.
        /// </summary>
        public ushort vt;
        public ushort reserved1;
        public ushort reserved2;
        public ushort reserved3;
        public nint data;
        public nint data2;
    }

    internal struct PropertyKey
    {
        /// <summary>
        /// PROPERTYKEY layout: the 16-byte GUID followed by a 32-bit property ID.
        /// </summary>
        public Guid FormatId;
        public int PropertyId;
    }
}
