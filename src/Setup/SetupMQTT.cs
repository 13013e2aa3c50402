/*
 * Connects an MQTT client to the broker named in configuration while services are still being
 * registered, subscribes it to one topic at QoS 0 and attaches a receive handler. It then
 * registers the ASP.NET Core MQTT connection handler. The client is not added to the service
 * collection, so nothing resolved from the container can reach it.
 */
using ZALRIRO.System.Common;
using Microsoft.Extensions.DependencyInjection;
using MQTTnet;
using MQTTnet.AspNetCore.Extensions;
using MQTTnet.Client;
using MQTTnet.Client.Options;
using MQTTnet.Client.Subscribing;
using MQTTnet.Protocol;

namespace ZALRIRO.System.Hostd.Setup
{
    public static class SetupMQTT
    {
        /// <summary>
        /// Connect and subscribe finish before this method returns, so the registration below
        /// comes before the container is built and a failure reaches the caller.
        /// </summary>
        public static void AddMQTTSetup(this IServiceCollection services)
        {
            #region MQTT订阅处理消息 

            var serverHost = AppSettings.Configuration["MQTT:ServerHost"];
            // A missing or non-numeric MQTT:ServerPort makes int.Parse throw, which stops service
            // registration.
            var serverPort = int.Parse(AppSettings.Configuration["MQTT:ServerPort"]);
            // Without a configured ClientId each start uses a new GUID, so the broker sees a
            // different client on every run; with the clean-session option, no subscriptions or
            // queued messages carry over between connections.
            var clientId = AppSettings.Configuration["MQTT:ClientId"] ?? Guid.NewGuid().ToString();
            var clientName = AppSettings.Configuration["MQTT:ClientName"];
            var clientPassword = AppSettings.Configuration["MQTT:ClientPassword"];

            //1、MQTT
            MqttFactory factory = new MqttFactory();
            //创建MQTT客户端
            IMqttClient mqttClient = factory.CreateMqttClient();
            //MQTT客户端配置
            IMqttClientOptions options = new MqttClientOptionsBuilder()
                            .WithTcpServer(serverHost, serverPort) // 设置服务器地址和端口
                            .WithCredentials(clientName, clientPassword)
                            .WithClientId(clientId)
                            .WithCleanSession()
                            .Build();
            //客户端连接服务器
            mqttClient.ConnectAsync(options).GetAwaiter().GetResult();

            // 创建订阅配置
            MqttClientSubscribeOptions subOptions = factory.CreateSubscribeOptionsBuilder()
                 .WithTopicFilter("LORVETIX", MqttQualityOfServiceLevel.AtMostOnce)
                 .Build();

            //订阅配置
            mqttClient.SubscribeAsync(subOptions).GetAwaiter().GetResult();
            // 设置消息接收事件处理程序
            mqttClient.UseApplicationMessageReceivedHandler(message =>
                {
                });
            #endregion

            #region Mqtt服务集成到asp.net core中
            // This registration is separate from the client above: the client connects outward to
            // MQTT:ServerHost, while these services let the ASP.NET Core host take MQTT
            // connections itself.
            services.AddMqttConnectionHandler();  //注册MQTT连接处理
            #endregion
        }

    }
}
