using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Shared;

public static class Support
{
    /// <summary>
    /// The password hash that AppUser.PasswordHash stores: SHA-256 of the UTF-8 password, as hex.
    /// </summary>
    public static string GetHash(string text)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>
    /// Uses default options, so names are matched case-sensitively and both sides must use the same
    /// casing.
    /// </summary>
    public static string Serialize(object value)
    {
        return JsonSerializer.Serialize(value);
    }

    /// <summary>
    /// A JSON null yields null despite the non-null return type.
    /// </summary>
    public static T Deserialize<T>(string json)
    {
        return JsonSerializer.Deserialize<T>(json)!;
    }

    /// <summary>
    /// A UTF-8 copy of the string for ServerNativeCalls; IntPtr.Zero for null.
    /// </summary>
    public static IntPtr GetPointer(this string? text)
    {
        // The caller owns this block and must free it with Marshal.FreeCoTaskMem.
        return Marshal.StringToCoTaskMemUTF8(text);
    }

    /// <summary>
    /// The UTF-8 string that ServerNativeCalls answers; null for IntPtr.Zero.
    /// </summary>
    public static string? GetString(this IntPtr pointer)
    {
        return Marshal.PtrToStringUTF8(pointer);
    }
}
