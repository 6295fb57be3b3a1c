using System;
using System.Windows;
using System.Windows.Controls;

namespace DalriVan
{
    /// <summary>The small admin helpers that the admin and agent pages call.</summary>
    public partial class LauncherShell
    {
        /// <summary>A failed load: the page shows the error instead of its content.</summary>
        void AdminError(Panel body, Exception ex)
        {
            body.Children.Clear();
            body.Children.Add(Ui.Raw(AppLanguage.T("โหลดไม่สำเร็จ: ") + ex.Message, 14, Ui.Red));
        }

        void SetStatus(string text) { status.Text = AppLanguage.T(text); }
        void Error(string message, Exception ex)
        {
            status.Text = AppLanguage.T(message) + ex.Message;
            MessageBox.Show(this, AppLanguage.T(message) + ex.Message, "DalriVan", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        /// <summary>Confirms a withdrawal decision before it is sent.</summary>
        bool WithdrawNote(string text) { return MessageBox.Show(this, AppLanguage.T(text), "DalriVan", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes; }

        string Ask(string prompt, string value) { return InputBox(prompt, "DalriVan", value); }
        /// <summary>A modal text input: the text entered, or null when cancelled.</summary>
        string InputBox(string prompt, string title, string value)
        {
            var window = Ui.Frame(title, 420, 220);
            window.Owner = this;
            var input = Ui.Input(value);
            var ok = Ui.Btn("ตกลง", Ui.Gold, Ui.B("#2A1C00"));
            ok.IsDefault = true;
            ok.Click += delegate { window.DialogResult = true; };
            var body = new StackPanel { Margin = new Thickness(18, 0, 18, 18) };
            body.Children.Add(Ui.T(prompt, 13, Ui.Muted));
            input.Margin = new Thickness(0, 8, 0, 12);
            body.Children.Add(input);
            body.Children.Add(ok);
            Ui.SetBody(window, body);
            return window.ShowDialog() == true ? input.Text : null;
        }

        /// <summary>A page area of its own under the current sections, with the scroller that holds it.</summary>
        StackPanel ViewHost(out ScrollViewer scroll)
        {
            var body = new StackPanel();
            scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = body };
            sections.Children.Add(scroll);
            return body;
        }
        void View(string page) { Render(); }

        /// <summary>A new profile picture: a chosen image, made a 256 px PNG, uploaded and set on the profile.</summary>
        async void UploadAvatar()
        {
            var path = Ui.PickImage("เลือกรูปโปรไฟล์");
            if (path == null) return;
            try
            {
                var source = Ui.Bitmap(System.IO.File.ReadAllBytes(path), 256);
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
                byte[] png;
                using (var output = new System.IO.MemoryStream()) { encoder.Save(output); png = output.ToArray(); }
                var url = await AccountService.UploadAvatar(png);
                await AccountService.UpdateProfile(AccountService.Current.displayName, url);
                await AccountService.Load();
                Build();
            }
            catch (Exception ex) { MessageBox.Show(this, AppLanguage.T(ex.Message), "DalriVan"); }
        }
    }
}
