/*
 * Moves data between an attached reader device and the main form. Version and configuration blocks
 * arrive as unmanaged pointers, are unpacked into packed structs and are written into form
 * controls on the UI thread. Settings go the other way as packed byte arrays sent with command
 * 0x12. Each setter fills one field of _Device_param, marks it with one flag value in
 * device_param_en and zeroes the rest, so one call carries one setting. A firmware update checks
 * the connection and the file, passes the file name and the whole file to the command layer, and
 * reports the result in a hint_form.
 */
using System;
using System.Text;
using System.Windows.Forms;

using System.Runtime.InteropServices;
using System.IO;

namespace rfid_manage.code
{
    class device_info
    {
        /// <summary>
        /// Mirrors the device's version block byte for byte as 4+2+2+12+9 = 29 bytes with no
        /// padding; the two ByValTStr fields are fixed-width character buffers read up to their
        /// first null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]     //1字节对齐，结构体名称:_Device_ver_info
        private struct _Device_ver_info
        {
            public UInt32 device_id;
            /// <summary>
            /// The high byte is the major and the low byte the minor version, as update_info_form
            /// splits it; software_ver uses the same layout.
            /// </summary>
            public UInt16 hardware_ver;
            public UInt16 software_ver;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12)]
            public string compile_date;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 9)]
            public string compile_time;
        };

        /// <summary>
        /// Parameter block used for both reads and writes, 4+2+4+2+2+2+4 = 20 bytes when packed.
        /// The setters below put flag values 1, 2, 4 and 8 in device_param_en for Modbus, antenna,
        /// power and password, and leave every other field zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]     //1字节对齐，结构体名称:_Device_param
        private struct _Device_param
        {
            public UInt32 device_param_en;    //使能 0x01:Modbus 0x02:Rfid_ant_arry
            public UInt16 modbus_addr;
            public UInt32 device_baud;
            public UInt16 device_parity_check;
            public UInt16 rfid_power_control;
            public UInt16 rfid_ant_id_en;
            public UInt32 rfid_label_password;
        };

        /// <summary>
        /// These hold the last blocks read from the device; each update method overwrites its field
        /// inside the UI-thread delegate.
        /// </summary>
        private _Device_ver_info Device_ver_info = new _Device_ver_info();
        private _Device_param   Device_param     = new _Device_param();

        /// <summary>
        /// The pointer is read only when the delegate later runs on the UI thread, not before this
        /// method returns, so the memory behind data must stay valid until then.
        /// </summary>
        public void update_info_form(nint data)
        {
            main_form.main_form_handle.BeginInvoke(new Action(() =>
            {
                Device_ver_info = (_Device_ver_info)Marshal.PtrToStructure(data, typeof(_Device_ver_info));

                // X8 pads to eight digits, e.g. 0x1A shows as 0x0000001A.
                main_form.main_form_handle.info_device_id.Text = string.Format("0x{0:X8}", Device_ver_info.device_id);

                // The value splits into high and low bytes, e.g. 0x0102 shows as V1.2.
                main_form.main_form_handle.Device_HW_Vers.Text = string.Format("V{0}.{1}", (Device_ver_info.hardware_ver & 0xff00) >> 8, Device_ver_info.hardware_ver & 0xff);
                main_form.main_form_handle.Device_FW_Vers.Text = string.Format("V{0}.{1}", (Device_ver_info.software_ver & 0xff00) >> 8, Device_ver_info.software_ver & 0xff);

                main_form.main_form_handle.compile_date.Text = Device_ver_info.compile_date;
                main_form.main_form_handle.compile_time.Text = Device_ver_info.compile_time;
            }));
        }

        /// <summary>
        /// As in update_info_form, data is dereferenced later on the UI thread and must outlive
        /// this call.
        /// </summary>
        public void update_config_form(nint data)
        {
            main_form.main_form_handle.BeginInvoke(new Action(() =>
            {
                Device_param = (_Device_param)Marshal.PtrToStructure(data, typeof(_Device_param));
                main_form.main_form_handle.modbus_addr.Text = string.Format("{0}", Device_param.modbus_addr);
                main_form.main_form_handle.com_baud.Text    = string.Format("{0}", Device_param.device_baud);

                // The field is unsigned, so only values above 2 fail this test; 0 to 2 map
                // straight to combo indices and anything larger clears the selection with -1.
                if ((Device_param.device_parity_check < 0) || (Device_param.device_parity_check > 2))
                {
                    main_form.main_form_handle.com_verify.SelectedIndex = -1;
                }
                else
                {
                    main_form.main_form_handle.com_verify.SelectedIndex = Device_param.device_parity_check;
                }

                // Same mapping for power: 0 to 33 select that combo index, larger values clear the
                // selection.
                if ((Device_param.rfid_power_control < 0) || (Device_param.rfid_power_control > 33))
                {
                    main_form.main_form_handle.rfid_power.SelectedIndex = -1;
                }
                else
                {
                    main_form.main_form_handle.rfid_power.SelectedIndex = Device_param.rfid_power_control;
                }

                // Shown as eight hex digits with no prefix, e.g. 0x1234 as 00001234.
                main_form.main_form_handle.tag_password.Text = string.Format("{0:X8}", Device_param.rfid_label_password);
            }));
        }

        /// <summary>
        /// Returns the chosen path, or null when the dialog closes without OK; RestoreDirectory
        /// puts the working directory back after browsing.
        /// </summary>
        public string selsct_update_file()
        {
            OpenFileDialog fdlg = new OpenFileDialog();
            fdlg.Title = "选择文件";
            fdlg.Filter = "固件文件|*.bin|所有文件|*.*";
            fdlg.Multiselect = false;
            fdlg.RestoreDirectory = true;
            if (fdlg.ShowDialog() == DialogResult.OK)
            {
                return fdlg.FileName;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Every outcome, including both early returns, is reported to the user through the
        /// hint_form created here.
        /// </summary>
        public void device_fw_update(string fw_file_path)
        {
            hint_form info = new hint_form();

            // A result of -1 means no device is connected; the file is then neither read nor sent.
            if (Wcid_deivce.wcid_device_connect_state() == -1)
            {
                info.disp_no_connect();
                return;
            }

            if (!File.Exists(fw_file_path))
            {
                info.disp_no_file();
                return;
            }

            // The whole file is loaded into memory, and the name and data go to the send as
            // separate buffers along with the data length.
            byte[] file_byte_data = File.ReadAllBytes(fw_file_path);
            string file_name = Path.GetFileName(fw_file_path);
            byte[] file_name_byte_data = Encoding.Default.GetBytes(file_name);

            // A return of 0 counts as success; any other value shows the error hint.
            if (Wcid_deivce_cmd.fw_update_send(file_name_byte_data, file_byte_data, (UInt32)file_byte_data.Length) == 0)
            {
                info.disp_fw_update_ok();
            }
            else
            {
                info.disp_fw_update_error();
            }
        }


        /// <summary>
        /// Sends Modbus address, baud and parity together in one block; the method returns 0
        /// whatever the send does.
        /// </summary>
        public int set_device_modbus_param(UInt16 modbus_addr, UInt32 device_baud, UInt16 device_parity_check)
        {
            _Device_param device_param_init = new _Device_param();

            device_param_init.device_param_en      = 1;     //设置Modbus
            device_param_init.modbus_addr          = modbus_addr;
            device_param_init.device_baud          = device_baud;
            device_param_init.device_parity_check  = device_parity_check;
            device_param_init.rfid_power_control   = 0;
            device_param_init.rfid_ant_id_en       = 0;
            device_param_init.rfid_label_password  = 0;

            // The struct is serialized through unmanaged memory: StructureToPtr writes the packed
            // 20-byte layout, Copy moves it into a managed array, and the buffer is freed before
            // sending. The other three setters repeat these steps.
            int param_size = Marshal.SizeOf(device_param_init);
            IntPtr param_data= Marshal.AllocHGlobal(param_size);
            Marshal.StructureToPtr(device_param_init, param_data, false);
            byte[] device_param_array = new byte[param_size];
            Marshal.Copy(param_data, device_param_array, 0, param_size);
            Marshal.FreeHGlobal(param_data);

            // All four setters use command 0x12; only the flag value and the filled field differ.
            Wcid_deivce_cmd.device_cmd_send(0x12, device_param_array, (UInt32)param_size);

            return 0;
        }

        /// <summary>
        /// Sends only the antenna enable value, flagged with 2.
        /// </summary>
        public int set_device_ant_param(UInt16 rfid_ant_id_en)
        {
            _Device_param device_param_init = new _Device_param();

            device_param_init.device_param_en      = 2;     //设置天线
            device_param_init.modbus_addr          = 0;
            device_param_init.device_baud          = 0;
            device_param_init.device_parity_check  = 0;
            device_param_init.rfid_power_control   = 0;
            device_param_init.rfid_ant_id_en       = rfid_ant_id_en;
            device_param_init.rfid_label_password  = 0;

            int param_size = Marshal.SizeOf(device_param_init);
            IntPtr param_data= Marshal.AllocHGlobal(param_size);
            Marshal.StructureToPtr(device_param_init, param_data, false);
            byte[] device_param_array = new byte[param_size];
            Marshal.Copy(param_data, device_param_array, 0, param_size);
            Marshal.FreeHGlobal(param_data);

            Wcid_deivce_cmd.device_cmd_send(0x12, device_param_array, (UInt32)param_size);

            return 0;
        }

        /// <summary>
        /// Sends only the power value, flagged with 4.
        /// </summary>
        public int set_device_power_param(UInt16 rfid_power_control)
        {
            _Device_param device_param_init = new _Device_param();

            device_param_init.device_param_en      = 4;     //设置功率
            device_param_init.modbus_addr          = 0;
            device_param_init.device_baud          = 0;
            device_param_init.device_parity_check  = 0;
            device_param_init.rfid_power_control   = rfid_power_control;
            device_param_init.rfid_ant_id_en       = 0;
            device_param_init.rfid_label_password  = 0;

            int param_size = Marshal.SizeOf(device_param_init);
            IntPtr param_data= Marshal.AllocHGlobal(param_size);
            Marshal.StructureToPtr(device_param_init, param_data, false);
            byte[] device_param_array = new byte[param_size];
            Marshal.Copy(param_data, device_param_array, 0, param_size);
            Marshal.FreeHGlobal(param_data);

            Wcid_deivce_cmd.device_cmd_send(0x12, device_param_array, (UInt32)param_size);

            return 0;
        }

        /// <summary>
        /// Sends only the tag password, flagged with 8.
        /// </summary>
        public int set_device_password_param(UInt32 rfid_label_password)
        {
            _Device_param device_param_init = new _Device_param();

            device_param_init.device_param_en      = 8;     //设置密码
            device_param_init.modbus_addr          = 0;
            device_param_init.device_baud          = 0;
            device_param_init.device_parity_check  = 0;
            device_param_init.rfid_power_control   = 0;
            device_param_init.rfid_ant_id_en       = 0;
            device_param_init.rfid_label_password  = rfid_label_password;

            int param_size = Marshal.SizeOf(device_param_init);
            IntPtr param_data = Marshal.AllocHGlobal(param_size);
            Marshal.StructureToPtr(device_param_init, param_data, false);
            byte[] device_param_array = new byte[param_size];
            Marshal.Copy(param_data, device_param_array, 0, param_size);
            Marshal.FreeHGlobal(param_data);

            Wcid_deivce_cmd.device_cmd_send(0x12, device_param_array, (UInt32)param_size);

            return 0;
        }
    }
}
