/*
 * Drives the account window tab by tab against local account and update services that the fixture
 * starts, and checks three things: each form rejects bad input before any request, refusals and
 * network failures reach the status label or a message box, and a saved account file prefills a
 * new window. The fixture points the program at those services through environment variables and
 * writes package files into the folder that the update service serves. Each test builds a fresh
 * AccountForm after wiping the base directory and the recorded boxes. Only the services and the
 * package folder carry over between tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>The account and update stand-ins, pointed at through the program's environment settings.</summary>
public class ServicesFixture : IDisposable
{
    /// <summary>
    /// The GUID makes the folder unique to this fixture instance, so leftovers from other runs
    /// never count as versions; Dispose deletes it recursively.
    /// </summary>
    public readonly string PackageDir = Path.Combine(Path.GetTempPath(), "jnd28-pk-" + Guid.NewGuid().ToString("N"));
    readonly Process _acc, _upd;
    /// <summary>
    /// Public because each test rebuilds the update address from this port, undoing the address
    /// that the update test points elsewhere.
    /// </summary>
    public readonly int UpdPort = Kit.FreePort();
    public ServicesFixture()
    {
        Directory.CreateDirectory(PackageDir);
        int accPort = Kit.FreePort();
        _acc = Kit.Stub("account/account_service.py", "--port " + accPort);
        _upd = Kit.Stub("update/update_service.py", "--port " + UpdPort + " --dir \"" + PackageDir + "\"");
        Environment.SetEnvironmentVariable("JND28_ACCOUNT_URL", "http://127.0.0.1:" + accPort + "/api/account");
        Environment.SetEnvironmentVariable("JND28_ROLLBACK_URL", "http://127.0.0.1:" + UpdPort + "/api/rollback");
    }
    /// <summary>
    /// Writes a zero-filled file whose name carries the version; the update and rollback tests
    /// expect such packages to fail the signature check.
    /// </summary>
    public void Package(string version) { File.WriteAllBytes(Path.Combine(PackageDir, "JND28Tool-" + version + ".exe"), new byte[150000]); }
    public void Dispose() { Kit.Stop(_acc); Kit.Stop(_upd); Directory.Delete(PackageDir, true); }
}

public class AccountFormTests : IClassFixture<ServicesFixture>, IDisposable
{
    readonly ServicesFixture _svc;
    readonly AccountForm _f;

    public AccountFormTests(ServicesFixture svc)
    {
        _svc = svc;
        Environment.SetEnvironmentVariable("JND28_UPDATE_URL", "http://127.0.0.1:" + svc.UpdPort + "/update/version.json");
        // Needed so that continuations of awaits in the form's async handlers are posted through
        // the WinForms message loop of the test thread.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // Wiping saved files, closing leftover boxes and clearing the recorded box texts makes the
        // status, file and box assertions see only this test's effects.
        Kit.CleanBaseDir();
        Kit.CloseBoxes();
        lock (Kit.Boxes) Kit.Boxes.Clear();
        _f = new AccountForm("");
        _f.Show();
    }
    public void Dispose() { _f.Dispose(); }

    string Status => Kit.Get<Label>(_f, "_status").Text;
    void Type(string box, string text) { Kit.Get<TextBox>(_f, box).Text = text; }
    /// <summary>
    /// Selecting the tab first matters because Find searches only the selected page, so a button
    /// labelled like one on another tab is not clicked by mistake.
    /// </summary>
    void Press(string tab, string button)
    {
        var tabs = Kit.All(_f).OfType<TabControl>().First();
        tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().First(t => t.Text == tab);
        Kit.Find<Button>(tabs.SelectedTab, button).PerformClick();
    }

    /// <summary>
    /// The checks run in order: account format, then password length (5 characters fail, 6 pass),
    /// then the service's refusal. A refused login must write no account.cfg and leave Key null,
    /// even with remember-password ticked.
    /// </summary>
    [Fact]
    public void Login_ValidatesThenGetsTheRefusal_AndRememberedAccountPrefills()
    {
        Type("_liAcc", "ab"); Type("_liPw", "secret1");
        Press("登录", "登 录");
        Assert.Equal("信息：账号需为 4-24 位字母+数字组合。", Status);
        Type("_liAcc", "user01"); Type("_liPw", "12345");
        Press("登录", "登 录");
        Assert.Equal("信息：密码需 6 位以上。", Status);
        Type("_liPw", "secret1");
        Kit.Get<CheckBox>(_f, "_liRemPw").Checked = true;
        Press("登录", "登 录");
        Assert.Contains("login 已拒绝", Status);
        Assert.False(File.Exists(Path.Combine(Cfg.BaseDir, "account.cfg")));
        Assert.Null(_f.Key);

        // Two lines, the account and then the password passed through Sec.ProtectString, are what
        // a new AccountForm must read back into both boxes and both remember ticks.
        File.WriteAllLines(Path.Combine(Cfg.BaseDir, "account.cfg"), new[] { "user01", Sec.ProtectString("secret1") });
        using (var again = new AccountForm(""))
        {
            Assert.Equal("user01", Kit.Get<TextBox>(again, "_liAcc").Text);
            Assert.Equal("secret1", Kit.Get<TextBox>(again, "_liPw").Text);
            Assert.True(Kit.Get<CheckBox>(again, "_liRemAcc").Checked);
            Assert.True(Kit.Get<CheckBox>(again, "_liRemPw").Checked);
        }
    }

    /// <summary>
    /// All three rejections are local. The key is the last field checked and fails the form's own
    /// check, so no register request is made.
    /// </summary>
    [Fact]
    public void Register_RefusesBadAccountShortPasswordAndKeyBeforeAnyRequest()
    {
        Type("_rgAcc", "user"); Type("_rgPw", "secret1"); Type("_rgKey", "JND28-20991231-ABCD-0123456789");
        Press("注册", "注册并登录");
        Assert.Equal("信息：账号需为 4-24 位字母+数字组合。", Status);
        Type("_rgAcc", "user01"); Type("_rgPw", "short");
        Press("注册", "注册并登录");
        Assert.Equal("信息：密码需 6 位以上。", Status);
        Type("_rgPw", "secret1");
        Press("注册", "注册并登录");
        Assert.Equal("信息：密钥无效，请核对。", Status);
    }

    [Fact]
    public void ChangePassword_ValidatesThenGetsTheRefusal()
    {
        // "new" has 3 characters and fails the 6-character rule for the new password before the
        // request that the service then refuses.
        Type("_cpAcc", "user01"); Type("_cpOld", "secret1"); Type("_cpNew", "new");
        Press("修改密码", "修改密码");
        Assert.Equal("信息：新密码需 6 位以上。", Status);
        Type("_cpNew", "secret2");
        Press("修改密码", "修改密码");
        Assert.Contains("chpass 已拒绝", Status);
    }

    [Fact]
    public void Rekey_AndDirectKey_RefuseKeysThatFailTheCheck()
    {
        // "12345" has no letter, so it fails the letters-plus-digits account rule before the new
        // key is examined.
        Type("_rkAcc", "12345"); Type("_rkKey", "JND28-20991231-ABCD-0123456789");
        Press("密钥续期", "续期并登录");
        Assert.Equal("信息：账号需为 4-24 位字母+数字组合。", Status);
        Type("_rkAcc", "user01");
        Press("密钥续期", "续期并登录");
        Assert.Equal("信息：新密钥无效，请核对。", Status);

        Type("_dkKey", "JND28-H72-ABCD-0123456789");
        Press("密钥直登", "确定");
        Assert.Equal("信息：密钥无效。", Status);
        // The rejected direct key must not close the dialog with OK.
        Assert.NotEqual(DialogResult.OK, _f.DialogResult);
    }

    [Fact]
    public void CheckUpdate_ManifestRefusedAtSignature_ServiceDownGivesNetworkMessage()
    {
        // A package newer than the running build makes the service publish a manifest, which the
        // client must then refuse at the signature check.
        _svc.Package("P1.9.9");
        Kit.Click(_f, "检查更新");
        Kit.Until(() => Kit.BoxSaid("更新清单签名校验失败"), 10000, "signature refusal");

        // The update address now points at a port with nothing expected to answer, so the check
        // must end in the network-failure message rather than hang or throw.
        Environment.SetEnvironmentVariable("JND28_UPDATE_URL", "http://127.0.0.1:" + Kit.FreePort() + "/update/version.json");
        Kit.Click(_f, "检查更新");
        Kit.Until(() => Kit.BoxSaid("检查更新失败："), 10000, "network message");
    }

    [Fact]
    public void Rollback_NeedsTwoVersions_ThenRefusedAtSignatureWithoutPin()
    {
        // The package folder is shared by every test in the class, so versions written earlier,
        // such as by the update test, are removed first to leave exactly one.
        foreach (string f in Directory.GetFiles(_svc.PackageDir)) File.Delete(f);
        _svc.Package("P1.9.6");
        Kit.Click(_f, "回滚本机到上一版");
        Kit.Until(() => Kit.BoxSaid("云端暂无可回滚的历史版本"), 10000, "no history");

        _svc.Package("P1.9.7");
        Kit.Click(_f, "回滚本机到上一版");
        Kit.Until(() => Kit.BoxSaid("回滚目标签名校验失败"), 10000, "signature refusal");
        // A rollback refused at the signature must leave no pin file behind.
        Assert.False(File.Exists(Path.Combine(Cfg.BaseDir, "rollback-pin.txt")));
    }

    [Fact]
    public void ContactSupport_NoErrorEscapes()
    {
        // Mono 6.8 here fails to hand a URL to xdg-open and throws; the button must swallow it.
        string before = Status;
        Kit.Click(_f, "联系客服");
        Application.DoEvents();
        Assert.Equal(before, Status);
        Assert.False(_f.IsDisposed);
    }

    /// <summary>
    /// The program's entry point shows its own login AccountForm and blocks until that window
    /// closes. A timer on the same message loop therefore finds the new visible window (not _f),
    /// selects its last tab and clicks exit. The entry point then returns, and no licence file may
    /// have been written.
    /// </summary>
    [Fact]
    public void Start_OpensTheLoginWindow_AndCancellingEndsTheProgram()
    {
        bool seen = false;
        var t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += delegate
        {
            var login = Application.OpenForms.OfType<AccountForm>().FirstOrDefault(a => a != _f && a.Visible);
            if (login == null) return;
            seen = true; t.Stop();
            var tabs = Kit.All(login).OfType<TabControl>().First();
            tabs.SelectedIndex = tabs.TabCount - 1;
            Kit.Click(login, "退出");
        };
        t.Start();
        var main = typeof(AccountForm).Assembly.EntryPoint;
        main.Invoke(null, new object[0]);   // returns once the window is cancelled
        Assert.True(seen);
        Assert.False(File.Exists(Cfg.LicFile));
    }
}
