/*
 * Asks for a licence key in a small fixed dialog prefilled with the current key; the caller reads
 * the trimmed text through Key after the dialog closes.
 */
using System;
using System.Windows.Forms;

/// <summary>密钥输入窗口。</summary>
internal class LicenseForm : Form
{
    private readonly TextBox _box;

    /// <summary>
    /// Read live from the box, so it returns whatever text the box holds at that moment, trimmed of
    /// surrounding spaces.
    /// </summary>
    public string Key { get { return _box.Text.Trim(); } }

    public LicenseForm(string current)
    {
        if (AppIcon.Value != null) Icon = AppIcon.Value;
        Text = "极光PC28合集系统 — 请输入授权密钥"; Width = 460; Height = 190;
        StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = false;
        var lbl = new Label { Left = 12, Top = 10, Width = 420, Height = 34,
            Text = "请输入授权密钥（格式：JND28-到期日或H时长-标识-校验码）。\n密钥由提供方生成，每个密钥有独立使用期限。" };
        _box = new TextBox { Left = 12, Top = 50, Width = 420, Text = current ?? "" };
        // Setting DialogResult on the buttons closes the form on click without handlers, and
        // AcceptButton and CancelButton map Enter and Escape to them.
        var ok = new Button { Left = 256, Top = 86, Width = 84, Text = "确定", DialogResult = DialogResult.OK };
        var cancel = new Button { Left = 348, Top = 86, Width = 84, Text = "退出", DialogResult = DialogResult.Cancel };
        Controls.Add(lbl); Controls.Add(_box); Controls.Add(ok); Controls.Add(cancel);
        AcceptButton = ok; CancelButton = cancel;
        UiFix.Apply(this);
    }
}
