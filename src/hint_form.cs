/*
 * Modal message box: each public disp_ method sets the single centered label's text and calls
 * ShowDialog, which blocks the caller until the user closes the dialog. It is a fixed-size dialog
 * with no minimize or maximize button, centered on its parent.
 */
using System.Drawing;
using System.Windows.Forms;

namespace rfid_manage
{
    /// <summary>
    /// 提示框: 一个标签, 以对话框显示.
    /// </summary>
    public class hint_form : Form
    {
        private Label hint_text = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };

        public hint_form()
        {
            Text = "提示";
            ClientSize = new Size(240, 80);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            Controls.Add(hint_text);
        }

        private void disp_hint(string text)
        {
            hint_text.Text = text;
            // After ShowDialog returns the form is hidden rather than disposed, so the same
            // instance can be shown again.
            ShowDialog();
        }

        public void disp_no_connect()      { disp_hint("设备未连接"); }
        public void disp_no_file()         { disp_hint("升级文件不存在"); }
        public void disp_fw_update_ok()    { disp_hint("固件升级成功"); }
        public void disp_fw_update_error() { disp_hint("固件升级失败"); }
    }
}
