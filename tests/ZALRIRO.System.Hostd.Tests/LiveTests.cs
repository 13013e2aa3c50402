/*
 * Runs the live path end to end. A SignalR client joins deviceHub by long polling through the test
 * server, and lines are published to the MQTT broker named in AppSettings. The test then waits
 * until the hub pushes the inlet and outlet lists and the MeasurementPoint rows change. Other
 * tests call MQTTService.PublishMsg from the container and check that the MQTT connection handler
 * is registered. Until polls with a ten-second limit so the asynchronous pushes have time to
 * arrive.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Client.Options;
using Xunit;
using ZALRIRO.System.Common;
using ZALRIRO.System.Hostd.Service;
using ZALRIRO.System.Model;

namespace ZALRIRO.System.Hostd.Tests;

public class LiveTests : AppTest
{
    public LiveTests(AppFixture app) : base(app) { }

    private static IMqttClient Broker()
    {
        var client = new MqttFactory().CreateMqttClient();
        // A fresh GUID client id per connection keeps the broker from treating two test clients as
        // one and dropping the earlier one.
        client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer(AppSettings.Configuration["MQTT:ServerHost"], int.Parse(AppSettings.Configuration["MQTT:ServerPort"])).WithClientId(Guid.NewGuid().ToString()).Build()).Wait();
        return client;
    }

    private static void Until(Func<bool> condition)
    {
        // Checks every 50 ms and fails through Assert.True once ten seconds have passed.
        for (var end = DateTime.Now.AddSeconds(10); !condition(); Thread.Sleep(50))
            Assert.True(DateTime.Now < end, "timed out");
    }

    /// <summary>
    /// Each call runs a new query, so it reads the values stored so far.
    /// </summary>
    private MeasurementPoint Row(string point) => App.Db.Queryable<MeasurementPoint>().Where(o => o.PointName == point).ToList().Single();

    [Fact]
    public void Mqtt_lines_update_points_and_push_the_lists_to_hub_clients()
    {
        App.Put(Point("IN1", "0"), Point("OUT1", "0", "出水仪表间", "出水流量计"));
        var inlet = new List<JsonElement>();
        var outlet = new List<JsonElement>();
        var hub = new HubConnectionBuilder().WithUrl(new Uri(App.Factory.Server.BaseAddress, "deviceHub"), o =>
        {
            o.HttpMessageHandlerFactory = _ => App.Factory.Server.CreateHandler();
            // The handler factory sends HTTP through the in-memory test server, and long polling
            // needs nothing but such HTTP requests.
            o.Transports = HttpTransportType.LongPolling;
        }).Build();
        hub.On<JsonElement>("GetInletList", inlet.Add);
        hub.On<JsonElement>("GetOutletList", outlet.Add);
        hub.StartAsync().Wait();
        // Waiting for the hub's connect line makes sure the client is registered before any
        // message is sent.
        Assert.True(App.LogHas("Hub Connected"));
        var topic = AppSettings.Configuration["MQTT:MqttTopics"];
        var broker = Broker();
        void Send(string lines) => broker.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(lines).Build(), default).Wait();

        // Each line is point:value:yyyyMMddHHmmss:workshop, and lines are split by \n. The given
        // time becomes the row's UpdateTime, as 2026-12-18 10:00:00 shows for IN1.
        Send("IN1:12.5:20261218100000:进水仪表间\nOUT1:3.5:20261218100500:出水仪表间");
        Until(() => inlet.Count == 1 && outlet.Count == 1);
        Assert.Equal("12.5", inlet[0][0].GetProperty("curValue").GetString());
        Assert.Equal("3.5", outlet[0][0].GetProperty("curValue").GetString());
        Assert.Equal(new DateTime(2026, 12, 18, 10, 0, 0), Row("IN1").UpdateTime);

        // The expectations below show what these three messages do. The value-only line sets IN1
        // to 7 with a current UpdateTime. The line with the unreadable time leaves IN1 alone. The
        // inlet list is not pushed again, and the outlet list is pushed once more.
        Send("IN1:7");
        Send("IN1:9:bad:进水仪表间\nOUT1:9");
        Send("OUT1:4:20261218110000:出水仪表间");
        Until(() => outlet.Count == 2);
        Assert.Single(inlet);
        Assert.Equal("4", Row("OUT1").CurValue);
        Assert.Equal("7", Row("IN1").CurValue);
        Assert.InRange(Row("IN1").UpdateTime, DateTime.Now.AddMinutes(-1), DateTime.Now);
        hub.StopAsync().Wait();
        Assert.True(App.LogHas("Hub Disconnected"));
    }

    [Fact]
    public void PublishMsg_reaches_a_subscriber_of_its_topic()
    {
        var received = new List<string>();
        var subscriber = Broker();
        subscriber.UseApplicationMessageReceivedHandler(e => received.Add(e.ApplicationMessage.Topic + " " + Encoding.UTF8.GetString(e.ApplicationMessage.Payload)));
        subscriber.SubscribeAsync("zalriro/test").Wait();
        var service = App.Factory.Services.GetRequiredService<MQTTService>();
        // Publishing repeats, because the subscription may not yet be active at the broker when
        // the first message goes out.
        Until(() =>
        {
            service.PublishMsg("zalriro/test", "hello");
            Thread.Sleep(200);
            return received.Count > 0;
        });
        Assert.Equal("zalriro/test hello", received[0]);

        // A client that lost its connection is started again before the message goes out.
        typeof(MQTTService).GetField("_client", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, new MqttFactory().CreateMqttClient());
        service.PublishMsg("zalriro/test", "again");
        Until(() => received.Contains("zalriro/test again"));
    }

    [Fact]
    public void AddMQTTSetup_registers_the_connection_handler_in_the_container()
    {
        // The type is looked up by assembly-qualified name, so the test needs no compile-time
        // reference to MQTTnet.AspNetCore.
        Assert.NotNull(App.Factory.Services.GetService(Type.GetType("MQTTnet.AspNetCore.MqttConnectionHandler, MQTTnet.AspNetCore")));
    }
}
