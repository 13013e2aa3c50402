/*
 * Builds one shared test host for every class in the "app" collection. A new SQLite file in the
 * temp folder is created from schema.sql. Its connection string is written into AppSettings before
 * the WebApplicationFactory is created, and the console is redirected into a synchronized buffer
 * that tests poll through LogHas. xUnit injects the fixture into AppTest subclasses, whose
 * constructors call Clear to empty the data tables. Put, Get and Post let tests seed rows through
 * SqlSugar and read the "data" field of the JSON answers.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using NLog.Web;
using SqlSugar;
using Xunit;
using ZALRIRO.System.Common;
using ZALRIRO.System.Model;

namespace ZALRIRO.System.Hostd.Tests;

/// <summary>
/// Starts the program once, as Program.CreateHostBuilder joins it, on a fresh SQLite file made
/// from schema.sql, with NLog's settings loaded as Program.Main loads them and the console captured.
/// </summary>
public class AppFixture : IDisposable
{
    public readonly WebApplicationFactory<Program> Factory;
    public readonly HttpClient Client;
    private readonly StringWriter _console = new StringWriter();
    private readonly TextWriter _out;
    private readonly ConnectionConfig _config;

    public AppFixture()
    {
        // The "N" format gives 32 hex digits without dashes, so each run gets its own file and
        // runs never share rows.
        var file = Path.Combine(Path.GetTempPath(), $"zalriro-{Guid.NewGuid():N}.db");
        using (var connection = new SqliteConnection($"Data Source={file}"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = File.ReadAllText("schema.sql");
            command.ExecuteNonQuery();
        }
        // This is set before Factory is created and the host only starts when CreateClient runs,
        // so the settings already hold this file when the host starts. With pooling off, every
        // SqlSugarClient opens and really closes its own connection.
        AppSettings.Configuration["DbConnection:ConnectionString"] = $"Data Source={file};Pooling=False";
        _config = new ConnectionConfig { ConnectionString = AppSettings.Configuration["DbConnection:ConnectionString"], DbType = SqlSugar.DbType.Sqlite };
        // The writer is swapped before NLog's configuration is loaded and before the host starts,
        // so console output written afterwards lands in _console.
        Console.SetOut(_out = TextWriter.Synchronized(_console));
        NLog.LogManager.Setup().LoadConfigurationFromAppSettings();
        // Three started tasks are seeded before the host starts: one valid, one naming a class
        // that doesn't exist and one with the cron "nope". PlatformTests checks the log line each
        // one produces.
        Put(new SysTasksQz { Name = "sync", Cron = "* * * * * ?", ClassName = "ZALRIRO.System.Tasks.Job_SyncProductOrder", IsStart = true },
            new SysTasksQz { Name = "ghost", Cron = "* * * * * ?", ClassName = "ZALRIRO.System.Tasks.NoSuchJob", IsStart = true },
            new SysTasksQz { Name = "bad", Cron = "nope", ClassName = "ZALRIRO.System.Tasks.Job_SyncProductOrder", IsStart = true });
        Factory = new WebApplicationFactory<Program>();
        Client = Factory.CreateClient();
    }

    /// <summary>
    /// Each access builds a new client on the stored config, so callers get no shared client state.
    /// </summary>
    public ISqlSugarClient Db => new SqlSugarClient(_config);

    /// <summary>
    /// All rows go in one Insertable call, and params lets a test pass any number of rows of one
    /// type.
    /// </summary>
    public void Put<T>(params T[] rows) where T : class, new() => Db.Insertable(rows.ToList()).ExecuteCommand();

    /// <summary>
    /// Only these six tables are emptied. The SysTasksQz rows seeded in the constructor stay for
    /// the whole run.
    /// </summary>
    public void Clear()
    {
        Db.Deleteable<Device>().ExecuteCommand();
        Db.Deleteable<DeviceWarning>().ExecuteCommand();
        Db.Deleteable<MeasurementPoint>().ExecuteCommand();
        Db.Deleteable<MeasurementHistory>().ExecuteCommand();
        Db.Deleteable<EnergyConsumption>().ExecuteCommand();
        Db.Deleteable<Assets>().ExecuteCommand();
    }

    /// <summary>The data of the ApiResult a GET answers.</summary>
    public JsonElement Get(string url) => Data(Client.GetAsync(url).Result);

    /// <summary>
    /// The body is serialized as JSON and, as with Get, only the "data" property of the answer is
    /// returned.
    /// </summary>
    public JsonElement Post(string url, object body) => Data(Client.PostAsJsonAsync(url, body).Result);

    /// <summary>
    /// Any non-success status throws before parsing. An answer without a "data" field makes
    /// GetProperty throw KeyNotFoundException.
    /// </summary>
    public static JsonElement Data(HttpResponseMessage response)
    {
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement.GetProperty("data");
    }

    /// <summary>Whether the console shows the text within five seconds.</summary>
    public bool LogHas(string text)
    {
        // Polls every 100 ms, because lines from background jobs, the hub and the middleware reach
        // the console asynchronously.
        for (var end = DateTime.Now.AddSeconds(5); DateTime.Now < end; Thread.Sleep(100))
            if (Log.Contains(text)) return true;
        return false;
    }

    /// <summary>
    /// TextWriter.Synchronized locks each write on the wrapper itself, so locking _out keeps
    /// ToString from reading the buffer mid-write.
    /// </summary>
    public string Log { get { lock (_out) return _console.ToString(); } }

    public void Dispose() => Factory.Dispose();
}

/// <summary>
/// Every class marked [Collection("app")] shares the one AppFixture, and xUnit runs those classes
/// one after another, not in parallel.
/// </summary>
[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture> { }

/// <summary>Each test starts from empty tables and puts in the rows it needs.</summary>
[Collection("app")]
public abstract class AppTest
{
    protected readonly AppFixture App;

    protected AppTest(AppFixture app)
    {
        App = app;
        // Because tests in the collection never overlap, clearing here means one test never sees
        // another's rows.
        App.Clear();
    }

    /// <summary>
    /// For example, Day(-1) is yesterday as yyyy-MM-dd, the form the endpoints use as dictionary
    /// keys.
    /// </summary>
    protected static string Day(int offset) => DateTime.Now.AddDays(offset).ToString("yyyy-MM-dd");

    /// <summary>
    /// The defaults describe the inlet meter's cumulative reading, and RecordDate is derived from
    /// time, so the date and time of a row always agree.
    /// </summary>
    protected static MeasurementHistory History(string point, float value, DateTime time, string workshop = "进水仪表间", string device = "进水流量计", string monitType = "累计流量") =>
        new MeasurementHistory { Workshop = workshop, DeviceName = device, PointName = point, MonitType = monitType, DeviceValue = value, RecordDate = time.ToString("yyyy-MM-dd"), RecordTime = time };

    protected static MeasurementPoint Point(string point, string value, string workshop = "进水仪表间", string device = "进水流量计", string monitType = "累计流量", string dataType = "Float") =>
        new MeasurementPoint { Workshop = workshop, DeviceName = device, PointName = point, MonitType = monitType, DataType = dataType, CurValue = value, UpdateTime = DateTime.Now };

    /// <summary>
    /// Values are sorted, so assertions don't depend on the order in which an endpoint answers.
    /// </summary>
    protected static string[] Names(JsonElement list, string field = "pointName") =>
        list.EnumerateArray().Select(o => o.GetProperty(field).GetString()).OrderBy(o => o).ToArray();
}
