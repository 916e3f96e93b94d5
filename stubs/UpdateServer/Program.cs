// Stand-in for the maker's update server, which CheckUpdate asks over MQTT.
// Usage: dotnet UpdateServer.dll <port> <file> <version>
// An MQTT broker on <port>: when a client publishes to "checkExeUpdate", it publishes to
// "<client id>/updateWebSDK" the JSON that CheckUpdate reads. On <port>+1 it answers every TCP
// connection that sends something with the file's bytes, then closes it.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using MQTTnet;
using MQTTnet.Server;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: UpdateServer <port> <file> <version>");
    return 1;
}
int port = int.Parse(args[0]);
string file = args[1];
int version = int.Parse(args[2]);

var factory = new MqttServerFactory();
var options = factory.CreateServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointPort(port).Build();
using var server = factory.CreateMqttServer(options);
server.InterceptingPublishAsync += e =>
{
    if (e.ApplicationMessage.Topic != "checkExeUpdate")
    {
        return Task.CompletedTask;
    }
    string json = JsonSerializer.Serialize(new Dictionary<string, object>
    {
        ["UpdateClientId"] = e.ClientId,
        ["UpdateExeName"] = Path.GetFileName(file),
        ["UpdateExeSize"] = new FileInfo(file).Length,
        ["UpdateExeYesNo"] = 1,
        ["UpdateExeVersion"] = version,
    });
    var reply = new MqttApplicationMessageBuilder().WithTopic(e.ClientId + "/updateWebSDK").WithPayload(json)
        .WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.ExactlyOnce).Build();
    _ = Task.Run(() => server.InjectApplicationMessage(new InjectedMqttApplicationMessage(reply)));
    return Task.CompletedTask;
};
await server.StartAsync();

var listener = new TcpListener(IPAddress.Any, port + 1);
listener.Start();
Console.WriteLine($"update server: MQTT on {port}, file on {port + 1}: {file} version {version}");
while (true)
{
    TcpClient client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(async () =>
    {
        using (client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                if (await stream.ReadAsync(new byte[256]) > 0)
                {
                    await stream.WriteAsync(await File.ReadAllBytesAsync(file));
                }
            }
            catch (IOException)
            {
                // the client went away
            }
        }
    });
}
