/*
 * Builds command frames, sends them through Wcid_deivce, and parses reply frames arriving on the
 * USB receive thread. Replies 0x10 and 0x11 are copied into fixed unmanaged buffers and handed to
 * device_info for display; a 0x13 reply stores its status and signals the event that
 * fw_update_send waits on. Frames with any other command code, or whose length fields do not fit,
 * are ignored.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace rfid_manage.code
{
    /// <summary>
    /// 读写器命令帧: [命令 1 字节][数据长度 UInt32 小端][数据], 应答格式相同.
    /// 0x10 读版本信息, 0x11 读设备参数, 0x12 设置参数, 0x13 固件升级.
    /// </summary>
    static class Wcid_deivce_cmd
    {
        /// <summary>
        /// Exact byte counts copied from replies: longer data is truncated to these sizes and
        /// shorter data makes the reply ignored.
        /// </summary>
        private const int DEVICE_VER_INFO_SIZE = 29;
        private const int DEVICE_PARAM_SIZE = 20;

        // update_info_form / update_config_form 在界面线程中稍后读取, 所以缓冲区只分配一次, 一直有效
        internal static readonly nint info_buff = Marshal.AllocHGlobal(DEVICE_VER_INFO_SIZE);
        internal static readonly nint config_buff = Marshal.AllocHGlobal(DEVICE_PARAM_SIZE);

        /// <summary>
        /// fw_update_status is written on the receive thread before the event is set, and read by
        /// the waiting thread only after WaitOne succeeds.
        /// </summary>
        private static readonly AutoResetEvent fw_update_event = new AutoResetEvent(false);
        private static byte fw_update_status;

        /// <summary>
        /// Opens the device if needed and returns -1 if that fails; len must not exceed data.Length
        /// or Array.Copy throws. Example: cmd 0x10 with len 0 gives the 5-byte frame 10 00 00 00
        /// 00; BitConverter writes machine byte order, which is little-endian on x86/x64.
        /// </summary>
        public static int device_cmd_send(byte cmd, byte[] data, UInt32 len)
        {
            if (Wcid_deivce.wcid_device_connect_state() == -1)
            {
                return -1;
            }
            byte[] frame = new byte[5 + len];
            frame[0] = cmd;
            BitConverter.GetBytes(len).CopyTo(frame, 1);
            Array.Copy(data, 0, frame, 5, len);
            return Wcid_deivce.wcid_device_send(frame, frame.Length);
        }

        /// <summary>
        /// 数据: [名称长度 1 字节][名称][文件]. 等待 0x13 应答, 状态 0 返回 0, 否则 -1.
        /// </summary>
        public static int fw_update_send(byte[] file_name, byte[] file_data, UInt32 len)
        {
            // Example: an 8-byte name and a 1000-byte file give 1009 data bytes, so the frame sent
            // is 1014 bytes.
            byte[] data = new byte[1 + file_name.Length + len];
            data[0] = (byte)file_name.Length;
            file_name.CopyTo(data, 1);
            Array.Copy(file_data, 0, data, 1 + file_name.Length, len);

            // Clearing first keeps a reply that arrived after an earlier timed-out update from
            // satisfying this wait.
            fw_update_event.Reset();
            if ((device_cmd_send(0x13, data, (UInt32)data.Length) != 0) || !fw_update_event.WaitOne(5000))
            {
                return -1;
            }
            return (fw_update_status == 0) ? 0 : -1;
        }

        public static void device_cmd_recv(byte[] frame, int len)
        {
            // Drops frames shorter than the 5-byte header or declaring more data than was
            // received. Example: 34 bytes received with declared length 29 passes; declared 30 is
            // dropped.
            if ((len < 5) || (BitConverter.ToUInt32(frame, 1) > len - 5))
            {
                return;
            }
            // The cast cannot overflow because the check above bounds the value by len - 5.
            int data_len = (int)BitConverter.ToUInt32(frame, 1);

            switch (frame[0])
            {
                case 0x10:
                    if (data_len >= DEVICE_VER_INFO_SIZE)
                    {
                        Marshal.Copy(frame, 5, info_buff, DEVICE_VER_INFO_SIZE);
                        // Runs on the USB receive thread, not the UI thread.
                        new device_info().update_info_form(info_buff);
                    }
                    break;
                case 0x11:
                    if (data_len >= DEVICE_PARAM_SIZE)
                    {
                        Marshal.Copy(frame, 5, config_buff, DEVICE_PARAM_SIZE);
                        new device_info().update_config_form(config_buff);
                    }
                    break;
                case 0x13:
                    if (data_len >= 1)
                    {
                        // The first data byte is the device's status; fw_update_send treats only 0
                        // as success.
                        fw_update_status = frame[5];
                        fw_update_event.Set();
                    }
                    break;
            }
        }
    }
}
