/*
 * Keeps an MQTT client connected with settings from the "MQTT" configuration section and turns
 * received messages into measurement point updates. Each payload is UTF-8 text made of
 * newline-separated records "name:value:time:center". Each record updates one point through
 * IMeasurementPointService, and the centers named decide whether the inlet or outlet list is
 * reloaded and pushed to SignalR clients through the DeviceHub extensions. PublishMsg sends
 * outgoing messages and calls Start again when the client is not connected.
 */
using ZALRIRO.System.Common;
using ZALRIRO.System.Hostd.Hubs;
using ZALRIRO.System.Interfaces;
using ZALRIRO.System.Model;
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Client.Options;
using MQTTnet.Client.Receiving;
using MQTTnet.Server;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace ZALRIRO.System.Hostd.Service
{
    public class MQTTService
    {
        private MQTTnet.Client.IMqttClient _client;         // MQTT客户端

        #region 事件通知
        /// <summary>
        /// 收到消息委托
        /// </summary>
        /// <param name="e"></param>
        public delegate void MQTTMsgReceived(MqttApplicationMessageReceivedEventArgs e);

        /// <summary>
        /// MQTT收到消息事件
        /// </summary>
        public event MQTTMsgReceived mqttMsgReceivedEvent;

        #endregion

        private readonly IMeasurementPointService _measurementPointService;     // 测量点
        private readonly Microsoft.AspNetCore.SignalR.IHubContext<Hubs.DeviceHub> hubContext;

        /// <summary>
        /// 构造函数
        /// </summary>
        public MQTTService(IMeasurementPointService measurementPointService,
            Microsoft.AspNetCore.SignalR.IHubContext<Hubs.DeviceHub> hubContext)
        {
            Console.WriteLine("MQTTService 初始化完毕");

            _measurementPointService = measurementPointService;
            this.hubContext = hubContext;
        }

        /// <summary>
        /// Safe to call repeatedly as a reconnect: any previous client is disposed, and a new one
        /// is created, connected and resubscribed.
        /// </summary>
        public async Task Start()
        {
            // 连接参数
            string server = AppSettings.Configuration["MQTT:ServerHost"];
            // int.Parse throws if the port setting is missing or not a number.
            int port = int.Parse(AppSettings.Configuration["MQTT:ServerPort"]);
            // Without a configured id, every Start connects under a new random GUID.
            string clientId = AppSettings.Configuration["MQTT:ClientId"] ?? Guid.NewGuid().ToString();
            string userName = AppSettings.Configuration["MQTT:ClientName"];
            string password = AppSettings.Configuration["MQTT:ClientPassword"];

            // Topics are split on ";" with empty entries dropped, so "a;;b;" subscribes to a and
            // b. A missing setting makes that split throw after the connection is already open.
            string mqttTopics = AppSettings.Configuration["MQTT:MqttTopics"];

            // 初始化工厂类
            var mqttFactory = new MqttFactory();

            // 处理MQTT参数
            var mqttServerOptions = new MqttServerOptionsBuilder().WithDefaultEndpoint().Build();

            // A client replaced on reconnect is released first.
            _client?.Dispose();

            // 初始化客户端
            _client = mqttFactory.CreateMqttClient();
            // Attached before connecting, so retained messages sent on subscription are not lost.
            _client.ApplicationMessageReceivedHandler = new MqttApplicationMessageReceivedHandlerDelegate(MessageReceivedHandler);

            // 客户端连接参数
            var options = new MqttClientOptionsBuilder()
                .WithTcpServer(server, port)
                .WithCredentials(userName, password).WithClientId(clientId)
                .Build();

            // 客户端连接
            var result = await _client.ConnectAsync(options, CancellationToken.None);

            // 订阅主题
            string[] topics = mqttTopics.Split(";", StringSplitOptions.RemoveEmptyEntries);
            foreach (var item in topics)
            {
                var resultSubscribe = _client.SubscribeAsync(item);
                // Each subscription is waited on synchronously, one after another, blocking the
                // thread inside this async method.
                resultSubscribe.GetAwaiter().GetResult();
            }

            Console.WriteLine("MQTTService Start");
        }

        private void MessageReceivedHandler(MqttApplicationMessageReceivedEventArgs e)
        {
            try
            {
                // 接受MQTT消息
                string topic = e.ApplicationMessage.Topic;
                // A null payload makes GetString throw, which the catch below logs.
                string message = Encoding.UTF8.GetString(e.ApplicationMessage.Payload) ?? string.Empty;

                // 反序列化消息
                string[] points = message.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                HashSet<string> groupSet = new();
                foreach (var item in points)
                {
                    string[] result = item.Split(':');
                    // Pads short records with nulls and cuts longer ones to four fields. "P2:7"
                    // becomes [P2, 7, null, null], giving the current time and no center. A value
                    // that itself contains ":" shifts the later fields.
                    Array.Resize(ref result, 4);

                    string pointName = result[0];               // 点名
                    string curValue = result[1];            // 值
                    // An empty time field is not null, so "P2:7::X" reaches ParseExact with "" and
                    // throws. That aborts the rest of the message and its notifications, though
                    // earlier records are already updated.
                    DateTime updateTime = result[2] != null ? DateTime.ParseExact(result[2], "yyyyMMddHHmmss", CultureInfo.InvariantCulture) : DateTime.Now;            // 时间
                    string center = result[3];              // 中心
                    if (!string.IsNullOrEmpty(center))
                    {
                        // The set removes duplicates, so each list is reloaded and pushed at most
                        // once per message, however many records name that center.
                        groupSet.Add(center);
                    }

                    // Each record makes its own Update call, matched on PointName and supplying
                    // CurValue and UpdateTime.
                    _measurementPointService.Update(lambdaExp: o => o.PointName == pointName,
                        selectExp: o => new MeasurementPoint { CurValue = curValue, UpdateTime = updateTime });
                }

                // SignalR进水仪表间通知
                if (groupSet.Contains("进水仪表间"))
                {
                    // Runs after all records are applied, so clients receive the updated values.
                    var data = _measurementPointService.GetInletList();
                    hubContext.Notify_GetInletList(data);
                }

                // SignalR出水仪表间通知
                if (groupSet.Contains("出水仪表间"))
                {
                    var data = _measurementPointService.GetOutletList();
                    hubContext.Notify_GetOutletList(data);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("MqttServer Exception: " + ex.ToString() + " ");
            }
            finally
            {
                // The message is acknowledged even when processing failed.
                e.AutoAcknowledge = true;
            }
        }

        /// <summary>
        /// 发送MQTT消息
        /// </summary>
        /// <param name="topic">主题</param>
        /// <param name="msg">消息</param>
        public async void PublishMsg(string topic, string msg)
        {
            try
            {
                var appMsg = new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(msg).Build();
                // If Start never ran, _client is null and this throws; the catch below writes it
                // to the console.
                if (!_client.IsConnected)
                {
                    await Start();
                }
                // The method is async void, so callers cannot await the publish or see its
                // failures; errors appear only on the console.
                await _client.PublishAsync(appMsg, CancellationToken.None);
            }
            catch (Exception ex)
            {
                Console.WriteLine("MQTT发送失败：" + ex.Message);
            }
        }
    }
}
