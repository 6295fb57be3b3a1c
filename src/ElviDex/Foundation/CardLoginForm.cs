using System;
using System.Drawing;
using System.Windows.Forms;

namespace ElviDex.Foundation;

/// <summary>
/// Card login: card number, password and the streamer's TikTok ID go to POST cards/login; the
/// session the service returns is the Result. A remembered password serves the silent re-login.
/// </summary>
sealed class CardLoginForm : Form {
  readonly string deviceId;
  readonly TextBox card = new TextBox { Location = new Point(130, 20), Size = new Size(250, 28) };
  readonly TextBox password = new TextBox { Location = new Point(130, 58), Size = new Size(250, 28), UseSystemPasswordChar = true };
  readonly TextBox tiktokId = new TextBox { Location = new Point(130, 96), Size = new Size(250, 28) };
  readonly CheckBox remember = new CheckBox { Text = UiText.T("在本机记住密码"), Location = new Point(130, 132), Size = new Size(250, 24) };
  readonly Label message = new Label { Location = new Point(20, 160), Size = new Size(360, 40), ForeColor = DesktopTheme.Danger };
  readonly Button submit = new Button { Text = UiText.T("登录"), Location = new Point(190, 206), Size = new Size(90, 32) };
  internal CardSession Result { get; private set; }

  internal CardLoginForm(string deviceId) {
    this.deviceId = deviceId;
    Text = UiText.T("卡号登录"); ClientSize = new Size(400, 254); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent; Font = new Font("Microsoft YaHei UI", 9F);
    Controls.Add(new Label { Text = UiText.T("卡号"), Location = new Point(20, 24), Size = new Size(105, 24) });
    Controls.Add(new Label { Text = UiText.T("密码"), Location = new Point(20, 62), Size = new Size(105, 24) });
    Controls.Add(new Label { Text = "TikTok ID", Location = new Point(20, 100), Size = new Size(105, 24) });
    var cancel = new Button { Text = UiText.T("取消"), Location = new Point(290, 206), Size = new Size(90, 32), DialogResult = DialogResult.Cancel };
    Controls.AddRange(new Control[] { card, password, tiktokId, remember, message, submit, cancel });
    AcceptButton = submit; CancelButton = cancel;
    submit.Click += async delegate {
      // A leading @ is stripped, so "@name" and "name" send the same ID. The password is sent
      // exactly as typed, without trimming.
      var number = card.Text.Trim(); var live = tiktokId.Text.Trim().TrimStart('@');
      if (number.Length == 0 || password.Text.Length == 0 || live.Length == 0) { message.Text = UiText.T("请填写卡号、密码和 TikTok ID。"); return; }
      // The button stays disabled during the call to block a second submit. The finally re-enables
      // it unless the form is gone.
      submit.Enabled = false; message.Text = "";
      try {
        using (var api = new ClientApi()) {
          // Login sends no bearer token because authorize is false.
          var session = await api.Call<CardSession>("cards/login", new { card_number = number, password = password.Text, tiktok_id = live, device_id = this.deviceId }, false);
          var store = new CredentialStore(DalriVan.Storage.Root);
          // Storage errors are swallowed, so a successful login still closes the dialog. Forget
          // runs only when Read finds an entry for this card number.
          try { if (remember.Checked) store.Remember(number, password.Text, session.account.id, live); else if (store.Read(number) != null) store.Forget(); } catch { }
          Result = session; DialogResult = DialogResult.OK; Close();
        }
      }
      catch (Exception error) { if (!IsDisposed) message.Text = UiText.T(error.Message); }
      finally { if (!IsDisposed) submit.Enabled = true; }
    };
  }
}
