/*
 * Checks the Device endpoints against seeded Device and DeviceWarning rows. It covers paging of
 * events and devices, warning counts for today and rolling windows, and today's warnings bucketed
 * by hour. It also covers online and per-type counts, failures per device, online durations,
 * lookups by workshop, and the 400 answer to an empty body. Times come from DateTime.Now or
 * DateTime.Today at run time, so each expected count follows from the offsets used.
 */
using Xunit;
using ZALRIRO.System.Model;

namespace ZALRIRO.System.Hostd.Tests;

public class DeviceTests : AppTest
{
    public DeviceTests(AppFixture app) : base(app) { }

    [Fact]
    public void QueryDeviceEvents_and_Query_page_their_rows()
    {
        App.Put(new DeviceWarning { DeviceName = "A", RecordTime = DateTime.Now }, new DeviceWarning { DeviceName = "B", RecordTime = DateTime.Now }, new DeviceWarning { DeviceName = "C", RecordTime = DateTime.Now });
        App.Put(new Device { DeviceName = "D1" }, new Device { DeviceName = "D2" }, new Device { DeviceName = "D3" });
        // Both endpoints get the same paging check: with 3 rows and a page size of 2, page 2 holds
        // the one remaining row.
        foreach (var url in new[] { "api/Device/QueryDeviceEvents", "api/Device/Query" })
        {
            var page = App.Post(url, new PageParm { PageIndex = 2, PageSize = 2 });
            Assert.Equal(3, page.GetProperty("totalCount").GetInt32());
            Assert.Single(page.GetProperty("result").EnumerateArray());
        }
    }

    [Fact]
    public void QueryDeviceEventsCount_counts_today_and_rolling_windows()
    {
        var now = DateTime.Now;
        // Offsets of 0, -3, -10 and -40 days give 1 for today, 2 for the last 7 days, 3 for the
        // last 30 days and 4 in total.
        App.Put(new DeviceWarning { RecordTime = now }, new DeviceWarning { RecordTime = now.AddDays(-3) },
            new DeviceWarning { RecordTime = now.AddDays(-10) }, new DeviceWarning { RecordTime = now.AddDays(-40) });
        var counts = App.Get("api/Device/QueryDeviceEventsCount");
        Assert.Equal(4, counts.GetProperty("total").GetInt32());
        Assert.Equal(1, counts.GetProperty("current").GetInt32());
        Assert.Equal(2, counts.GetProperty("last7").GetInt32());
        Assert.Equal(3, counts.GetProperty("last30").GetInt32());
    }

    [Fact]
    public void QueryTodayDeviceEvent_buckets_today_by_hour_up_to_now()
    {
        var today = DateTime.Today;
        // Two warnings fall in the first hour of today and one falls yesterday.
        App.Put(new DeviceWarning { RecordTime = today.AddMinutes(42) }, new DeviceWarning { RecordTime = today.AddMinutes(50) }, new DeviceWarning { RecordTime = today.AddDays(-1) });
        var buckets = App.Get("api/Device/QueryTodayDeviceEvent");
        // There is one key per hour from 00:00 through the current hour, for example 15 keys when
        // run at 14:xx. The sum of 2 shows yesterday's row is in no bucket.
        Assert.Equal(DateTime.Now.Hour + 1, buckets.EnumerateObject().Count());
        Assert.Equal(2, buckets.GetProperty("00:00").GetInt32());
        Assert.Equal(2, buckets.EnumerateObject().Sum(o => o.Value.GetInt32()));
    }

    [Fact]
    public void Online_type_and_failure_counts()
    {
        // IsOnline is left unset on P2, which is expected to count as offline. That gives 2 online
        // and 1 offline overall, and 1 online out of 2 for the 泵 type.
        App.Put(new Device { DeviceName = "P1", DeviceType = "泵", IsOnline = true }, new Device { DeviceName = "P2", DeviceType = "泵" }, new Device { DeviceName = "F1", DeviceType = "风机", IsOnline = true });
        App.Put(new DeviceWarning { DeviceName = "P1", RecordTime = DateTime.Now }, new DeviceWarning { DeviceName = "P1", RecordTime = DateTime.Now }, new DeviceWarning { DeviceName = "F1", RecordTime = DateTime.Now });
        var state = App.Get("api/Device/GetDeviceOnlineState");
        Assert.Equal((2, 1), (state.GetProperty("online").GetInt32(), state.GetProperty("offline").GetInt32()));
        var pumps = App.Get("api/Device/GetDeviceOnlineDeviceTypeCount").EnumerateArray().Single(o => o.GetProperty("deviceType").GetString() == "泵");
        Assert.Equal((1, 2), (pumps.GetProperty("online").GetInt32(), pumps.GetProperty("total").GetInt32()));
        var failures = App.Get("api/Device/GetDeviceFailureCount");
        // Failures are counted per device name from the warnings: two for P1 and one for F1.
        Assert.Equal((2, 1), (failures.GetProperty("P1").GetInt32(), failures.GetProperty("F1").GetInt32()));
    }

    [Fact]
    public void OnlineDuration_list_and_by_name()
    {
        // P1 was last online three hours ago, while P2 and F1 have no LastOnlineTime.
        App.Put(new Device { Workshop = "泵房", DeviceName = "P1", LastOnlineTime = DateTime.Now.AddHours(-3), TotalOnlineDuration = 12 },
            new Device { Workshop = "泵房", DeviceName = "P2" }, new Device { Workshop = "风机房", DeviceName = "F1" });
        var durations = App.Get("api/Device/GetDeviceDeviceOnlineDuration").EnumerateArray().ToArray();
        var p1 = durations.Single(o => o.GetProperty("deviceName").GetString() == "P1");
        // The span is in hours, with a little room for the time between seeding and the request. A
        // device without LastOnlineTime answers 0.
        Assert.InRange(p1.GetProperty("lastOnlineSpanTime").GetDouble(), 2.99, 3.01);
        Assert.Equal(0, durations.Single(o => o.GetProperty("deviceName").GetString() == "P2").GetProperty("lastOnlineSpanTime").GetDouble());
        Assert.Equal(3, App.Get("api/Device/GeDevicetList").GetArrayLength());
        // Filtering by workshop alone returns both pump-room devices; adding deviceName narrows
        // the answer to that one device.
        Assert.Equal(new[] { "P1", "P2" }, Names(App.Get("api/Device/GeDevicetByName?workshop=泵房"), "deviceName"));
        Assert.Equal(new[] { "P2" }, Names(App.Get("api/Device/GeDevicetByName?workshop=泵房&deviceName=P2"), "deviceName"));
    }

    [Fact]
    public void Query_with_an_empty_body_is_answered_with_400()
    {
        // The test expects the body itself, not only the HTTP status, to carry statusCode 400 and
        // a non-empty message.
        var response = App.Client.PostAsync("api/Device/Query", new StringContent("", null, "application/json")).Result;
        // global:: is needed because the namespace ZALRIRO.System would otherwise shadow System
        // here.
        var body = global::System.Text.Json.JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement;
        Assert.Equal(400, body.GetProperty("statusCode").GetInt32());
        Assert.False(string.IsNullOrEmpty(body.GetProperty("message").GetString()));
    }
}
