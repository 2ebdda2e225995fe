using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using rfid_manage;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the program once, as its Main does, on its own UI thread, and drives it from the test thread.
/// </summary>
static class app
{
    public static main_form form;

    static app()
    {
        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        Thread ui_thread = new Thread(() => typeof(main_form).Assembly.EntryPoint.Invoke(null, null)) { IsBackground = true };
        ui_thread.SetApartmentState(ApartmentState.STA);
        ui_thread.Start();
        wait(() => (main_form.main_form_handle != null) && main_form.main_form_handle.IsHandleCreated);
        main_form started = form = main_form.main_form_handle;
        // The subscription is made by Load's mqtt_init; frames count from when one gets through.
        // (The UI thread must not touch this class's fields before this constructor ends.)
        wait(() => { publish(frame(1, (1, 100))); Thread.Sleep(200); return (int)started.Invoke(new Func<int>(() => started.listView1.Items.Count)) > 0; });
    }

    public static T ui<T>(Func<T> func) => (T)form.Invoke(func);
    public static void ui(Action action) => form.Invoke(action);

    public static void wait(Func<bool> done)
    {
        for (int i = 0; (i < 100) && !done(); i++)
            Thread.Sleep(100);
        Assert.True(done());
    }

    public static void click(string button) => ui(() => ((Button)form.Controls.Find(button, true)[0]).PerformClick());

    /// <summary>Clicks a button that opens the hint dialog, returns its text and closes it.</summary>
    public static string hint(string button)
    {
        form.BeginInvoke(new Action(() => ((Button)form.Controls.Find(button, true)[0]).PerformClick()));
        Form dialog = null;
        wait(() => (dialog = ui(() => Application.OpenForms.OfType<hint_form>().FirstOrDefault())) != null);
        return ui(() => { string text = dialog.Controls[0].Text; dialog.Close(); return text; });
    }

    public static void publish(string payload) => Process.Start("mosquitto_pub", "-h 127.0.0.1 -t rfid_manage/tag -m " + payload).WaitForExit();

    static string hex(uint value, int bytes) => string.Concat(Enumerable.Range(0, bytes).Select(i => ((value >> (8 * i)) & 0xFF).ToString("X2")));

    /// <summary>A reader frame: header, device id, tag count, then id and temperature (hundredths) per tag, low byte first.</summary>
    public static string frame(uint device_id, params (uint id, int temp)[] tags) =>
        "AA01" + hex(device_id, 4) + hex((uint)tags.Length, 1) + string.Concat(tags.Select(t => hex(t.id, 4) + hex((uint)t.temp, 2))) + "FFFF";

    /// <summary>The table row of a tag (its texts), or null.</summary>
    public static string[] row(string tag) => ui(() => form.listView1.Items.Cast<ListViewItem>()
        .Where(item => item.SubItems[1].Text == tag).Select(item => item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()).FirstOrDefault());
}
