/*
 * Connects to one USB reader, found by a fixed vendor and product id through libusb, sends frames
 * on a bulk OUT endpoint and passes each bulk IN read to Wcid_deivce_cmd.device_cmd_recv. The
 * connection is opened lazily: wcid_device_connect_state opens the device, claims interface 0,
 * stores the handle in the shared device_handle and starts a background receive thread bound to
 * that handle. Any failed send or receive closes the handle and clears device_handle, which also
 * ends that receive thread. device_lock serializes opening and closing, while sending reads the
 * handle without the lock.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace rfid_manage.code
{
    /// <summary>
    /// WCID (WinUSB) 读写器的 USB 连接, 通过 libusb-1.0.
    /// </summary>
    static class Wcid_deivce
    {
        /// <summary>
        /// If several attached devices match this vendor and product id,
        /// libusb_open_device_with_vid_pid opens the first one it finds.
        /// </summary>
        private const UInt16 DEVICE_VID = 0x0483;
        private const UInt16 DEVICE_PID = 0x5750;
        /// <summary>
        /// In USB endpoint addresses bit 7 marks the direction, so 0x01 is OUT endpoint 1 and 0x81
        /// is IN endpoint 1.
        /// </summary>
        private const byte EP_OUT = 0x01;
        private const byte EP_IN = 0x81;
        /// <summary>
        /// libusb's timeout code; the receive loop treats it as no data yet rather than as a
        /// failure.
        /// </summary>
        private const int LIBUSB_ERROR_TIMEOUT = -7;

        [DllImport("libusb-1.0")] private static extern int libusb_init(IntPtr ctx);
        [DllImport("libusb-1.0")] private static extern IntPtr libusb_open_device_with_vid_pid(IntPtr ctx, UInt16 vendor_id, UInt16 product_id);
        [DllImport("libusb-1.0")] private static extern int libusb_claim_interface(IntPtr handle, int interface_number);
        [DllImport("libusb-1.0")] private static extern int libusb_bulk_transfer(IntPtr handle, byte endpoint, byte[] data, int length, out int transferred, uint timeout);
        [DllImport("libusb-1.0")] private static extern void libusb_close(IntPtr handle);

        /// <summary>
        /// Zero means not connected; the value also identifies a connection, so a receive thread or
        /// sender holding an older handle can tell it has been replaced.
        /// </summary>
        private static IntPtr device_handle = IntPtr.Zero;
        private static readonly object device_lock = new object();

        /// <summary>
        /// 0: 已连接, -1: 未连接. 未连接时先尝试打开, 打开后启动接收线程.
        /// </summary>
        public static int wcid_device_connect_state()
        {
            lock (device_lock)
            {
                if (device_handle != IntPtr.Zero)
                {
                    return 0;
                }
                if (libusb_init(IntPtr.Zero) != 0)
                {
                    return -1;
                }
                IntPtr handle = libusb_open_device_with_vid_pid(IntPtr.Zero, DEVICE_VID, DEVICE_PID);
                if (handle == IntPtr.Zero)
                {
                    return -1;
                }
                // Interface 0 must be claimed before bulk transfers; on failure the opened handle
                // is closed and device_handle stays Zero, so the next call starts over.
                if (libusb_claim_interface(handle, 0) != 0)
                {
                    libusb_close(handle);
                    return -1;
                }
                device_handle = handle;
                // The thread captures this handle, not the field, so it stops as soon as
                // device_handle is cleared or replaced; being a background thread it does not keep
                // the process alive.
                new Thread(() => wcid_device_recv(handle)) { IsBackground = true }.Start();
                return 0;
            }
        }

        /// <summary>
        /// Sends with a 5000 ms timeout and returns 0 or -1; a short write (transferred less than
        /// len) counts as a failure, and any failure closes the connection.
        /// </summary>
        public static int wcid_device_send(byte[] data, int len)
        {
            // Reading the field once makes the check, the transfer and the close act on the same
            // handle even if another thread changes device_handle meanwhile.
            IntPtr handle = device_handle;
            if ((handle == IntPtr.Zero) || (libusb_bulk_transfer(handle, EP_OUT, data, len, out int transferred, 5000) != 0) || (transferred != len))
            {
                wcid_device_close(handle);
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// recv_buff is reused for every read, so device_cmd_recv must copy whatever it keeps
        /// before the next read overwrites it; each successful read is treated as one whole frame.
        /// </summary>
        private static void wcid_device_recv(IntPtr handle)
        {
            byte[] recv_buff = new byte[512];
            while (device_handle == handle)
            {
                int result = libusb_bulk_transfer(handle, EP_IN, recv_buff, recv_buff.Length, out int transferred, 100);
                // With a 100 ms timeout the loop re-checks device_handle at least that often while
                // the device is idle.
                if (result == LIBUSB_ERROR_TIMEOUT)
                {
                    continue;
                }
                if (result != 0)
                {
                    wcid_device_close(handle);
                    return;
                }
                Wcid_deivce_cmd.device_cmd_recv(recv_buff, transferred);
            }
        }

        /// <summary>
        /// 传输失败时关闭, 下次 wcid_device_connect_state 重新打开.
        /// </summary>
        private static void wcid_device_close(IntPtr handle)
        {
            lock (device_lock)
            {
                // Comparing with the current handle keeps a stale caller from closing a newer
                // connection, and a Zero handle (sending while disconnected) does nothing.
                if ((handle != IntPtr.Zero) && (device_handle == handle))
                {
                    libusb_close(handle);
                    device_handle = IntPtr.Zero;
                }
            }
        }
    }
}
