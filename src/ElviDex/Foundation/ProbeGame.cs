/*
 * Runs a single-instance test window that sends a launch receipt to the local service without
 * billing. The ticket comes from PTV_TICKET and is posted to probes/complete once the form is
 * shown. The button resends that same ticket, and the server's duplicate flag decides which
 * success message appears. Errors show the translated exception message in red.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElviDex.Runtime;
namespace ElviDex.Foundation
{
    internal static class ProbeGame
    {
        [STAThread] static void Main()
        {
            // A null guard ends the process before any window is created. Otherwise the guard is
            // held until Application.Run returns.
            using (ProcessInstance guard = ProcessInstance.TryEnter("Game"))
            {
                if (guard == null) return;
                Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
                string token = System.Environment.GetEnvironmentVariable("PTV_TICKET");
                var form = new Form { Text = UiText.T("盒子接入测试 · 不计费"), ClientSize = new Size(620, 330), StartPosition = FormStartPosition.CenterScreen, BackColor = Color.FromArgb(246, 248, 252), Font = new Font("Microsoft YaHei UI", 10) };
                form.Controls.Add(new Label { Text = UiText.T("游戏接入测试"), Location = new Point(30, 28), Size = new Size(560, 40), Font = new Font(form.Font.FontFamily, 21, FontStyle.Bold), ForeColor = Color.FromArgb(15, 23, 42) });
                var status = new Label { Text = UiText.T("正在向本机服务发送启动回执…"), Location = new Point(32, 100), Size = new Size(550, 70) }; form.Controls.Add(status);
                form.Controls.Add(new Label { Text = UiText.T("本程序只验证启动与回执。\n不连接直播，不创建真实对局，不产生充值或钻石费用。"), Location = new Point(32, 180), Size = new Size(550, 60), ForeColor = Color.FromArgb(100, 116, 139) });
                var button = new Button { Text = UiText.T("重新发送同一回执"), Location = new Point(32, 259), Size = new Size(190, 36) }; form.Controls.Add(button);
                // The button stays disabled while a send runs, so only one request is in flight at
                // a time. Each send creates its own ClientApi with no session token, so no
                // Authorization header is sent.
                Func<Task> send = async () =>
                {
                    button.Enabled = false;
                    try
                    {
                        using (var api = new ClientApi())
                        {
                            ProbeResult completed = await api.Call<ProbeResult>("probes/complete", new { probe_token = token });
                            // The form can close while the request is awaited, so controls are
                            // touched only while it still exists.
                            if (!form.IsDisposed)
                            {
                                status.Text = completed.duplicate ? UiText.T("同一启动回执已处理，没有重复记入。") : UiText.T("启动回执已保存。请在后台查看本次记录。");
                                status.ForeColor = Color.FromArgb(22, 163, 74);
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // The exception message also goes through T, so a server message that
                        // matches a key shows translated.
                        if (!form.IsDisposed) { status.Text = UiText.T("回执未完成：") + UiText.T(exception.Message); status.ForeColor = Color.FromArgb(220, 38, 38); }
                    }
                    finally { if (!form.IsDisposed) button.Enabled = true; }
                };
                form.Shown += async (sender, args) => await send();
                button.Click += async (sender, args) => await send();
                Application.Run(form);
            }
        }
    }
}
