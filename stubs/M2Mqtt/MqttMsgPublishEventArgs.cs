// Stand-in for the M2Mqtt client library (see MqttClient.cs): the message a broker delivered.
using System;

namespace uPLibrary.Networking.M2Mqtt.Messages
{
    public class MqttMsgPublishEventArgs : EventArgs
    {
        public MqttMsgPublishEventArgs(string topic, byte[] message)
        {
            Topic = topic;
            Message = message;
        }

        public string Topic { get; private set; }

        public byte[] Message { get; private set; }
    }
}
