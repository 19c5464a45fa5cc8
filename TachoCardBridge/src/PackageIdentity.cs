using System.Runtime.InteropServices;
using System.Text;

namespace TachoCardBridge;

/// <summary>
/// Whether this process is running under a package identity, and if so its full name.
/// </summary>
public static class PackageIdentity
{
    private const int AppModelErrorNoPackage = 15700;
    private const int ErrorInsufficientBuffer = 122;

    private static readonly Lazy<string?> _fullName = new(Resolve, isThreadSafe: true);

    /// <summary>The package full name; <c>null</c> = unpackaged.</summary>
    public static string? FullName => _fullName.Value;

    public static bool IsPackaged => FullName != null;

    private static string? Resolve()
    {
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            var length = 0;
            // The first call passes no buffer to learn the length, which counts the terminating
            // null.
            var rc = GetCurrentPackageFullName(ref length, null);
            // 15700 means the process has no package identity, the normal unpackaged case.
            if (rc == AppModelErrorNoPackage)
                return null;
            // Any result other than insufficient buffer on the sizing call, or a length that is
            // not positive, is treated as unpackaged.
            if (rc != ErrorInsufficientBuffer || length <= 0)
                return null;
            var sb = new StringBuilder(length);
            rc = GetCurrentPackageFullName(ref length, sb);
            return rc == 0 ? sb.ToString() : null;
        }
        catch (Exception)
        {
            // A missing entry point on an older Windows, or any other failure, is also treated as
            // unpackaged.
            return null;
        }
    }

    /// <summary>kernel32.dll, Windows 8 and later. Returns AppModelError values (0 = success).</summary>
    [DllImport("kernel32.dll", SetLastError = false, ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder? packageFullName);
}
