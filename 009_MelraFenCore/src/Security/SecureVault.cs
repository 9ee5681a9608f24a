/*
 * Converts credential strings to and from Base64 DPAPI blobs bound to the current Windows user.
 * Null or empty input gives an empty string, or false from IsEncrypted, and any decryption failure
 * is reported the same way instead of throwing.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace MelraFen.Core.Security;

/// <summary>
/// 자격증명 문자열을 DPAPI(CurrentUser) 로 보호한다.
/// </summary>
[SupportedOSPlatform("windows")]
public static class SecureVault
{
    public static string Encrypt(string? plainText)
    {
        if (string.IsNullOrEmpty(plainText)) return string.Empty;
        var data = Encoding.UTF8.GetBytes(plainText);
        var protectedBytes = ProtectedData.Protect(
            data, optionalEntropy: null, scope: DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    public static string Decrypt(string? cipherText)
    {
        if (string.IsNullOrEmpty(cipherText)) return string.Empty;
        try
        {
            var protectedBytes = Convert.FromBase64String(cipherText);
            var plain = ProtectedData.Unprotect(
                protectedBytes, optionalEntropy: null, scope: DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            // Bad Base64, a blob protected by another user account, or altered bytes all end here,
            // so callers cannot tell an unreadable value from an empty one.
            return string.Empty;
        }
    }

    /// <summary>DPAPI CurrentUser 로 풀리면 암호문으로 판정한다 (평문은 풀리지 않음).</summary>
    public static bool IsEncrypted(string? value)
    {
        if (string.IsNullOrEmpty(value)) return false;
        try
        {
            ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
