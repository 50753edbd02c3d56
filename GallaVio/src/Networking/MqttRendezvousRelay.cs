using System.Buffers;
using System.Collections.Concurrent;
using MQTTnet;
using MQTTnet.Protocol;

namespace GallaVio.Networking;

/// <summary>
/// Carries lobby and match packets through a public MQTT broker when peers can't reach each other
/// over direct UDP. All peers of one lobby publish to and subscribe on one topic made from the join
/// code. The brokers come from VOLLI_MQTT_BROKERS (comma list of host:port) and are tried in turn.
/// </summary>
public sealed class MqttRendezvousRelay : IDisposable
{
    private const string DefaultBrokers = "broker.hivemq.com:1883,test.mosquitto.org:1883,broker.emqx.io:1883";

    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentQueue<byte[]> _outgoing = new();
    private readonly SemaphoreSlim _outgoingSignal = new(0);
    private volatile bool _connected;
    private volatile string _activeBroker = string.Empty;
    private string _topic = string.Empty;

    /// <summary>Packets that arrived on the lobby topic, for the game loop to drain.</summary>
    public ConcurrentQueue<byte[]> IncomingPackets { get; } = new();

    public bool IsConnected => _connected;

    /// <summary>Host of the broker in use; empty while not connected.</summary>
    public string ActiveBroker => _activeBroker;

    /// <summary>Returns at once; connecting, subscribing and sending run on a background task.</summary>
    public void ConnectInBackground(string joinCode)
    {
        _topic = $"volli/lobby/{joinCode.ToUpperInvariant()}";
        _ = Task.Run(() => RunAsync(_cts.Token));
    }

    /// <summary>Queues a packet; it goes out as soon as a broker is connected. Never blocks.</summary>
    public void Publish(byte[] packet)
    {
        if (_cts.IsCancellationRequested) return;
        _outgoing.Enqueue(packet);
        _outgoingSignal.Release();
    }

    private async Task RunAsync(CancellationToken ct)
    {
        string brokers = Environment.GetEnvironmentVariable("VOLLI_MQTT_BROKERS") ?? DefaultBrokers;
        string[] list = brokers.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        while (!ct.IsCancellationRequested)
        {
            foreach (string entry in list)
            {
                if (ct.IsCancellationRequested) return;
                int colon = entry.LastIndexOf(':');
                string host = colon > 0 ? entry[..colon] : entry;
                int port = colon > 0 && int.TryParse(entry[(colon + 1)..], out int p) ? p : 1883;

                var client = new MqttClientFactory().CreateMqttClient();
                client.ApplicationMessageReceivedAsync += e =>
                {
                    IncomingPackets.Enqueue(e.ApplicationMessage.Payload.ToArray());
                    return Task.CompletedTask;
                };
                try
                {
                    var options = new MqttClientOptionsBuilder()
                        .WithTcpServer(host, port)
                        .WithClientId($"volli-{Guid.NewGuid():N}")
                        .WithCleanSession()
                        .WithTimeout(TimeSpan.FromSeconds(5))
                        .Build();
                    await client.ConnectAsync(options, ct);
                    // NoLocal keeps our own packets from coming back to us.
                    var filter = new MqttTopicFilterBuilder().WithTopic(_topic).WithNoLocal().Build();
                    await client.SubscribeAsync(filter, ct);

                    _activeBroker = host;
                    _connected = true;
                    await SendLoopAsync(client, ct);
                }
                catch
                {
                }
                finally
                {
                    _connected = false;
                    _activeBroker = string.Empty;
                    if (ct.IsCancellationRequested) _ = DisconnectQuietlyAsync(client);
                    else client.Dispose();
                }
            }

            try { await Task.Delay(1000, ct); } catch { return; }
        }
    }

    private async Task SendLoopAsync(IMqttClient client, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && client.IsConnected)
        {
            // Wakes on a new packet, or every half second to notice a dropped connection.
            await _outgoingSignal.WaitAsync(500, ct);
            while (_outgoing.TryPeek(out byte[]? pkt))
            {
                await client.PublishBinaryAsync(_topic, pkt, MqttQualityOfServiceLevel.AtMostOnce, false, ct);
                // Dequeued only once sent, so a packet is neither lost nor sent twice on reconnect.
                _outgoing.TryDequeue(out _);
            }
        }
    }

    private static async Task DisconnectQuietlyAsync(IMqttClient client)
    {
        try { await client.DisconnectAsync(new MqttClientDisconnectOptionsBuilder().Build()); } catch { }
        client.Dispose();
    }

    /// <summary>Stops the background task; the broker is left without waiting on it.</summary>
    public void Dispose()
    {
        if (_cts.IsCancellationRequested) return;
        _cts.Cancel();
        _connected = false;
    }
}
