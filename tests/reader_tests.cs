/*
 * Drives the reader form end to end: each test sets form fields, triggers a named control, then
 * checks the fields read back or the hint text shown. The shared read helper returns a five-value
 * snapshot (address, baud, parity, power, password). Set tests compare snapshots taken before and
 * after by index to prove only the targeted fields changed. The unplugged case toggles an
 * environment variable and clears it in finally.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using rfid_manage.code;
using Xunit;
using static app;

public class reader_tests
{
    static string[] read()
    {
        // Emptying the password first means the wait below ends only after a fresh read refills
        // it, not on stale text.
        ui(() => { form.info_device_id.Text = form.modbus_addr.Text = form.tag_password.Text = ""; form.rfid_power.SelectedIndex = -1; });
        click("read_button");
        wait(() => ui(() => form.tag_password.Text) != "");
        // Index 3 is power and index 4 is password, matching the expected arrays in the set tests.
        return ui(() => new[] { form.modbus_addr.Text, form.com_baud.Text, form.com_verify.Text, form.rfid_power.Text, form.tag_password.Text });
    }

    [Fact]
    public void read_shows_version_and_parameters()
    {
        read();
        Assert.Equal(new[] { "0x12345678", "V1.2", "V1.3" }, ui(() => new[] { form.info_device_id.Text, form.Device_HW_Vers.Text, form.Device_FW_Vers.Text }));
        Assert.Matches(@"^\w{3} [ \d]\d \d{4}$", ui(() => form.compile_date.Text));
        Assert.Matches(@"^\d\d:\d\d:\d\d$", ui(() => form.compile_time.Text));
    }

    [Fact]
    public void no_reader_is_reported_by_read_and_update()
    {
        Environment.SetEnvironmentVariable("READER_UNPLUGGED", "1");
        try
        {
            Thread.Sleep(500);
            Assert.Equal("设备未连接", hint("read_button"));
            // An existing file is used as the image, so the hint can only come from the absent
            // reader and not from a missing file.
            ui(() => form.fw_file_path.Text = typeof(app).Assembly.Location);
            Assert.Equal("设备未连接", hint("fw_update"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("READER_UNPLUGGED", null);
        }
    }

    [Fact]
    public void modbus_set_changes_only_modbus_fields()
    {
        string[] before = read();
        // Address "x" is not a number, so the next snapshot must equal the earlier one, with no
        // field changed.
        ui(() => { form.modbus_addr.Text = "x"; form.com_baud.Text = "115200"; form.com_verify.SelectedIndex = 2; });
        click("modbus_set");
        Assert.Equal(before, read());

        ui(() => { form.modbus_addr.Text = "7"; form.com_baud.Text = "115200"; form.com_verify.SelectedIndex = 2; });
        click("modbus_set");
        // SelectedIndex 2 reads back as "偶校验", while power and password keep their earlier values.
        Assert.Equal(new[] { "7", "115200", "偶校验", before[3], before[4] }, read());
    }

    [Fact]
    public void antenna_set_changes_only_the_mask()
    {
        string[] before = read();
        ui(() => form.rfid_ant.Text = "5");
        click("ant_set");
        Assert.Equal(before, read());
        // The snapshot has no antenna field, so the mask is checked directly as a 16-bit value at
        // byte offset 14 of config_buff.
        Assert.Equal(5, Marshal.ReadInt16(Wcid_deivce_cmd.config_buff, 14));
    }

    [Fact]
    public void power_set_changes_only_the_power()
    {
        string[] before = read();
        ui(() => form.rfid_power.SelectedIndex = 30);
        click("power_set");
        Assert.Equal(new[] { before[0], before[1], before[2], "30", before[4] }, read());
    }

    [Fact]
    public void password_set_changes_only_the_password()
    {
        string[] before = read();
        ui(() => form.tag_password.Text = "a1b2c3d4");
        click("password_set");
        // Lowercase input is expected to read back in uppercase.
        Assert.Equal(new[] { before[0], before[1], before[2], before[3], "A1B2C3D4" }, read());
    }

    [Fact]
    public void firmware_update_ok_failed_and_missing_file()
    {
        string image = Path.GetTempFileName();
        File.WriteAllBytes(image, new byte[] { 1, 2, 3 });
        ui(() => form.fw_file_path.Text = image);
        // The same path is reused three times: a three-byte image succeeds, an empty one fails,
        // and a deleted one gives the missing-file hint.
        Assert.Equal("固件升级成功", hint("fw_update"));
        File.WriteAllBytes(image, new byte[0]);
        Assert.Equal("固件升级失败", hint("fw_update"));
        File.Delete(image);
        Assert.Equal("升级文件不存在", hint("fw_update"));
    }
}
