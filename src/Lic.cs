/*
 * Checks subscription keys made of four dash-separated parts: a prefix, a period, a field and a
 * signature. The signature is checked either with RSA through Sec or with a truncated HMAC-SHA256,
 * and the period is then read as an expiry date or as an hour count. Validate accepts only date
 * keys that have not passed yet. DateExpTs turns such a date into the millisecond timestamp used
 * for expiry checks.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;

internal static class Lic
{
    public const string SECRET = "REPLACE_WITH_LICENSE_SECRET";

    public static string Sign(string payload)
    {
        using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(SECRET)))
        {
            var b = h.ComputeHash(Encoding.UTF8.GetBytes(payload));
            var sb = new StringBuilder();
            // Only the first 5 hash bytes are kept, which gives a 10-character lowercase hex
            // signature.
            for (int i = 0; i < 5; i++) sb.Append(b[i].ToString("x2"));
            return sb.ToString();
        }
    }

    /// kind=1 日卡 / kind=2 小时卡；失败返回 false
    public static bool Parse(string key, out int kind, out DateTime dateExp, out int hours)
    {
        kind = 0; dateExp = DateTime.MinValue; hours = 0;
        if (string.IsNullOrWhiteSpace(key)) return false;
        var parts = key.Trim().Split('-');
        // The third part must be at least four characters long, whatever the prefix.
        if (parts.Length != 4 || parts[2].Length < 4) return false;
        if (parts[0] == "JND28V2")
        {
            if (!Sec.RsaVerify("JND28V2-" + parts[1] + "-" + parts[2], parts[3])) return false;
        }
        else if (parts[0] == "JND28")
        {
            // The computed signature is lowercase hex, so the supplied one is lowercased before
            // the ordinal compare.
            if (!string.Equals(Sign("JND28-" + parts[1] + "-" + parts[2]), parts[3].ToLowerInvariant(), StringComparison.Ordinal)) return false;
        }
        else return false;
        DateTime d;
        if (DateTime.TryParseExact(parts[1], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
        {
            kind = 1; dateExp = d; return true;  // 有效性由调用方决定
        }
        int h;
        // Hour keys look like "H72": an H followed by digits only, since NumberStyles.None rejects
        // signs and spaces, in the range 1 to 87600.
        if (parts[1].Length >= 2 && parts[1][0] == 'H' && int.TryParse(parts[1].Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out h) && h > 0 && h <= 87600)
        {
            kind = 2; hours = h; return true;
        }
        return false;
    }

    /// 日卡到期时间戳 = 到期日当天 23:59:59 (UTC+8)
    public static long DateExpTs(DateTime dateExp)
    {
        // Adding one day and removing one tick gives the last tick of the expiry day.
        var dt = dateExp.Date.AddDays(1).AddTicks(-1); // unspecified，按 UTC+8 解释
        return new DateTimeOffset(dt, TimeSpan.FromHours(8)).ToUnixTimeMilliseconds();
    }

    /// 日卡且未过期才有效
    public static bool Validate(string key, out DateTime exp)
    {
        int k, h;
        if (!Parse(key, out k, out exp, out h) || k != 1) { exp = DateTime.MinValue; return false; }
        // This compares against the local machine's date, not against UTC+8.
        return exp >= DateTime.Today;
    }
}
