// 替代品: MQTTnet 3 客户端 API (NuGet 只有 MQTTnet 5, 不支持 net48).
// 只含 mqtt.cs 调用的成员; 用 System.Net.Sockets 实现 MQTT 3.1.1 (CONNECT, SUBSCRIBE QoS 0, 接收 PUBLISH).
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Client;
using MQTTnet.Client.Options;

namespace MQTTnet
{
    public class MqttApplicationMessage
    {
        public byte[] Payload { get; set; }
    }

    public class MqttApplicationMessageReceivedEventArgs : EventArgs
    {
        public MqttApplicationMessage ApplicationMessage { get; set; }
    }

    public class MqttFactory
    {
        public MqttClient CreateMqttClient()
        {
            return new MqttClient();
        }
    }
}

namespace MQTTnet.Client.Options
{
    public class MqttClientOptions
    {
        public string server, client_id, username, password;
        public int port;
    }

    public class MqttClientOptionsBuilder
    {
        private MqttClientOptions options = new MqttClientOptions();

        public MqttClientOptionsBuilder WithTcpServer(string server, int port)
        {
            options.server = server;
            options.port = port;
            return this;
        }

        public MqttClientOptionsBuilder WithClientId(string client_id)
        {
            options.client_id = client_id;
            return this;
        }

        public MqttClientOptionsBuilder WithCredentials(string username, string password)
        {
            options.username = username;
            options.password = password;
            return this;
        }

        public MqttClientOptions Build()
        {
            return options;
        }
    }
}

namespace MQTTnet.Client
{
    public class MqttClient
    {
        private Action<EventArgs> connected_handler, disconnected_handler;
        private Action<MqttApplicationMessageReceivedEventArgs> received_handler;
        private TcpClient tcp_client;
        private Stream stream;

        public void UseConnectedHandler(Action<EventArgs> handler) { connected_handler = handler; }
        public void UseDisconnectedHandler(Action<EventArgs> handler) { disconnected_handler = handler; }
        public void UseApplicationMessageReceivedHandler(Action<MqttApplicationMessageReceivedEventArgs> handler) { received_handler = handler; }

        /// <summary>
        /// 连接失败时也调用断开处理 (与 MQTTnet 3 一样), 再抛出异常.
        /// </summary>
        public async Task ConnectAsync(MqttClientOptions options)
        {
            try
            {
                tcp_client = new TcpClient();
                await tcp_client.ConnectAsync(options.server, options.port).ConfigureAwait(false);
                stream = tcp_client.GetStream();

                // 协议名 MQTT, 级别 4, 标志: 用户名 + 密码 + 清除会话, 保活 0
                MemoryStream body = new MemoryStream();
                write_string(body, "MQTT");
                // Keep alive is always 0 and both the user name and password flags are always set,
                // even for null values; MQTTnet sends its configured keep alive, pings the broker
                // and omits credentials that are not given.
                body.Write(new byte[] { 4, 0xC2, 0, 0 }, 0, 4);
                write_string(body, options.client_id);
                write_string(body, options.username);
                write_string(body, options.password);
                send_packet(0x10, body.ToArray());

                byte[] connack = read_packet(out byte type);
                if ((type != 0x20) || (connack.Length < 2) || (connack[1] != 0))
                {
                    throw new IOException("MQTT CONNACK 拒绝连接");
                }
            }
            catch
            {
                tcp_client.Close();
                ThreadPool.QueueUserWorkItem(_ => disconnected_handler?.Invoke(EventArgs.Empty));
                throw;
            }

            connected_handler?.Invoke(EventArgs.Empty);
            new Thread(receive_task) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Returns once SUBSCRIBE is written, always with packet identifier 1, and never waits for
        /// SUBACK, which the receive loop skips; MQTTnet 3 completes only after the broker's SUBACK
        /// and returns its result.
        /// </summary>
        public Task SubscribeAsync(string topic)
        {
            MemoryStream body = new MemoryStream();
            body.Write(new byte[] { 0, 1 }, 0, 2);      //报文标识符
            write_string(body, topic);
            body.WriteByte(0);                          //QoS 0
            send_packet(0x82, body.ToArray());
            return Task.CompletedTask;
        }

        private void receive_task()
        {
            try
            {
                while (true)
                {
                    byte[] packet = read_packet(out byte type);
                    if ((type & 0xF0) != 0x30)
                    {
                        continue;
                    }
                    // QoS 0 的 PUBLISH: 主题长度, 主题, 然后是负载
                    int payload_index = 2 + ((packet[0] << 8) | packet[1]);
                    byte[] payload = new byte[packet.Length - payload_index];
                    Array.Copy(packet, payload_index, payload, 0, payload.Length);
                    received_handler?.Invoke(new MqttApplicationMessageReceivedEventArgs { ApplicationMessage = new MqttApplicationMessage { Payload = payload } });
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            tcp_client.Close();
            disconnected_handler?.Invoke(EventArgs.Empty);
        }

        private static void write_string(MemoryStream body, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text ?? "");
            body.WriteByte((byte)(data.Length >> 8));
            body.WriteByte((byte)data.Length);
            body.Write(data, 0, data.Length);
        }

        private void send_packet(byte type, byte[] body)
        {
            MemoryStream packet = new MemoryStream();
            packet.WriteByte(type);
            int length = body.Length;
            do
            {
                packet.WriteByte((byte)((length & 0x7F) | ((length > 0x7F) ? 0x80 : 0)));
                length >>= 7;
            } while (length > 0);
            packet.Write(body, 0, body.Length);
            lock (this)
            {
                stream.Write(packet.ToArray(), 0, (int)packet.Length);
            }
        }

        private byte[] read_packet(out byte type)
        {
            type = read_bytes(1)[0];
            int length = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte digit = read_bytes(1)[0];
                length |= (digit & 0x7F) << shift;
                if ((digit & 0x80) == 0)
                {
                    break;
                }
            }
            return read_bytes(length);
        }

        private byte[] read_bytes(int length)
        {
            byte[] data = new byte[length];
            for (int n = 0; n < length;)
            {
                int read = stream.Read(data, n, length - n);
                if (read <= 0)
                {
                    throw new IOException("MQTT连接已关闭");
                }
                n += read;
            }
            return data;
        }
    }
}
