using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace rfid_manage
{
    partial class main_form
    {
        public TextBox info_device_id, Device_HW_Vers, Device_FW_Vers, compile_date, compile_time;
        public TextBox modbus_addr, rfid_ant, tag_password, fw_file_path;
        public ComboBox com_baud, com_verify, rfid_power, disp_device;
        public ListView listView1;
        public Chart chart1;
        private CheckBox chart_check;
        private Button read_button, modbus_set, ant_set, power_set, password_set, fw_select, fw_update, clear_button;

        private void InitializeComponent()
        {
            void add_label(string text, int y) => Controls.Add(new Label { Text = text, Location = new Point(12, y + 4), AutoSize = true });
            TextBox add_text(string name, string label, int y, bool read_only)
            {
                add_label(label, y);
                TextBox text = new TextBox { Name = name, Location = new Point(90, y), Width = 140, ReadOnly = read_only };
                Controls.Add(text);
                return text;
            }
            ComboBox add_combo(string name, string label, int y, ComboBoxStyle style, params object[] items)
            {
                add_label(label, y);
                ComboBox combo = new ComboBox { Name = name, Location = new Point(90, y), Width = 140, DropDownStyle = style };
                combo.Items.AddRange(items);
                Controls.Add(combo);
                return combo;
            }
            Button add_button(string name, string text, int x, int y, System.EventHandler click)
            {
                Button button = new Button { Name = name, Text = text, Location = new Point(x, y), Width = 80 };
                button.Click += click;
                Controls.Add(button);
                return button;
            }

            SuspendLayout();
            //设备信息
            info_device_id = add_text("info_device_id", "设备ID", 12, true);
            Device_HW_Vers = add_text("Device_HW_Vers", "硬件版本", 40, true);
            Device_FW_Vers = add_text("Device_FW_Vers", "固件版本", 68, true);
            compile_date = add_text("compile_date", "编译日期", 96, true);
            compile_time = add_text("compile_time", "编译时间", 124, true);

            //设备参数
            modbus_addr = add_text("modbus_addr", "Modbus地址", 164, false);
            com_baud = add_combo("com_baud", "波特率", 192, ComboBoxStyle.DropDown, "2400", "4800", "9600", "19200", "38400", "57600", "115200");
            com_verify = add_combo("com_verify", "校验", 220, ComboBoxStyle.DropDownList, "无校验", "奇校验", "偶校验");
            modbus_set = add_button("modbus_set", "设置", 240, 219, modbus_set_Click);
            rfid_ant = add_text("rfid_ant", "天线(十六进制)", 256, false);
            ant_set = add_button("ant_set", "设置", 240, 255, ant_set_Click);
            rfid_power = add_combo("rfid_power", "功率", 284, ComboBoxStyle.DropDownList);
            for (int i = 0; i <= 33; i++)
            {
                rfid_power.Items.Add(i.ToString());
            }
            power_set = add_button("power_set", "设置", 240, 283, power_set_Click);
            tag_password = add_text("tag_password", "标签密码", 312, false);
            password_set = add_button("password_set", "设置", 240, 311, password_set_Click);
            read_button = add_button("read_button", "读取", 90, 348, read_button_Click);

            //固件升级
            fw_file_path = add_text("fw_file_path", "固件文件", 400, false);
            fw_select = add_button("fw_select", "选择文件", 90, 428, fw_select_Click);
            fw_update = add_button("fw_update", "升级", 180, 428, fw_update_Click);

            //标签数据
            Controls.Add(new Label { Text = "设备", Location = new Point(340, 16), AutoSize = true });
            disp_device = new ComboBox { Name = "disp_device", Location = new Point(380, 12), Width = 120, DropDownStyle = ComboBoxStyle.DropDownList };
            disp_device.Items.Add("全部");
            disp_device.SelectedIndex = 0;
            disp_device.SelectedIndexChanged += disp_device_SelectedIndexChanged;
            chart_check = new CheckBox { Name = "chart_check", Text = "显示曲线", Location = new Point(520, 12), AutoSize = true, Checked = true };
            chart_check.CheckedChanged += chart_check_CheckedChanged;
            clear_button = add_button("clear_button", "清除", 620, 11, clear_button_Click);
            listView1 = new ListView { Name = "listView1", Location = new Point(340, 44), Size = new Size(650, 250), View = View.Details, FullRowSelect = true, GridLines = true };
            listView1.Columns.Add("序号", 50);
            listView1.Columns.Add("标签ID", 100);
            listView1.Columns.Add("设备ID", 100);
            listView1.Columns.Add("温度", 70);
            listView1.Columns.Add("时间", 160);
            listView1.Columns.Add("次数", 60);
            chart1 = new Chart { Name = "chart1", Location = new Point(340, 304), Size = new Size(650, 320) };
            chart1.ChartAreas.Add(new ChartArea { Name = "ChartArea1" });
            Controls.AddRange(new Control[] { disp_device, chart_check, listView1, chart1 });

            ClientSize = new Size(1000, 636);
            Name = "main_form";
            Text = "RFID温度标签管理";
            Load += main_form_Load;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
