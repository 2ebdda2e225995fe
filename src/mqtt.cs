/*
 * Receives RFID temperature readings over MQTT and shows them in the main form. mqtt_init reads
 * broker settings from a config file, connects, subscribes to one topic and passes each message
 * payload to mqtt_tabel_update. That method checks the length and decodes a device id and a list
 * of label records from hex text. On the UI thread it then filters the readings and updates a
 * fixed buffer of known tags, the list view, the device filter combo and one chart series per tag.
 * The buffer and tag_numb are static, so the new object made for each message sees all earlier
 * tags, and buffer slot n is expected to match chart series n.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

using System.IO;
using System.Drawing;
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Client.Options;


namespace rfid_manage.code
{
    class mqtt
    {
        /// <summary>
        /// One entry per distinct label: the latest temperature in hundredths (displays divide by
        /// 100), the time of the last accepted reading and how many readings were accepted.
        /// </summary>
        public struct _rfid_label_buff
        {
            public int label_id;
            public int device_id;
            public short temp;
            public DateTime time;
            public UInt32 count;
        }

        public const string MQTT_CONFIG_FILE = "./mqtt_config/mqtt_config";
        private const int TAG_SIZE = 1024;
        /// <summary>
        /// Number of used slots in rfid_label_buff. Lookups ignore slots at and above it, and it
        /// never passes TAG_SIZE (1024).
        /// </summary>
        public static int tag_numb = 0;
        public static _rfid_label_buff[] rfid_label_buff = new _rfid_label_buff[TAG_SIZE];

        private MqttClient mqttClient = null;

        public static async Task mqtt_init()
        {
            if (!File.Exists(MQTT_CONFIG_FILE))
            {
                Console.WriteLine("MQTT配置文件不存在");
                return;
            }

            string mqtt_config = File.ReadAllText(MQTT_CONFIG_FILE);
            // Newlines are stripped and the text is split on the five key names, so values are
            // taken by position: the file must list server, port, username, password and subject
            // in that order. RemoveEmptyEntries drops empty values, which shifts the rest. Fewer
            // than five entries throws IndexOutOfRangeException, and a non-numeric port makes
            // int.Parse throw.
            mqtt_config = mqtt_config.Replace("\r\n", null).Replace("\n", null);
            string[] sArray = mqtt_config.Split(new string[] { "mqtt_server=", "mqtt_port=", "mqtt_username=", "mqtt_password=", "mqtt_recv_subject=" }, StringSplitOptions.RemoveEmptyEntries);
            string mqtt_server = sArray[0];
            int mqtt_port = int.Parse(sArray[1]);
            string mqtt_username = sArray[2];
            string mqtt_password = sArray[3];
            string mqtt_recv_subject = sArray[4];

            // A new random GUID client id is used on every call, including each reconnect.
            var options = new MqttClientOptionsBuilder()
                .WithTcpServer(mqtt_server, mqtt_port)
                .WithClientId(Guid.NewGuid().ToString())
                .WithCredentials(mqtt_username, mqtt_password)
                .Build();

            var mqttClient = new MqttFactory().CreateMqttClient();

            mqttClient.UseConnectedHandler(e =>
            {
                Console.WriteLine("MQTT连接成功");
            });

            mqttClient.UseDisconnectedHandler(e =>
            {
                // Reconnecting re-reads the config and builds a new client. The call is not
                // awaited, so the log line prints first; a failure is logged when it ends.
                mqtt_init().ContinueWith(t => Console.WriteLine(t.Exception.InnerException.Message), TaskContinuationOptions.OnlyOnFaulted);
                Console.WriteLine("MQTT连接断开");
            });

            // The payload is decoded as UTF-8 and handled off the UI thread; a fresh mqtt object
            // is enough because everything it uses is static or on the form.
            mqttClient.UseApplicationMessageReceivedHandler(e =>
            {
                string rt = Encoding.UTF8.GetString(e.ApplicationMessage.Payload);
                    Console.WriteLine(rt);
                mqtt mqtt = new mqtt();
                mqtt.mqtt_tabel_update(rt);
            });

            // The topic is subscribed only after ConnectAsync completes, and a failure in either
            // call surfaces through the returned task.
            await mqttClient.ConnectAsync(options);
            await mqttClient.SubscribeAsync(mqtt_recv_subject);
        }

        /// <summary>
        /// Maps one ASCII hex digit of either case to 0-15, e.g. 'A' (0x41) gives 10 and 'f' (0x66)
        /// gives 15. Any other character is logged and counts as 0, so bad input gives a wrong
        /// value, not an exception.
        /// </summary>
        private int ascii_to_hex(int ascii)
        {
            int hex = 0;

            if ((ascii >= 0x30) && (ascii <= 0x39))
            {
                hex = ascii - 0x30;
            }else if((ascii >= 0x41) && (ascii <= 0x46))
            {
                hex = ascii - 0x41 + 10;
            }else if((ascii >= 0x61) && (ascii <= 0x66))
            {
                hex = ascii - 0x61 + 10;
            }
            else
            {
                Console.WriteLine("ascii error = " + ascii.ToString());
            }

            return hex;
        }

        private void mqtt_tabel_update(string Payload)
        {
            int device_id = 0;
            int numb = 0;

            // 18 is the length of a payload with no labels: 4 unread leading characters, 8 for the
            // device id, 2 for the label count and 4 unread trailing characters.
            if (Payload.Length < 18)
            {
                Console.WriteLine("Payload.Length error < 18");
                return;
            }

            // The label count is one hex byte at characters 12-13, so 0-255; e.g. "02" means two
            // 12-character records and a required length of 18 + 24 = 42.
            int label_numb = ascii_to_hex(Payload[12])*16 + ascii_to_hex(Payload[13]);
            if(Payload.Length != (18 + label_numb * 12))
            {
                Console.WriteLine("Payload.Length error = " + Payload.Length.ToString());
                Console.WriteLine("label_numb = " + label_numb.ToString());
                return;
            }

            // Each pair of hex characters is one byte, least significant byte first, e.g. the
            // characters "78563412" give 0x12345678.
            device_id |= ascii_to_hex(Payload[4]) << 4;
            device_id |= ascii_to_hex(Payload[5]) << 0;
            device_id |= ascii_to_hex(Payload[6]) << 12;
            device_id |= ascii_to_hex(Payload[7]) << 8;
            device_id |= ascii_to_hex(Payload[8]) << 20;
            device_id |= ascii_to_hex(Payload[9]) << 16;
            device_id |= ascii_to_hex(Payload[10]) << 28;
            device_id |= ascii_to_hex(Payload[11]) << 24;
            Console.WriteLine("Payload.Length = " + Payload.Length.ToString());
            Console.WriteLine("label_numb = " + label_numb.ToString());

            // Records are decoded and controls touched on the UI thread; BeginUpdate and EndUpdate
            // hold list view redraws until the whole batch is done.
            main_form.main_form_handle.BeginInvoke(new Action(() =>
            {
                main_form.main_form_handle.listView1.BeginUpdate();
                for (int i = 0; i < label_numb; i++)
                {
                    int label_id = 0;
                    short temp = 0;

                    // Record i starts at 14 + 12*i: 8 characters of label id in the same byte
                    // order as the device id, then 4 of temperature.
                    label_id |= ascii_to_hex(Payload[14 + i*12]) << 4;
                    label_id |= ascii_to_hex(Payload[15 + i*12]) << 0;
                    label_id |= ascii_to_hex(Payload[16 + i*12]) << 12;
                    label_id |= ascii_to_hex(Payload[17 + i*12]) << 8;
                    label_id |= ascii_to_hex(Payload[18 + i*12]) << 20;
                    label_id |= ascii_to_hex(Payload[19 + i*12]) << 16;
                    label_id |= ascii_to_hex(Payload[20 + i*12]) << 28;
                    label_id |= ascii_to_hex(Payload[21 + i*12]) << 24;

                    // Two bytes, low byte first; the short cast makes a high nibble of 8 or more
                    // negative. E.g. "C409" gives 0x09C4 = 2500, shown as 25.00.
                    temp |= (short)(ascii_to_hex(Payload[22 + i*12]) << 4);
                    temp |= (short)(ascii_to_hex(Payload[23 + i*12]) << 0);
                    temp |= (short)(ascii_to_hex(Payload[24 + i*12]) << 12);
                    temp |= (short)(ascii_to_hex(Payload[25 + i*12]) << 8);

                    // Readings above 12500 or below -4000 (125.00 and -40.00 after dividing by
                    // 100), and the values 0 and -1, are logged and skipped.
                    if((temp > 12500) || (temp < -4000) || (temp == -1) || (temp == 0))
                    {
                        Console.WriteLine("label_id = " + label_id.ToString());
                        Console.WriteLine("temp = " + temp.ToString());
                        continue;
                    }
                    numb = 0;
                    // Linear search of the used slots: a match leaves numb below tag_numb,
                    // otherwise numb ends equal to tag_numb and the label counts as new.
                    for (; numb < tag_numb; numb++)
                    {
                        if (rfid_label_buff[numb].label_id == label_id)
                        {
                            // When the temperature equals the stored one, nothing changes: no
                            // count, no table update, no chart point.
                            if (rfid_label_buff[numb].temp == temp)
                                break;

                            // The stored temperature takes the new value before the jump check, so
                            // a rejected reading still becomes the baseline for the next one.
                            short temp_value = (short)(rfid_label_buff[numb].temp - temp);
                            rfid_label_buff[numb].temp = temp;

                            // A change of more than 500 (5.00 after scaling) stops here with no
                            // count, row or chart point. E.g. 2500 then 3100 gives -600 and stops,
                            // while 2500 then 2600 gives -100 and goes on.
                            if ((temp_value > 500) || (temp_value < -500))
                            {
                                break;
                            }

                            rfid_label_buff[numb].label_id = label_id;
                            rfid_label_buff[numb].device_id = device_id;
                            rfid_label_buff[numb].temp = temp;
                            rfid_label_buff[numb].time = DateTime.Now;
                            rfid_label_buff[numb].count++;

                            // Filter: index 0 shows every device; otherwise the selected text must
                            // equal the id as uppercase hex without leading zeros, e.g. 0x00AB12
                            // as "AB12". The chart gets the point either way.
                            if ((main_form.main_form_handle.disp_device.SelectedIndex == 0) || (device_id.ToString("X") == main_form.main_form_handle.disp_device.Text))
                            {
                                add_tabel_data(device_id, label_id, temp, DateTime.Now, rfid_label_buff[numb].count);
                            }
                            add_chart_temp_data(numb, DateTime.Now.ToOADate(), temp / 100.0);
                            break;
                        }
                    }

                    if (numb >= tag_numb)
                    {
                        // Once 1024 tags are stored, further new labels are dropped; known labels
                        // still update.
                        if (tag_numb >= TAG_SIZE)
                        {
                            Console.WriteLine("tag_numb error >= " + TAG_SIZE.ToString());
                            continue;
                        }

                        rfid_label_buff[tag_numb].label_id = label_id;
                        rfid_label_buff[tag_numb].device_id = device_id;
                        rfid_label_buff[tag_numb].temp = temp;
                        rfid_label_buff[tag_numb].time = DateTime.Now;
                        // The first reading counts as 1, as the table shows it.
                        rfid_label_buff[tag_numb].count = 1;

                        // The device id joins the filter combo the first time any of its labels is
                        // seen, matched on the same hex text the filter compares.
                        int num = main_form.main_form_handle.disp_device.Items.Count;
                        int nx = 0;
                        for (; nx < num; nx++)
                        {
                            string ssx = main_form.main_form_handle.disp_device.Items[nx].ToString();
                            if (ssx == device_id.ToString("X"))
                            {
                                break;
                            }
                        }

                        if (num == nx)
                        {
                            main_form.main_form_handle.disp_device.Items.Add(device_id.ToString("X"));
                        }

                        if ((main_form.main_form_handle.disp_device.SelectedIndex == 0) || (device_id.ToString("X") == main_form.main_form_handle.disp_device.Text))
                        {
                            add_tabel_data(device_id, label_id, temp, DateTime.Now, 1); //第一次扫描到
                        }

                        // The series is created at index tag_numb before the counter moves on, so
                        // the buffer slot and series index stay equal for later
                        // add_chart_temp_data calls.
                        create_chart_temp_data(tag_numb, label_id.ToString("X"), DateTime.Now.ToOADate(), temp / 100.0);
                        tag_numb++;
                    }
                }
                main_form.main_form_handle.listView1.EndUpdate();
            }));
        }

        /// <summary>
        /// Updates the list view row whose column 1 holds the label id, or appends a new row.
        /// Columns are row number, label, device, temperature, time and count. It must run on the
        /// UI thread, as both callers here do.
        /// </summary>
        public void add_tabel_data(int i_device_id, int i_label_id, short i_temp, DateTime dt, UInt32 count)
        {
            //写入listview
            string label_id = i_label_id.ToString("X");
            string device_id = i_device_id.ToString("X");
            // Hundredths become a plain number in the current culture, e.g. 2500 gives "25" and
            // 2550 gives "25.5".
            string temp = (i_temp / 100.0f).ToString();
            string time = dt.ToString();

            //如果表格里存在label_id, 则替换
            int numb = 0;
            int index = main_form.main_form_handle.listView1.Items.Count;
            // A match replaces columns 2-5 in place and returns, so a label never gets a second
            // row.
            for (numb = 0; numb != index; numb++)
            {
                if (main_form.main_form_handle.listView1.Items[numb].SubItems[1].Text == label_id)
                {
                    main_form.main_form_handle.listView1.Items[numb].SubItems[2].Text = device_id;
                    main_form.main_form_handle.listView1.Items[numb].SubItems[3].Text = temp;
                    main_form.main_form_handle.listView1.Items[numb].SubItems[4].Text = time;
                    main_form.main_form_handle.listView1.Items[numb].SubItems[5].Text = count.ToString();
                    return;
                }
            }

            //表格里不存在则添加
            ListViewItem listViewItem = new ListViewItem((index + 1).ToString());
            // The displayed row number is 1-based, while ImageIndex takes the 0-based position.
            listViewItem.ImageIndex = index;
            listViewItem.SubItems.Add(label_id);
            listViewItem.SubItems.Add(device_id);
            listViewItem.SubItems.Add(temp);
            listViewItem.SubItems.Add(time);
            listViewItem.SubItems.Add(count.ToString());
            main_form.main_form_handle.listView1.Items.Add(listViewItem);
        }

        /// <summary>
        /// number_id is the rfid_label_buff slot and must name the series create_chart_temp_data
        /// made for that label.
        /// </summary>
        private void add_chart_temp_data(int number_id, double x, double y)
        {
            main_form.main_form_handle.chart1.Series[number_id].Points.AddXY(x, y);
        }


        /// <summary>
        /// Adds a series named after the label id, then addresses it as Series[number_id], so the
        /// series count must equal number_id before the add. Visibility follows chart_disp1 when
        /// the series is created, and the series plots date-time X values against the scaled
        /// temperature.
        /// </summary>
        private void create_chart_temp_data(int number_id, string serie_id, double x, double y)
        {

            main_form.main_form_handle.chart1.Series.Add(new Series(serie_id));
            main_form.main_form_handle.chart1.Series[number_id].ToolTip = "节点：#SERIESNAME" + "\r" + "温度：#VALY" + "\r" + "时间：#VALX";


            if (main_form.main_form_handle.chart_disp1 == true)
            {
                main_form.main_form_handle.chart1.Series[number_id].Enabled = true;
            }
            else
            {
                main_form.main_form_handle.chart1.Series[number_id].Enabled = false;
            }
            main_form.main_form_handle.chart1.Series[number_id].ChartArea = "ChartArea1";

            main_form.main_form_handle.chart1.Series[number_id].ChartType = SeriesChartType.Line;
            main_form.main_form_handle.chart1.Series[number_id].XValueType = ChartValueType.DateTime;
            main_form.main_form_handle.chart1.Series[number_id].Points.AddXY(x, y);

            /*曲线设置*/
            main_form.main_form_handle.chart1.Series[number_id].Color = Color.Red;			                //设置线条颜色
            main_form.main_form_handle.chart1.Series[number_id].BorderWidth = 1;				            //曲线的宽度

            //数据点的样式
            main_form.main_form_handle.chart1.Series[number_id].MarkerBorderColor = Color.Red;			//设置数据点外围框的颜色
            main_form.main_form_handle.chart1.Series[number_id].MarkerBorderWidth = 3;			        //数据点的大小
            main_form.main_form_handle.chart1.Series[number_id].MarkerColor = Color.Red;			        //数据点的颜色
            main_form.main_form_handle.chart1.Series[number_id].MarkerSize = 5;			                //数据点的大小
            main_form.main_form_handle.chart1.Series[number_id].MarkerStyle = MarkerStyle.Circle;       //数据点的形状
        }

        /// <summary>
        /// Only the counter is reset: old slot contents stay until overwritten, the next new label
        /// takes slot 0, and this method leaves the list view, chart and filter combo untouched.
        /// </summary>
        public void clear_tag_buff()
        {
            tag_numb = 0;
        }
    }
}
