/*
 * Exercises the Assets endpoints through the shared host. One test fills the downloaded Excel
 * template with NPOI and uploads it as multipart form data. The other covers insert, listing,
 * paging, lookups by id and the statistics by major and criticality. Rows are seeded with App.Put,
 * answers are read through AppFixture.Data, and refusals are read from the "message" field
 * instead.
 */
using System.Net.Http.Json;
using System.Text.Json;
using NPOI.XSSF.UserModel;
using Xunit;
using ZALRIRO.System.Model;

namespace ZALRIRO.System.Hostd.Tests;

public class AssetsTests : AppTest
{
    public AssetsTests(AppFixture app) : base(app) { }

    /// <summary>
    /// The form field must be named "file". The file name carries the extension, and the .txt
    /// upload below shows the extension alone decides whether the file is refused.
    /// </summary>
    private HttpResponseMessage Upload(string fileName, byte[] content)
    {
        var form = new MultipartFormDataContent { { new ByteArrayContent(content), "file", fileName } };
        return App.Client.PostAsync("api/Assets/UpdateAssets", form).Result;
    }

    private static string Message(HttpResponseMessage response) =>
        JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement.GetProperty("message").GetString();

    [Fact]
    public void UpdateAssets_replaces_the_table_with_the_workbooks_rows_and_refuses_txt()
    {
        // This row must be gone after the upload, which shows the table is replaced rather than
        // appended to.
        App.Put(new Assets { DeviceCode = "OLD" });
        var template = App.Client.GetByteArrayAsync("api/Assets/DownloadAssetsTemplete").Result;
        var workbook = new XSSFWorkbook(new MemoryStream(template));
        var sheet = workbook.GetSheetAt(0);
        // Row 0 holds the header, so data is written from row 1 on, and rows the template lacks
        // are created.
        Assert.Equal("设备编码", sheet.GetRow(0).GetCell(0).StringCellValue);
        string[][] rows = { new[] { "D-1", "1#提升泵", "机械", "A" }, new[] { "D-2", "2#提升泵", "机械", "B" }, new[] { "D-3", "配电柜", "电气", "A" } };
        for (int r = 0; r < rows.Length; r++)
            for (int c = 0; c < 4; c++)
                (sheet.GetRow(r + 1) ?? sheet.CreateRow(r + 1)).CreateCell(c).SetCellValue(rows[r][c]);
        var stream = new MemoryStream();
        workbook.Write(stream);

        // The success message carries the number of rows stored, 3 here.
        Assert.Equal("资产表清空后，3条记录成功入库", AppFixture.Data(Upload("assets.xlsx", stream.ToArray())).GetString());
        Assert.Equal(new[] { "D-1", "D-2", "D-3" }, Names(App.Get("api/Assets/GetList"), "deviceCode"));
        Assert.Equal("机械", App.Get("api/Assets/GetByAssetID?id=D-2")[0].GetProperty("major").GetString());
        // Only the name differs from the good upload: with a .txt name the answer carries the
        // refusal message instead of data.
        Assert.Equal("上传失败，未经允许上传类型", Message(Upload("assets.txt", new byte[] { 1 })));
    }

    [Fact]
    public void Lists_lookups_statistics_and_insert()
    {
        // Insert answers a bare boolean, not an ApiResult, so the body is read as bool directly.
        Assert.True(App.Client.PostAsJsonAsync("api/Assets/Insert", new Assets { DeviceCode = "D-1", Major = "机械", Criticallity = "A" }).Result.Content.ReadFromJsonAsync<bool>().Result);
        App.Put(new Assets { DeviceCode = "D-2", Major = "机械", Criticallity = "B" }, new Assets { DeviceCode = "D-3", Major = "电气", Criticallity = "A" });
        var all = App.Get("api/Assets/GetList");
        Assert.Equal(new[] { "D-1", "D-2", "D-3" }, Names(all, "deviceCode"));
        var page = App.Post("api/Assets/Query", new PageParm { PageIndex = 1, PageSize = 2 });
        // Page 1 of size 2 over 3 rows: totalCount counts all 3 rows and result holds 2 of them.
        Assert.Equal((3, 2), (page.GetProperty("totalCount").GetInt32(), page.GetProperty("result").GetArrayLength()));

        var id = all.EnumerateArray().Single(o => o.GetProperty("deviceCode").GetString() == "D-3").GetProperty("id").GetInt32();
        // GetById takes the id as a JSON body on a GET, so the request has to be built by hand.
        var byId = new HttpRequestMessage(HttpMethod.Get, "api/Assets/GetById") { Content = JsonContent.Create(id) };
        Assert.Equal("D-3", AppFixture.Data(App.Client.SendAsync(byId).Result).GetProperty("deviceCode").GetString());
        // Without the id query parameter the answer carries a message instead of data.
        Assert.Equal("Id 不能为空", Message(App.Client.GetAsync("api/Assets/GetByAssetID").Result));

        var major = App.Get("api/Assets/StaticsAssets?type=major");
        // Two 机械 rows (D-1, D-2) and one 电气 row. The critical grouping counts A for D-1 and D-3,
        // and type=all answers an array of three entries for these rows.
        Assert.Equal((2, 1), (major.GetProperty("机械").GetInt32(), major.GetProperty("电气").GetInt32()));
        Assert.Equal(2, App.Get("api/Assets/StaticsAssets?type=critical").GetProperty("A").GetInt32());
        Assert.Equal(3, App.Get("api/Assets/StaticsAssets?type=all").GetArrayLength());
    }
}
