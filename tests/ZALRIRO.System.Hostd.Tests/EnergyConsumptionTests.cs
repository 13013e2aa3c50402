/*
 * Checks the EnergyConsumption endpoints. The live lists pick MeasurementPoint or
 * EnergyConsumption rows by workshop, device name, monitor type, data type or ConsumptionType. The
 * detail actions answer today's trend of one point. The weekly and monthly actions answer per-date
 * readings taken from MeasurementHistory. Expected answers are tables from action name to point
 * names, compared after Names sorts them, so every action in a table is checked against the same
 * seeded rows.
 */
using System.Text.Json;
using Xunit;
using ZALRIRO.System.Model;

namespace ZALRIRO.System.Hostd.Tests;

public class EnergyConsumptionTests : AppTest
{
    public EnergyConsumptionTests(AppFixture app) : base(app) { }

    /// <summary>
    /// The answer's JSON object keys become the dictionary keys, one per date.
    /// </summary>
    private Dictionary<string, double> Dates(string url) => JsonSerializer.Deserialize<Dictionary<string, double>>(App.Get(url).GetRawText());

    [Fact]
    public void Live_meters_follow_their_name_and_workshop_rules()
    {
        // Each row is aimed at one endpoint. CB differs from CW only in its Bool data type and is
        // expected in no list. SPARE1, with null monitor and data types, is also expected in none.
        App.Put(Point("RW", "1", "二沉池", "1#混合外回流流量计"), Point("BF", "2", "一区生化池", "进水流量计"), Point("BX", "2", "一区生化池", "搅拌器"),
            Point("SL", "3", "二区生化池", "污泥浓度计"), Point("ORP", "4", "一区生化池", "ORP仪"),
            Point("AN", "5", "反硝化滤池", "滤池液位计", "液位"), Point("CW", "6", "反硝化滤池", "清水池液位计", "液位"), Point("CB", "6", "反硝化滤池", "清水池液位计", "液位", "Bool"),
            Point("AE", "7", "一区生化池", "精确曝气仪", "曝气流量"), Point("SPARE1", "0", device: "备用测点", monitType: null, dataType: null));
        var expected = new Dictionary<string, string[]>
        {
            ["GetReturnWater"] = new[] { "RW" }, ["GetBIOFlow"] = new[] { "BF" }, ["GetSludge"] = new[] { "SL" }, ["GetORP"] = new[] { "ORP" },
            ["GetANFilter"] = new[] { "AN", "CW" }, ["GetClearWell"] = new[] { "CW" }, ["GetAllLL"] = new[] { "AN", "CW" }, ["GetAllAeration"] = new[] { "AE" },
        };
        // Each KeyValuePair deconstructs into the action name and its expected, already sorted
        // point names.
        foreach (var (action, points) in expected)
            Assert.Equal(points, Names(App.Get("api/EnergyConsumption/" + action)));
    }

    [Fact]
    public void Live_dosing_and_aeration_valves_follow_ConsumptionType()
    {
        // PAC and PAC2 both count for GetPAC, yet PAM2 is not expected in GetPAM. The two JQBQ
        // rows are told apart by their point names, and S1, which has no type, appears in no list.
        App.Put(new EnergyConsumption { ConsumptionType = "PAC", PointName = "P1" }, new EnergyConsumption { ConsumptionType = "PAC2", PointName = "P2" },
            new EnergyConsumption { ConsumptionType = "PAM", PointName = "M1" }, new EnergyConsumption { ConsumptionType = "PAM2", PointName = "M2" },
            new EnergyConsumption { ConsumptionType = "乙酸钠", PointName = "N1" }, new EnergyConsumption { ConsumptionType = "次氯酸钠", PointName = "C1" },
            new EnergyConsumption { ConsumptionType = "DO", PointName = "D1" },
            new EnergyConsumption { ConsumptionType = "JQBQ", PointName = "1#气体流量计反馈值" }, new EnergyConsumption { ConsumptionType = "JQBQ", PointName = "1#阀门开度反馈" }, new EnergyConsumption { PointName = "S1" });
        var expected = new Dictionary<string, string[]>
        {
            ["GetPAC"] = new[] { "P1", "P2" }, ["GetPAM"] = new[] { "M1" }, ["GetNaAC"] = new[] { "N1" }, ["GetNaCIO"] = new[] { "C1" }, ["GetDO"] = new[] { "D1" },
            ["GetJQBQQTLL"] = new[] { "1#气体流量计反馈值" }, ["GetJQBQFMKD"] = new[] { "1#阀门开度反馈" },
        };
        foreach (var (action, points) in expected)
            Assert.Equal(points, Names(App.Get("api/EnergyConsumption/" + action)));
    }

    [Fact]
    public void Detail_endpoints_answer_todays_trend_of_a_point_in_time_order()
    {
        var now = DateTime.Now;
        // P has one reading at midnight today, one now and one yesterday, and Q is another point.
        // Only P's readings from today are expected, oldest first: 1 then 2.
        App.Put(History("P", 2, now), History("P", 1, DateTime.Today), History("P", 9, now.AddDays(-1)), History("Q", 5, now));
        foreach (var action in new[] { "GetFlowDetail", "GetSludgeDetail", "GetDODetail", "GetORPDetail", "GetLLDetail" })
        {
            var trend = App.Get($"api/EnergyConsumption/{action}?pointName=P").EnumerateArray().Select(o => o.GetProperty("deviceValue").GetSingle());
            Assert.Equal(new[] { 1f, 2f }, trend);
        }
    }

    [Fact]
    public void GetSpecialConsumptionByWeek_answers_each_listed_devices_last_reading_per_date()
    {
        var first = DateTime.Today.AddDays(-6);
        // The first day has 1.111 at 08:00 and 2.226 at 20:00, and the later reading is answered,
        // rounded to 2.23. The reading seven days on falls outside the week, and the unlisted
        // device is absent.
        App.Put(History("L1", 1.111f, first.AddHours(8), device: "PAC 1#流量计"), History("L1", 2.226f, first.AddHours(20), device: "PAC 1#流量计"),
            History("L1", 3, first.AddDays(1), device: "PAC 1#流量计"), History("L1", 4, first.AddDays(7), device: "PAC 1#流量计"),
            History("X", 5, first.AddHours(9), device: "未列出设备"));
        var result = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, double>>>(App.Get("api/EnergyConsumption/GetSpecialConsumptionByWeek").GetRawText());
        // The answer has one key per listed device, 14 here. A listed device without readings maps
        // to an empty object.
        Assert.Equal(14, result.Count);
        Assert.Equal(new Dictionary<string, double> { [first.ToString("yyyy-MM-dd")] = 2.23, [first.AddDays(1).ToString("yyyy-MM-dd")] = 3 }, result["PAC 1#流量计"]);
        Assert.Empty(result["乙酸钠1#流量计"]);
    }

    [Fact]
    public void WithPoint_endpoints_keep_readings_more_than_24_hours_apart_and_the_newest()
    {
        var anchor = DateTime.Now.AddDays(-6);
        // Relative to an anchor six days ago, the readings fall at +1 min, +24h05, +30h, +48h04,
        // +48h06 and now.
        App.Put(History("P", 1, anchor.AddMinutes(1)), History("P", 2, anchor.AddHours(24).AddMinutes(5)), History("P", 3, anchor.AddHours(30)),
            History("P", 4, anchor.AddHours(48).AddMinutes(4)), History("P", 5, anchor.AddHours(48).AddMinutes(6)), History("P", 6.666f, DateTime.Now));
        var week = Dates("api/EnergyConsumption/GetSpecialConsumptionByWeekWithPoint?pointName=P");
        // Keeping readings more than 24 h after the last kept one: 1 and then 2 (24h04 later) are
        // kept. 3 (5h55 after 2) is dropped, 4 (23h59 after 2) is dropped and 5 (24h01 after 2) is
        // kept. The newest, 6.666, is rounded to 6.67. Only the month answer reaches back to the
        // first reading's date.
        Assert.Equal(new Dictionary<string, double> { [Day(-5)] = 2, [Day(-4)] = 5, [Day(0)] = 6.67 }, week);
        var month = Dates("api/EnergyConsumption/GetSpecialConsumptionByMonthWithPoint?pointName=P");
        Assert.Equal(new Dictionary<string, double> { [Day(-6)] = 1, [Day(-5)] = 2, [Day(-4)] = 5, [Day(0)] = 6.67 }, month);
    }
}
