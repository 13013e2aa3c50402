/*
 * Checks the Measurement endpoints. It covers the live inlet and outlet lists by workshop and the
 * per-day series for the inlet, the outlet and one point. It also covers the day's cumulative
 * water, yesterday's closing totals next to the live ones, and paging of measurement and energy
 * rows. History and Point default to the inlet meter's cumulative flow, so a test gives only the
 * fields that differ.
 */
using Xunit;
using ZALRIRO.System.Model;

namespace ZALRIRO.System.Hostd.Tests;

public class MeasurementTests : AppTest
{
    public MeasurementTests(AppFixture app) : base(app) { }

    [Fact]
    public void GetInletList_and_GetOutletList_answer_their_workshops_points()
    {
        // BIO lies in another workshop and belongs to neither list.
        App.Put(Point("IN1", "1"), Point("IN2", "2"), Point("OUT1", "3", "出水仪表间", "出水流量计"), Point("BIO", "4", "一区生化池"));
        Assert.Equal(new[] { "IN1", "IN2" }, Names(App.Get("api/Measurement/GetInletList")));
        Assert.Equal(new[] { "OUT1" }, Names(App.Get("api/Measurement/GetOutletList")));
    }

    [Fact]
    public void GetInletListByDay_selects_瞬时流量_by_type_else_by_device_name()
    {
        var day = DateTime.Today.AddDays(-2);
        // The rows are seeded out of time order. The next day's row and the outlet workshop's row
        // must both be left out.
        App.Put(History("F", 3, day.AddHours(9).AddMinutes(5), monitType: "瞬时流量"), History("F", 1, day.AddHours(8), monitType: "瞬时流量"),
            History("C", 7, day.AddHours(10).AddSeconds(33)), History("F", 9, day.AddDays(1), monitType: "瞬时流量"),
            History("O", 5, day.AddHours(8), "出水仪表间", monitType: "瞬时流量"));
        // With dataType 瞬时流量, rows are chosen by monitor type. F's two readings of the day are
        // answered in time order, with times as HH:mm.
        var byType = App.Get($"api/Measurement/GetInletListByDay?day={day:yyyy-MM-dd}&dataType=瞬时流量");
        Assert.Equal("[1,3]", byType.GetProperty("flowData").GetRawText());
        Assert.Equal("[\"08:00\",\"09:05\"]", byType.GetProperty("dateTime").GetRawText());
        // Any other dataType is matched as a device name, which also takes in C's cumulative
        // reading. C's reading at 10:00:33 is expected back as "10:00:00".
        var byName = App.Get($"api/Measurement/GetInletListByDay?day={day:yyyy-MM-dd}&dataType=进水流量计");
        Assert.Equal("[1,3,7]", byName.GetProperty("flowData").GetRawText());
        Assert.Equal("10:00:00", byName.GetProperty("dateTime")[2].GetString());
    }

    [Fact]
    public void GetOutletListByDay_and_GetHistoryByDay_answer_one_day()
    {
        var day = DateTime.Today.AddDays(-1);
        App.Put(History("O", 5, day.AddHours(8), "出水仪表间", "出水流量计"), History("O", 6, day.AddHours(9).AddSeconds(7), "出水仪表间", "出水流量计"),
            History("O", 8, day.AddDays(-1), "出水仪表间", "出水流量计"));
        var outlet = App.Get($"api/Measurement/GetOutletListByDay?day={day:yyyy-MM-dd}&dataType=出水流量计");
        Assert.Equal("[5,6]", outlet.GetProperty("flowData").GetRawText());
        var history = App.Get($"api/Measurement/GetHistoryByDay?day={day:yyyy-MM-dd}&pointName=O");
        // Here the seconds are kept, as in 09:00:07, and the reading from the day before is left
        // out.
        Assert.Equal("[\"08:00:00\",\"09:00:07\"]", history.GetProperty("dateTime").GetRawText());
    }

    [Fact]
    public void GetWaterByDay_takes_the_newest_cumulative_reading_of_the_day()
    {
        var day = DateTime.Today.AddDays(-3);
        // The newest by time, 180 at 20:00, wins over 150 at noon even though 150 was inserted
        // later. The next day's 999 is ignored, and water2 is 0 with no outlet rows.
        App.Put(History("C", 100, day.AddHours(8)), History("C", 180, day.AddHours(20)), History("C", 150, day.AddHours(12)), History("C", 999, day.AddDays(1)));
        var water = App.Get($"api/Measurement/GetWaterByDay?day={day:yyyy-MM-dd}");
        Assert.Equal(180, water.GetProperty("water").GetSingle());
        Assert.Equal(0, water.GetProperty("water2").GetSingle());
    }

    [Fact]
    public void GetTodayIOW_answers_yesterdays_closing_totals_and_the_live_ones()
    {
        var yesterday = DateTime.Today.AddDays(-1);
        App.Put(History("C", 100, yesterday.AddHours(8)), History("C", 120, yesterday.AddHours(23)), History("C", 500, DateTime.Now),
            History("D", 80, yesterday.AddHours(22), "出水仪表间", "出水流量计"));
        App.Put(Point("C", "130.5"), Point("D", "90", "出水仪表间", "出水流量计"));
        var iow = App.Get("api/Measurement/GetTodayIOW").EnumerateArray().Select(o => (o.GetProperty("deviceName").GetString(), o.GetProperty("value").GetSingle())).ToArray();
        // Expected order: yesterday's inlet then outlet, taken from the newest readings of
        // yesterday (120 at 23:00, not today's 500). Then come the live inlet and outlet values,
        // parsed from their CurValue strings.
        Assert.Equal(new[] { ("进水流量计", 120f), ("出水流量计", 80f), ("进水流量计", 130.5f), ("出水流量计", 90f) }, iow);
    }

    [Fact]
    public void Query_of_measurement_and_energy_consumption_pages_their_rows()
    {
        App.Put(Point("A", "1"), Point("B", "2"), Point("C", "3"));
        App.Put(new EnergyConsumption { ConsumptionType = "PAM" }, new EnergyConsumption { ConsumptionType = "DO" });
        // With 3 points, page 2 of size 2 holds only C.
        Assert.Equal(new[] { "C" }, Names(App.Post("api/Measurement/Query", new PageParm { PageIndex = 2, PageSize = 2 }).GetProperty("result")));
        var energy = App.Post("api/EnergyConsumption/Query", new PageParm { PageIndex = 1, PageSize = 1 });
        Assert.Equal((2, 1), (energy.GetProperty("totalCount").GetInt32(), energy.GetProperty("result").GetArrayLength()));
    }
}
