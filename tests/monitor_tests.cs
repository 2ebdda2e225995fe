/*
 * Runs xUnit tests that drive the running main_form from the test thread. Each test publishes
 * reader frames to the local broker through mosquitto_pub, waits until the UI reflects them, then
 * checks table rows, the device list, chart series and the mqtt tag buffer. The constructor clicks
 * Clear before every test, so each test starts with an empty table, chart, buffer and device list.
 * All tests share the single form started by app, and they run one at a time.
 */
using System.Linq;
using rfid_manage.code;
using Xunit;
using static app;

public class monitor_tests
{
    public monitor_tests() => click("clear_button");

    [Fact]
    public void start_opens_main_form_with_mqtt_connected()
    {
        Assert.True(ui(() => form.Visible && form.chart_disp1 && (form.disp_device.Text == "全部")));
    }

    [Fact]
    public void frames_fill_table_device_list_and_curves_in_place()
    {
        // Per the asserts, this literal frame reports device 12345678 with tag 1020304 at 25 and
        // tag 5060708 at 10; row columns are sequence, tag, device, temperature, time and count.
        publish("AA01785634120204030201C40908070605E803FFFF");
        wait(() => row("5060708") != null);
        Assert.Equal(new[] { "1", "1020304", "12345678", "25" }, row("1020304").Take(4));
        Assert.Equal("10", row("5060708")[3]);
        Assert.Contains("12345678", ui(() => form.disp_device.Items.Cast<string>().ToArray()));

        // The same tags update their rows in place: 2650 hundredths shows as 26.5, tag 5060708's
        // count becomes 2, the table keeps 2 rows and each tag's series gains a second point.
        publish(frame(0x12345678, (0x01020304, 2650), (0x05060708, 1100)));
        wait(() => row("1020304")[3] == "26.5");
        Assert.Equal(new[] { "11", null, "2" }, new[] { row("5060708")[3], null, row("5060708")[5] });
        Assert.Equal(2, ui(() => form.listView1.Items.Count));
        Assert.Equal(new[] { 2, 2 }, ui(() => form.chart1.Series.Select(s => s.Points.Count).ToArray()));
    }

    [Fact]
    public void frame_rules_drop_bad_lengths_and_temperatures()
    {
        // One byte beyond the frame end makes the whole frame dropped, so tag 1020304 never
        // appears.
        publish("AA01785634120204030201C40908070605E803FFFF00");
        // Of these hundredths only 12500 and -4000 reach the table; 12501, -4001, 0 and -1 are all
        // left out.
        publish(frame(7, (0x11, 12501), (0x12, -4001), (0x13, 0), (0x14, -1), (0x15, 12500), (0x16, -4000)));
        wait(() => row("16") != null);
        Assert.Null(row("1020304"));
        Assert.Equal(new[] { "15", "16" }, ui(() => form.listView1.Items.Cast<System.Windows.Forms.ListViewItem>().Select(i => i.SubItems[1].Text).ToArray()));

        // A jump of more than 5.00 is stored, not shown; the next reading is compared with it.
        publish(frame(7, (0x15, 11999)));
        // Tag 15 is the first stored tag, hence index 0; 12500 to 11999 is a change of 5.01, so
        // the buffer takes the new value while the row keeps 125 with count 1.
        wait(() => ui(() => mqtt.rfid_label_buff[0].temp) == 11999);
        Assert.Equal(new[] { "125", "1" }, new[] { row("15")[3], row("15")[5] });
        string time = row("16")[4];
        // 11500 is 4.99 from the stored 11999, so it is shown and counted, while tag 16 repeats
        // -4000 and keeps its count and time.
        publish(frame(7, (0x16, -4000), (0x15, 11500)));
        wait(() => row("15")[3] == "115");
        Assert.Equal(new[] { "2", "1", time }, new[] { row("15")[5], row("16")[5], row("16")[4] });
        // Repeated frames from device 7 add it to the device list only once.
        Assert.Single(ui(() => form.disp_device.Items.Cast<string>().Where(d => d == "7").ToArray()));
    }

    [Fact]
    public void chosen_device_shows_only_its_rows()
    {
        publish(frame(0xA, (0xA1, 100)));
        publish(frame(0xB, (0xB1, 100)));
        wait(() => row("B1") != null);
        // Choosing A rebuilds the table with only A's rows.
        ui(() => form.disp_device.SelectedItem = "A");
        Assert.Equal(new[] { "A" }, ui(() => form.listView1.Items.Cast<System.Windows.Forms.ListViewItem>().Select(i => i.SubItems[2].Text).ToArray()));

        // While A is chosen, a new B tag stays out of the table but a new A tag appears; returning
        // to index 0 shows all four.
        publish(frame(0xB, (0xB2, 100)));
        publish(frame(0xA, (0xA2, 100)));
        wait(() => row("A2") != null);
        Assert.Null(row("B2"));
        ui(() => form.disp_device.SelectedIndex = 0);
        Assert.Equal(4, ui(() => form.listView1.Items.Count));
    }

    [Fact]
    public void curves_check_box_hides_and_shows_every_series()
    {
        publish("AA01785634120204030201C40908070605E803FFFF");
        wait(() => ui(() => form.chart1.Series.Count) == 2);
        // A series added while the box is unchecked is created hidden.
        click_check(false);
        publish(frame(1, (0x99, 100)));
        wait(() => ui(() => form.chart1.Series.Count) == 3);
        Assert.True(ui(() => !form.chart_disp1 && form.chart1.Series.All(s => !s.Enabled)));
        click_check(true);
        Assert.True(ui(() => form.chart_disp1 && form.chart1.Series.All(s => s.Enabled)));
    }

    static void click_check(bool check) => ui(() => ((System.Windows.Forms.CheckBox)form.Controls.Find("chart_check", true)[0]).Checked = check);

    [Fact]
    public void clear_empties_table_curves_devices_and_buffer()
    {
        publish(frame(0xC, (0xC1, 100)));
        wait(() => row("C1") != null);
        click("clear_button");
        Assert.True(ui(() => (form.listView1.Items.Count == 0) && (form.chart1.Series.Count == 0) && (mqtt.tag_numb == 0)));
        Assert.Equal(new[] { "全部" }, ui(() => form.disp_device.Items.Cast<string>().ToArray()));

        publish(frame(0xC, (0xC2, 100)));
        wait(() => row("C2") != null);
        // After a clear, sequence numbers restart at 1 and the old series are gone, so the next
        // tag's series is the first one.
        Assert.Equal("1", row("C2")[0]);
        Assert.Equal("C2", ui(() => form.chart1.Series[0].Name));
    }
}
