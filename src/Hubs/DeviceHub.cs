/*
 * A SignalR hub with no methods of its own. It writes a console line when a client connects or
 * disconnects, then defers to the base hub.
 */
using Microsoft.AspNetCore.SignalR;
using System;
using System.Threading.Tasks;

namespace ZALRIRO.System.Hostd.Hubs
{
    /// <summary>
    /// 设备相关中心
    /// </summary>
    public class DeviceHub : Hub
    {
        public override Task OnConnectedAsync()
        {
            Console.WriteLine("Hub Connected");
            return base.OnConnectedAsync();
        }

        /// <summary>
        /// For a disconnect without an error, exception is null.
        /// </summary>
        public override Task OnDisconnectedAsync(Exception exception)
        {
            Console.WriteLine("Hub Disconnected");
            return base.OnDisconnectedAsync(exception);
        }
    }
}
