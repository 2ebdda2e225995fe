/*
 * Handles the main window's events. Reader commands check or open the USB connection, parse their
 * input fields and call Wcid_deivce_cmd or device_info; unparsable input is silently ignored. Load
 * starts the MQTT connection, and the device filter, chart check box and clear button rebuild or
 * reset the table and chart from the mqtt class's tag buffer. main_form_handle exposes the
 * instance to code outside the form.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using rfid_manage.code;

namespace rfid_manage
{
    public partial class main_form : Form
    {
        /// <summary>
        /// Set in the constructor, so it refers to the most recently created main_form.
        /// </summary>
        public static main_form main_form_handle;
        public bool chart_disp1 = true;
        private device_info device = new device_info();

        public main_form()
        {
            InitializeComponent();
            main_form_handle = this;
        }

        private void main_form_Load(object sender, EventArgs e)
        {
            // mqtt_init runs without blocking Load; only a faulted task reaches the continuation,
            // which writes the inner exception's message to the console.
            mqtt.mqtt_init().ContinueWith(t => Console.WriteLine(t.Exception.InnerException.Message), TaskContinuationOptions.OnlyOnFaulted);
        }

        private void read_button_Click(object sender, EventArgs e)
        {
            // Checking first shows the hint dialog instead of failing silently; the check itself
            // also opens the device if it can.
            if (Wcid_deivce.wcid_device_connect_state() == -1)
            {
                new hint_form().disp_no_connect();
                return;
            }
            // The two requests go out back to back and their return values are ignored; replies
            // arrive later on the receive thread.
            Wcid_deivce_cmd.device_cmd_send(0x10, new byte[0], 0);     //读取版本信息
            Wcid_deivce_cmd.device_cmd_send(0x11, new byte[0], 0);     //读取设备参数
        }

        private void modbus_set_Click(object sender, EventArgs e)
        {
            // All three must be valid or nothing is sent. com_baud is an editable drop-down, so
            // typed text is parsed too; the verify index follows the list order 无校验 0, 奇校验 1, 偶校验
            // 2. Example: "1", "9600", 偶校验 sends (1, 9600, 2).
            if (UInt16.TryParse(modbus_addr.Text, out UInt16 addr) && UInt32.TryParse(com_baud.Text, out UInt32 baud) && (com_verify.SelectedIndex >= 0))
            {
                device.set_device_modbus_param(addr, baud, (UInt16)com_verify.SelectedIndex);
            }
        }

        private void ant_set_Click(object sender, EventArgs e)
        {
            // Hex digits without a prefix: "1F" gives 31, while "0x1F" fails to parse and nothing
            // is sent.
            if (UInt16.TryParse(rfid_ant.Text, NumberStyles.HexNumber, null, out UInt16 ant))
            {
                device.set_device_ant_param(ant);
            }
        }

        private void power_set_Click(object sender, EventArgs e)
        {
            if (rfid_power.SelectedIndex >= 0)
            {
                // Items are 0 to 33 in order, so the selected index equals the power value.
                device.set_device_power_param((UInt16)rfid_power.SelectedIndex);
            }
        }

        private void password_set_Click(object sender, EventArgs e)
        {
            // Up to eight hex digits fit; a longer value overflows, TryParse fails and nothing is
            // sent.
            if (UInt32.TryParse(tag_password.Text, NumberStyles.HexNumber, null, out UInt32 password))
            {
                device.set_device_password_param(password);
            }
        }

        private void fw_select_Click(object sender, EventArgs e)
        {
            string path = device.selsct_update_file();
            if (path != null)
            {
                fw_file_path.Text = path;
            }
        }

        private void fw_update_Click(object sender, EventArgs e)
        {
            device.device_fw_update(fw_file_path.Text);
        }

        /// <summary>
        /// 按所选设备重新填写表格, 0: 全部.
        /// </summary>
        private void disp_device_SelectedIndexChanged(object sender, EventArgs e)
        {
            mqtt mqtt = new mqtt();
            listView1.Items.Clear();
            for (int i = 0; i < mqtt.tag_numb; i++)
            {
                mqtt._rfid_label_buff tag = mqtt.rfid_label_buff[i];
                // Device ids are compared as uppercase hex without leading zeros, so device 0x0A
                // matches the entry "A"; index 0 (全部) shows every buffered tag.
                if ((disp_device.SelectedIndex == 0) || (tag.device_id.ToString("X") == disp_device.Text))
                {
                    mqtt.add_tabel_data(tag.device_id, tag.label_id, tag.temp, tag.time, tag.count);
                }
            }
        }

        private void chart_check_CheckedChanged(object sender, EventArgs e)
        {
            chart_disp1 = chart_check.Checked;
            // Applies to every existing series.
            foreach (Series series in chart1.Series)
            {
                series.Enabled = chart_disp1;
            }
        }

        private void clear_button_Click(object sender, EventArgs e)
        {
            listView1.Items.Clear();
            chart1.Series.Clear();
            new mqtt().clear_tag_buff();
            // The tag buffer is already empty here, so setting SelectedIndex to 0 raises
            // SelectedIndexChanged, whose rebuild then adds no rows.
            disp_device.Items.Clear();
            disp_device.Items.Add("全部");
            disp_device.SelectedIndex = 0;
        }
    }
}
