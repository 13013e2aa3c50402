// Stand-in for the MQTTnet 3 API that src/Setup/SetupMQTT.cs and src/Service/MQTTService.cs are
// written against. Only MQTTnet 5 is served, so each member here hands on to MQTTnet 5 (extern
// alias Mqtt5), which does the real work.
extern alias Mqtt5;
using System;
using System.Buffers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using MQTTnet.Client;
using MQTTnet.Client.Options;
using MQTTnet.Client.Receiving;
using MQTTnet.Client.Subscribing;
using MQTTnet.Protocol;
using V5 = Mqtt5::MQTTnet;

namespace MQTTnet
{
    public class MqttFactory
    {
        public IMqttClient CreateMqttClient() => new MqttClient(new V5.MqttClientFactory().CreateMqttClient());

        public MqttClientSubscribeOptionsBuilder CreateSubscribeOptionsBuilder() => new MqttClientSubscribeOptionsBuilder();
    }

    public class MqttApplicationMessage
    {
        internal MqttApplicationMessage(V5.MqttApplicationMessage inner) { Inner = inner; }

        internal V5.MqttApplicationMessage Inner { get; }

        public string Topic => Inner.Topic;

        /// <summary>
        /// Each read copies the payload into a new array, unlike MQTTnet 3, where Payload is a
        /// settable byte array returned as stored.
        /// </summary>
        public byte[] Payload => Inner.Payload.ToArray();
    }

    public class MqttApplicationMessageBuilder
    {
        private readonly V5.MqttApplicationMessageBuilder _inner = new V5.MqttApplicationMessageBuilder();

        public MqttApplicationMessageBuilder WithTopic(string topic) { _inner.WithTopic(topic); return this; }

        public MqttApplicationMessageBuilder WithPayload(string payload) { _inner.WithPayload(payload); return this; }

        public MqttApplicationMessage Build() => new MqttApplicationMessage(_inner.Build());
    }

    public class MqttApplicationMessageReceivedEventArgs
    {
        public MqttApplicationMessageReceivedEventArgs(MqttApplicationMessage applicationMessage) { ApplicationMessage = applicationMessage; }

        public MqttApplicationMessage ApplicationMessage { get; }

        public bool AutoAcknowledge { get; set; } = true;
    }
}

namespace MQTTnet.Protocol
{
    /// <summary>
    /// Only AtMostOnce is defined here; MQTTnet 3 also has AtLeastOnce and ExactlyOnce.
    /// </summary>
    public enum MqttQualityOfServiceLevel { AtMostOnce }
}

namespace MQTTnet.Client.Options
{
    /// <summary>
    /// Empty here; in MQTTnet 3 this interface exposes the client settings such as ClientId.
    /// </summary>
    public interface IMqttClientOptions { }

    public class MqttClientOptions : IMqttClientOptions
    {
        internal MqttClientOptions(V5.MqttClientOptions inner) { Inner = inner; }

        internal V5.MqttClientOptions Inner { get; }
    }

    public class MqttClientOptionsBuilder
    {
        private readonly V5.MqttClientOptionsBuilder _inner = new V5.MqttClientOptionsBuilder();

        public MqttClientOptionsBuilder WithTcpServer(string server, int? port = null) { _inner.WithTcpServer(server, port); return this; }

        public MqttClientOptionsBuilder WithCredentials(string username, string password) { _inner.WithCredentials(username, password); return this; }

        public MqttClientOptionsBuilder WithClientId(string clientId) { _inner.WithClientId(clientId); return this; }

        public MqttClientOptionsBuilder WithCleanSession(bool value = true) { _inner.WithCleanSession(value); return this; }

        public IMqttClientOptions Build() => new MqttClientOptions(_inner.Build());
    }
}

namespace MQTTnet.Client.Subscribing
{
    public class MqttClientSubscribeOptions
    {
        internal MqttClientSubscribeOptions(V5.MqttClientSubscribeOptions inner) { Inner = inner; }

        internal V5.MqttClientSubscribeOptions Inner { get; }
    }

    public class MqttClientSubscribeOptionsBuilder
    {
        private readonly V5.MqttClientSubscribeOptionsBuilder _inner = new V5.MqttClientSubscribeOptionsBuilder();

        public MqttClientSubscribeOptionsBuilder WithTopicFilter(string topic, MqttQualityOfServiceLevel qualityOfServiceLevel = MqttQualityOfServiceLevel.AtMostOnce)
        {
            _inner.WithTopicFilter(topic, (Mqtt5::MQTTnet.Protocol.MqttQualityOfServiceLevel)qualityOfServiceLevel);
            return this;
        }

        public MqttClientSubscribeOptions Build() => new MqttClientSubscribeOptions(_inner.Build());
    }
}

namespace MQTTnet.Client.Receiving
{
    public class MqttApplicationMessageReceivedHandlerDelegate
    {
        private readonly Action<MqttApplicationMessageReceivedEventArgs> _handler;

        public MqttApplicationMessageReceivedHandlerDelegate(Action<MqttApplicationMessageReceivedEventArgs> handler) { _handler = handler; }

        public void HandleApplicationMessageReceived(MqttApplicationMessageReceivedEventArgs eventArgs) => _handler(eventArgs);
    }
}

namespace MQTTnet.Client
{
    public interface IMqttClient : IDisposable
    {
        bool IsConnected { get; }

        MqttApplicationMessageReceivedHandlerDelegate ApplicationMessageReceivedHandler { get; set; }

        Task<MqttClientAuthenticateResult> ConnectAsync(IMqttClientOptions options, CancellationToken cancellationToken = default);

        Task SubscribeAsync(MqttClientSubscribeOptions options);

        Task SubscribeAsync(string topic);

        Task PublishAsync(MqttApplicationMessage applicationMessage, CancellationToken cancellationToken);
    }

    public class MqttClient : IMqttClient
    {
        private readonly V5.IMqttClient _inner;

        public MqttClient(V5.IMqttClient inner)
        {
            _inner = inner;
            _inner.ApplicationMessageReceivedAsync += e =>
            {
                var eventArgs = new MqttApplicationMessageReceivedEventArgs(new MqttApplicationMessage(e.ApplicationMessage));
                ApplicationMessageReceivedHandler?.HandleApplicationMessageReceived(eventArgs);
                e.AutoAcknowledge = eventArgs.AutoAcknowledge;
                return Task.CompletedTask;
            };
        }

        public bool IsConnected => _inner.IsConnected;

        public MqttApplicationMessageReceivedHandlerDelegate ApplicationMessageReceivedHandler { get; set; }

        public async Task<MqttClientAuthenticateResult> ConnectAsync(IMqttClientOptions options, CancellationToken cancellationToken = default)
        {
            await _inner.ConnectAsync(((MqttClientOptions)options).Inner, cancellationToken);
            // The returned result carries no data, unlike MQTTnet 3, whose result holds the
            // broker's result code.
            return new MqttClientAuthenticateResult();
        }

        /// <summary>
        /// Takes no cancellation token and returns no subscribe result; MQTTnet 3 takes a token and
        /// returns a MqttClientSubscribeResult.
        /// </summary>
        public Task SubscribeAsync(MqttClientSubscribeOptions options) => _inner.SubscribeAsync(options.Inner, CancellationToken.None);

        public Task SubscribeAsync(string topic) => SubscribeAsync(new MqttClientSubscribeOptionsBuilder().WithTopicFilter(topic).Build());

        /// <summary>
        /// Returns a plain Task, so no publish result reaches the caller; MQTTnet 3 returns a
        /// MqttClientPublishResult.
        /// </summary>
        public Task PublishAsync(MqttApplicationMessage applicationMessage, CancellationToken cancellationToken) =>
            _inner.PublishAsync(applicationMessage.Inner, cancellationToken);

        public void Dispose() => _inner.Dispose();
    }

    public class MqttClientAuthenticateResult
    {
    }

    public static class MqttClientExtensions
    {
        public static IMqttClient UseApplicationMessageReceivedHandler(this IMqttClient client, Action<MqttApplicationMessageReceivedEventArgs> handler)
        {
            client.ApplicationMessageReceivedHandler = new MqttApplicationMessageReceivedHandlerDelegate(handler);
            return client;
        }
    }
}

namespace MQTTnet.Server
{
    public class MqttServerOptionsBuilder
    {
        private readonly Mqtt5::MQTTnet.Server.MqttServerOptionsBuilder _inner = new Mqtt5::MQTTnet.Server.MqttServerOptionsBuilder();

        public MqttServerOptionsBuilder WithDefaultEndpoint() { _inner.WithDefaultEndpoint(); return this; }

        public MqttServerOptions Build() => new MqttServerOptions(_inner.Build());
    }

    public class MqttServerOptions
    {
        internal MqttServerOptions(Mqtt5::MQTTnet.Server.MqttServerOptions inner) { Inner = inner; }

        internal Mqtt5::MQTTnet.Server.MqttServerOptions Inner { get; }
    }
}

namespace MQTTnet.AspNetCore.Extensions
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddMqttConnectionHandler(this IServiceCollection services) =>
            Mqtt5::MQTTnet.AspNetCore.ServiceCollectionExtensions.AddMqttConnectionHandler(services);
    }
}
