// Stand-in for the M2Mqtt client library, which no package registry here serves: an MQTT 3.1.1
// client over plain TCP with only what CheckUpdate calls. QoS 0 to 2 both ways; a reader thread
// answers the broker's packets and raises MqttMsgPublishReceived. No call waits on that thread,
// so the event handler may call Unsubscribe and Disconnect.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace uPLibrary.Networking.M2Mqtt
{
    public enum MqttSslProtocols
    {
        None
    }

    public class MqttClient
    {
        private const byte CONNECT = 1, CONNACK = 2, PUBLISH = 3, PUBACK = 4, PUBREC = 5, PUBREL = 6,
            PUBCOMP = 7, SUBSCRIBE = 8, UNSUBSCRIBE = 10, DISCONNECT = 14;

        private readonly string brokerHost;
        private readonly int brokerPort;
        private TcpClient tcpClient;
        private NetworkStream stream;
        private readonly object writeLock = new object();
        private readonly HashSet<int> receivedQos2 = new HashSet<int>();
        private int lastMessageId;

        public delegate void MqttMsgPublishEventHandler(object sender, MqttMsgPublishEventArgs e);

        public event MqttMsgPublishEventHandler MqttMsgPublishReceived;

        public bool IsConnected { get; private set; }

        public MqttClient(string brokerHostName, int brokerPort, bool secure, X509Certificate caCert,
            X509Certificate clientCert, MqttSslProtocols sslProtocol)
        {
            brokerHost = brokerHostName;
            this.brokerPort = brokerPort;
        }

        /// <summary>Connects with a clean session; throws when the broker can't be reached or refuses.</summary>
        public void Connect(string clientId)
        {
            tcpClient = new TcpClient(brokerHost, brokerPort);
            stream = tcpClient.GetStream();
            MemoryStream body = new MemoryStream();
            WriteString(body, "MQTT");
            body.WriteByte(4);              // protocol level 3.1.1
            body.WriteByte(0x02);           // clean session
            body.WriteByte(0);
            body.WriteByte(0);              // no keep alive
            WriteString(body, clientId);
            Send(CONNECT << 4, body);

            byte[] connack = ReadPacket(out int type);
            if (type >> 4 != CONNACK || connack.Length < 2 || connack[1] != 0)
            {
                tcpClient.Close();
                throw new IOException("MQTT connection refused");
            }
            IsConnected = true;
            Thread reader = new Thread(ReadLoop);
            reader.IsBackground = true;
            reader.Start();
        }

        public ushort Subscribe(string[] topics, byte[] qosLevels)
        {
            ushort messageId = NextMessageId();
            MemoryStream body = new MemoryStream();
            WriteUInt16(body, messageId);
            for (int i = 0; i < topics.Length; i++)
            {
                WriteString(body, topics[i]);
                body.WriteByte(qosLevels[i]);
            }
            Send(SUBSCRIBE << 4 | 0x02, body);
            return messageId;
        }

        public ushort Unsubscribe(string[] topics)
        {
            ushort messageId = NextMessageId();
            MemoryStream body = new MemoryStream();
            WriteUInt16(body, messageId);
            foreach (string topic in topics)
            {
                WriteString(body, topic);
            }
            Send(UNSUBSCRIBE << 4 | 0x02, body);
            return messageId;
        }

        public ushort Publish(string topic, byte[] message, byte qosLevel, bool retain)
        {
            ushort messageId = 0;
            MemoryStream body = new MemoryStream();
            WriteString(body, topic);
            if (qosLevel > 0)
            {
                messageId = NextMessageId();
                WriteUInt16(body, messageId);
            }
            body.Write(message, 0, message.Length);
            Send(PUBLISH << 4 | qosLevel << 1 | (retain ? 1 : 0), body);
            return messageId;
        }

        public void Disconnect()
        {
            if (!IsConnected)
            {
                return;
            }
            try
            {
                Send(DISCONNECT << 4, new MemoryStream());
            }
            finally
            {
                IsConnected = false;
                tcpClient.Close();
            }
        }

        private void ReadLoop()
        {
            try
            {
                while (IsConnected)
                {
                    byte[] packet = ReadPacket(out int type);
                    int flags = type & 0x0F;
                    switch (type >> 4)
                    {
                        case PUBLISH:
                            ReceivePublish(packet, flags);
                            break;
                        case PUBREC:
                            SendAck(PUBREL << 4 | 0x02, packet);
                            break;
                        case PUBREL:
                            lock (receivedQos2)
                            {
                                receivedQos2.Remove(packet[0] << 8 | packet[1]);
                            }
                            SendAck(PUBCOMP << 4, packet);
                            break;
                    }
                }
            }
            catch (Exception)
            {
                // the connection was closed: by Disconnect, or by the broker
            }
            IsConnected = false;
        }

        private void ReceivePublish(byte[] packet, int flags)
        {
            int qos = (flags >> 1) & 0x03;
            int topicLength = packet[0] << 8 | packet[1];
            string topic = Encoding.UTF8.GetString(packet, 2, topicLength);
            int offset = 2 + topicLength;
            int messageId = 0;
            if (qos > 0)
            {
                messageId = packet[offset] << 8 | packet[offset + 1];
                offset += 2;
            }
            byte[] message = new byte[packet.Length - offset];
            Array.Copy(packet, offset, message, 0, message.Length);

            bool duplicate = false;
            if (qos == 1)
            {
                SendAck(PUBACK << 4, packet, offset - 2);
            }
            else if (qos == 2)
            {
                lock (receivedQos2)
                {
                    duplicate = !receivedQos2.Add(messageId);
                }
                SendAck(PUBREC << 4, packet, offset - 2);
            }
            if (!duplicate && MqttMsgPublishReceived != null)
            {
                MqttMsgPublishReceived(this, new MqttMsgPublishEventArgs(topic, message));
            }
        }

        private void SendAck(int header, byte[] packet, int idOffset = 0)
        {
            Send(header, new MemoryStream(packet, idOffset, 2));
        }

        private ushort NextMessageId()
        {
            int id = Interlocked.Increment(ref lastMessageId) % 0xFFFF;
            return (ushort)(id == 0 ? 1 : id);
        }

        private void Send(int header, MemoryStream body)
        {
            byte[] payload = body.ToArray();
            MemoryStream packet = new MemoryStream();
            packet.WriteByte((byte)header);
            int length = payload.Length;
            do
            {
                byte digit = (byte)(length % 128);
                length /= 128;
                packet.WriteByte(length > 0 ? (byte)(digit | 0x80) : digit);
            } while (length > 0);
            packet.Write(payload, 0, payload.Length);
            lock (writeLock)
            {
                stream.Write(packet.GetBuffer(), 0, (int)packet.Length);
            }
        }

        private byte[] ReadPacket(out int type)
        {
            type = ReadByte();
            int length = 0, multiplier = 1, digit;
            do
            {
                digit = ReadByte();
                length += (digit & 0x7F) * multiplier;
                multiplier *= 128;
            } while ((digit & 0x80) != 0);
            byte[] packet = new byte[length];
            int read = 0;
            while (read < length)
            {
                int n = stream.Read(packet, read, length - read);
                if (n <= 0)
                {
                    throw new IOException("MQTT connection closed");
                }
                read += n;
            }
            return packet;
        }

        private int ReadByte()
        {
            int b = stream.ReadByte();
            if (b < 0)
            {
                throw new IOException("MQTT connection closed");
            }
            return b;
        }

        private static void WriteString(MemoryStream body, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            WriteUInt16(body, bytes.Length);
            body.Write(bytes, 0, bytes.Length);
        }

        private static void WriteUInt16(MemoryStream body, int value)
        {
            body.WriteByte((byte)(value >> 8));
            body.WriteByte((byte)value);
        }
    }
}
