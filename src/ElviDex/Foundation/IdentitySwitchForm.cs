using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElviDex.Foundation;

/// <summary>
/// Asks for the TikTok ID to switch the card's live identity to. The submit callback sends the
/// switch and throws on failure; the dialog stays open with the message until it succeeds.
/// </summary>
sealed class IdentitySwitchForm : Form {
  readonly TextBox value = new TextBox { Location = new Point(20, 78), Size = new Size(380, 28) };
  readonly Label message = new Label { Location = new Point(20, 114), Size = new Size(380, 44), ForeColor = DesktopTheme.Danger };
  readonly Button submit = new Button { Text = UiText.T("切换"), Location = new Point(210, 166), Size = new Size(90, 32) };
  internal IdentitySwitchForm(string card, string tiktokId, Func<string, Task> send) {
    Text = UiText.T("切换账号"); ClientSize = new Size(420, 214); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent; Font = new Font("Microsoft YaHei UI", 9F);
    Controls.Add(new Label { Text = UiText.T("卡号：") + card + "\r\n" + UiText.T("当前主播：@") + tiktokId, Location = new Point(20, 16), Size = new Size(380, 40) });
    Controls.Add(new Label { Text = UiText.T("新的 TikTok ID"), Location = new Point(20, 56), Size = new Size(380, 20) });
    var cancel = new Button { Text = UiText.T("取消"), Location = new Point(310, 166), Size = new Size(90, 32), DialogResult = DialogResult.Cancel };
    Controls.AddRange(new Control[] { value, message, submit, cancel });
    AcceptButton = submit; CancelButton = cancel;
    submit.Click += async delegate {
      submit.Enabled = false; message.Text = "";
      try { await send(value.Text); DialogResult = DialogResult.OK; Close(); }
      catch (Exception error) { if (!IsDisposed) message.Text = UiText.T(error.Message); }
      finally { if (!IsDisposed) submit.Enabled = true; }
    };
  }
}
