/*
 * Extension methods on the DeviceHub context that push a payload to every connected client under
 * the client method names "GetInletList" and "GetOutletList".
 */
using Microsoft.AspNetCore.SignalR;

namespace ZALRIRO.System.Hostd.Hubs
{
    /// <summary>
    /// Hub拓展类
    /// </summary>
    public static class DeviceHubExpansions
    {
        public static void Notify_GetInletList(this IHubContext<DeviceHub> context, object result)
        {
            // SendAsync is not awaited, so this returns before the send completes and send errors
            // are not seen here.
            context.Clients.All.SendAsync("GetInletList", result);
        }

        public static void Notify_GetOutletList(this IHubContext<DeviceHub> context, object result)
        {
            context.Clients.All.SendAsync("GetOutletList", result);
        }
    }
}
