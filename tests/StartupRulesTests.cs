using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

/// <summary>The rules that start-up and the login window rest on. No key here can pass: every one is refused.</summary>
public class StartupRulesTests
{
    [Theory]
    [InlineData("JND28-20991231-ABCD-0123456789")]      // date key, wrong HMAC signature
    [InlineData("JND28-H72-ABCD-0123456789")]           // hour key, wrong HMAC signature
    [InlineData("JND28-H0-ABCD-0123456789")]            // hour out of range: refused as well
    [InlineData("JND28V2-20991231-ABCD-AAAAAAAA")]      // RSA key whose signature is too short
    [InlineData("JND28-20991231-ABC-0123456789")]       // third part under four characters
    [InlineData("JND28-20991231-ABCD")]                 // three parts
    [InlineData("XYZ-20991231-ABCD-0123456789")]        // unknown prefix
    [InlineData("  ")]
    public void LicParse_RefusesEveryKeyWithoutAValidSignatureOrShape(string key)
    {
        int kind, hours; DateTime d;
        Assert.False(Lic.Parse(key, out kind, out d, out hours));
        Assert.Equal(0, kind);
        DateTime exp;
        Assert.False(Lic.Validate(key, out exp));
    }

    [Fact]
    public void LicDateExpTs_IsTheLastMillisecondOfTheDayInUtc8()
    {
        long ts = Lic.DateExpTs(new DateTime(2026, 12, 15, 9, 30, 0));
        Assert.Equal(new DateTimeOffset(2026, 12, 15, 15, 59, 59, 999, TimeSpan.Zero).ToUnixTimeMilliseconds(), ts);
    }

    [Fact]
    public void B32Decode_AndRsaVerifyRefusing()
    {
        Assert.Equal("foobar", Encoding.ASCII.GetString(Sec.B32Decode("mzxw6ytboi")));
        Assert.Null(Sec.B32Decode("MZXW6==="));       // padding is not in the alphabet
        Assert.Null(Sec.B32Decode("MZ1W6"));
        Assert.Equal(256, Sec.B32Decode(new string('A', 410)).Length);
        Assert.False(Sec.RsaVerify("AuroraPC28-UPDATE:00", new string('A', 410)));   // right length, wrong signature
        Assert.False(Sec.RsaVerify("AuroraPC28-UPDATE:00", "ABCDEFGH"));             // wrong length
        Assert.False(Sec.RsaVerify("x", null));
    }

    [Fact]
    public void ProtectString_RoundTrips_AndForeignTextIsRefused()
    {
        string enc = Sec.ProtectString("密码 pass123");
        Assert.NotNull(enc);
        Assert.DoesNotContain("pass123", Encoding.UTF8.GetString(Convert.FromBase64String(enc)));
        Assert.Equal("密码 pass123", Sec.UnprotectString(enc));
        Assert.Equal("", Sec.UnprotectString(Sec.ProtectString(null)));
        Assert.Null(Sec.UnprotectString(Convert.ToBase64String(Encoding.UTF8.GetBytes("pass123"))));
        Assert.Null(Sec.UnprotectString("not base64!"));
    }

    [Fact]
    public void CloudApi_FieldOkNumEscape()
    {
        string j = "{\"ok\":true,\"session\":\"s1\",\"expTs\":1797000000000,\"neg\":-5,\"error\":\"账号\"}";
        Assert.Equal("s1", CloudApi.Field(j, "session"));
        Assert.Null(CloudApi.Field(j, "missing"));
        Assert.Null(CloudApi.Field("{\"session\": \"s1\"}", "session"));   // a space after the colon does not match
        Assert.True(CloudApi.Ok(j));
        Assert.False(CloudApi.Ok("{\"ok\": true}"));
        Assert.False(CloudApi.Ok(null));
        Assert.Equal(1797000000000L, CloudApi.Num(j, "expTs"));
        Assert.Equal(-5, CloudApi.Num(j, "neg"));
        Assert.Equal(0, CloudApi.Num(j, "session"));
        Assert.Equal("a\\\"b\\\\c\\n\\t\\u0001", CloudApi.Escape("a\"b\\c\n\t\u0001"));
        Assert.Equal("", CloudApi.Escape(null));
    }

    [Fact]
    public void UiFix_PushesOverlappingControlsApartWithinARow()
    {
        using (var f = new Form { ClientSize = new System.Drawing.Size(200, 100) })
        {
            var a = new Button { Left = 10, Top = 10, Width = 100 };
            var b = new Button { Left = 100, Top = 15, Width = 100 };   // same row (within 10 px), overlapping
            var c = new Button { Left = 20, Top = 40, Width = 50 };     // next row, untouched
            var t = new TextBox { Left = 10, Top = 70 };
            var n = new NumericUpDown { Left = 120, Top = 70, Width = 60 };
            f.Controls.AddRange(new Control[] { a, b, c, t, n });
            var inner = n.Controls.OfType<TextBox>().Single();
            var innerBorder = inner.BorderStyle;
            UiFix.Apply(f);
            Assert.Equal(BorderStyle.FixedSingle, t.BorderStyle);
            Assert.Equal(BorderStyle.FixedSingle, n.BorderStyle);
            Assert.Equal(innerBorder, inner.BorderStyle);   // the up-down's own edit box keeps its border
            f.Show();
            Assert.Equal(114, b.Left);
            Assert.Equal(82, b.Width);     // narrowed to stay inside the 200 px client area
            Assert.Equal(10, a.Left);
            Assert.Equal(20, c.Left);
        }
    }

    [Fact]
    public void CloseOpt_SavesAndLoadsOnlyTheTwoChoices()
    {
        CloseOpt.Save("tray");
        Assert.Equal("tray", CloseOpt.Load());
        CloseOpt.Save(" exit \r\n");
        Assert.Equal("exit", CloseOpt.Load());
        CloseOpt.Save("minimize");
        Assert.Equal("", CloseOpt.Load());
        System.IO.File.Delete(System.IO.Path.Combine(Cfg.BaseDir, "closeopt.txt"));
        Assert.Equal("", CloseOpt.Load());
    }
}
