/*
 * Checks licence signatures and protects stored settings. RsaVerify decodes a Base32 signature,
 * requires exactly 256 bytes and verifies it as RSA with SHA-256 over the UTF-8 payload, using the
 * embedded public key. ProtectString and UnprotectString round-trip text through DPAPI for the
 * current Windows user with fixed extra entropy, exchanging Base64 with storage. All of them
 * report failure as false or null instead of throwing.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Net.Http;
using System.Windows.Forms;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// ============ 口令验签 + 本地配置加密 ============
internal static class Sec
{
    // 服务器公钥（验签用）
    public const string RsaPublicXml = "<RSAKeyValue><Modulus>0z3F166qHZXzpnIpmTuI3ZRFDBvxr0qjDfkPtARt+G0z6ncNa+nWmbF4P9vinvgtb993nQnGc080Xy4l2LG0YWjdNkIhUAIEq4DCKajJ/OoP3A+R+mGbX2WIlNQUuym/huNkrsxXx9GVuo3JzAVfQS3QNLfDV+iy1gHd2x5ztHrHzgVrBaY7gr5U4EAqGzk0FU/6c1dPbuApoycoZqdUKxK9rxOWh+icP+0XX3X/Zi01qqgnlmsrywkn7m1mJJqPpclHCK8m1zPDK5AIDpxzq/PP+yOUq+r+uKliQ1j51GQMXWXPzjh8jy7JvEG3Pbm7LUGLVTZ+9tU9vUV2c6V+KQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    public static bool RsaVerify(string payload, string sigB32)
    {
        try
        {
            byte[] sig = B32Decode(sigB32);
            // Bad Base32 characters and a wrong length are both rejected before the key is loaded.
            if (sig == null || sig.Length != 256) return false; // 2048位=256字节
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(); // 纯公钥验签
            try
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(RsaPublicXml);
                return rsa.VerifyData(Encoding.UTF8.GetBytes(payload),
                    CryptoConfig.MapNameToOID("SHA256"), sig);
            }
            finally { rsa.Dispose(); } // 释放 CSP 句柄
        }
        catch { return false; }
    }

    // Base32(RFC4648,A-Z2-7) 解码；非法字符返回 null
    public static byte[] B32Decode(string s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        s = s.Trim().ToUpperInvariant();
        const string alph = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        // Each character adds 5 bits and a byte is written whenever 8 are pending; two characters
        // give 10 bits, one byte and 2 leftover bits.
        int buffer = 0, bitsLeft = 0;
        using (MemoryStream ms = new MemoryStream())
        {
            foreach (char c in s)
            {
                int idx = alph.IndexOf(c);
                // Padding '=' and inner spaces are not in the alphabet, so they make the whole
                // decode fail.
                if (idx < 0) return null;
                buffer = (buffer << 5) | idx;
                bitsLeft += 5;
                if (bitsLeft >= 8)
                {
                    bitsLeft -= 8;
                    ms.WriteByte((byte)(buffer >> bitsLeft));
                }
            }
            // Leftover bits under 8 are dropped, so 410 characters yield exactly 256 bytes.
            return ms.ToArray();
        }
    }

    // Windows DPAPI 附加熵（CurrentUser 范围，换用户/换机解密失败）
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("AuroraPC28.account.cfg.v1");

    // 敏感配置落地磁盘前用 DPAPI 用户级加密；失败返回 null
    public static string ProtectString(string plain)
    {
        try
        {
            // Null is encrypted as empty text, so it reads back as an empty string.
            byte[] data = Encoding.UTF8.GetBytes(plain ?? "");
            byte[] enc = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(enc);
        }
        catch { return null; }
    }
    public static string UnprotectString(string b64)
    {
        try
        {
            // Bad Base64, data from another user or machine, and null input all return null.
            byte[] enc = Convert.FromBase64String(b64);
            byte[] dec = ProtectedData.Unprotect(enc, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(dec);
        }
        catch { return null; }
    }
}

// ============ 浏览器加固（盘内查看等内嵌页面） ============
internal static class WvSec
{
    // 与主界面 OnLoad 一致：关开发者工具、状态栏、右键菜单、自动填充、密码保存、双指缩放
    public static void HardenBrowser(CoreWebView2Settings s)
    {
        s.AreDevToolsEnabled = false;
        s.IsStatusBarEnabled = false;
        s.AreDefaultContextMenusEnabled = false;
        s.IsGeneralAutofillEnabled = false;
        s.IsPasswordAutosaveEnabled = false;
        s.IsPinchZoomEnabled = false;
    }
}
