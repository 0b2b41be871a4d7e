/*
 * Runs OrderSku.exe against the chenguang profile and compares its output exactly. Each query
 * gives one JSON line holding the shop, the rows and the query. With --batch or --orders the
 * queries come as a JSON array on stdin, and each gets one line. A profile that is not logged in
 * still exits 0 but prints an error line, and bad arguments must exit 2 and print nothing.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

public class OrderSkuTests
{
    static readonly string Shop = Harness.Profile("chenguang", "cg2026").Folder;
    const string Tracking = "YT7712345678901";

    static string Rows(string line)
    {
        var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line);
        // Substring(18) keeps the last four digits of the 22-character order number, so
        // "260301-508812345670001" becomes "0001".
        return string.Join(" ", ((IEnumerable)d["rows"]).Cast<Dictionary<string, object>>().Select(r => $"{r["order"].ToString().Substring(18)}:{r["code"]}:{r["tracking"]}"));
    }

    [Fact]
    public void PrintsTheOrdersSkuLinesWithCodeAndTracking()
    {
        var (code, output) = Harness.Run("OrderSku.exe", $"\"{Shop}\" 260301-508812345670001");
        Assert.Equal(0, code);
        Assert.Equal("{\"shop\":\"晨光家居旗舰店\",\"rows\":[{\"order\":\"260301-508812345670001\",\"code\":\"CG-BED-18G\",\"goods\":\"纯棉四件套\",\"spec\":\"1.8米床/浅灰\",\"qty\":1,\"tracking\":\"YT7712345678901\"},"
            + "{\"order\":\"260301-508812345670001\",\"code\":\"CG-PILLOW\",\"goods\":\"记忆棉枕头\",\"spec\":\"标准款\",\"qty\":2,\"tracking\":\"YT7712345678901\"},"
            + "{\"order\":\"260301-508812345670001\",\"code\":\"\",\"goods\":\"珊瑚绒毯\",\"spec\":\"150x200cm\",\"qty\":1,\"tracking\":\"YT7712345678901\"}],\"query\":\"260301-508812345670001\"}", output);
    }

    [Fact]
    public void BatchPagesATrackingNumberFillsASingleBlankCodeAndFindsNothing()
    {
        // The tracking number expands to every line of orders 0001 to 0004, while order 0005 has
        // no tracking. NOMATCH12345 gives an empty row list, which Rows turns into "".
        var lines = Harness.Run("OrderSku.exe", $"\"{Shop}\" --batch", $"[\"{Tracking}\",\"260301-508812345670002\",\"260301-508812345670005\",\"NOMATCH12345\"]").Output.Split('\n');
        Assert.Equal(new[] {
            $"0001:CG-BED-18G:{Tracking} 0001:CG-PILLOW:{Tracking} 0001::{Tracking} 0002:CG-TOWEL-01:{Tracking} 0003:CG-CLOTH-10:{Tracking} 0004:CG-BOX-L:{Tracking} 0004:CG-BOX-S:{Tracking}",
            $"0002:CG-TOWEL-01:{Tracking}", "0005:CG-CURTAIN-B2:", "" }, lines.Select(Rows));
    }

    [Fact]
    public void OrdersPrintsOnlyTheOrderNumbers()
    {
        Assert.Equal((0, "{\"shop\":\"晨光家居旗舰店\",\"rows\":[{\"order\":\"260301-508812345670001\"},{\"order\":\"260301-508812345670002\"},{\"order\":\"260301-508812345670003\"},{\"order\":\"260301-508812345670004\"}],\"query\":\"YT7712345678901\"}"),
            Harness.Run("OrderSku.exe", $"\"{Shop}\" --orders", $"[\"{Tracking}\"]"));
    }

    [Fact]
    public void AProfileNotLoggedInGetsAnErrorLine()
    {
        Assert.Equal((0, "{\"query\":\"260301-508812345670002\",\"error\":\"请先在店铺后台登录该店\"}"),
            Harness.Run("OrderSku.exe", $"\"{Harness.Profile().Folder}\" 260301-508812345670002"));
    }

    [Theory]
    [InlineData("{0} ab", null)]
    [InlineData("{0} --batch", "[\"260301-508812345670002\",\"ab\"]")]
    [InlineData("{0} --orders", "[null]")]
    [InlineData("/nonexistent/profile 260301-508812345670002", null)]
    public void BadArgumentsExit2(string arguments, string input)
    {
        // {0} becomes the quoted profile folder. The cases are an order number that is too short,
        // such a number inside a batch, a null in --orders input, and a profile folder that does
        // not exist.
        Assert.Equal((2, ""), Harness.Run("OrderSku.exe", string.Format(arguments, $"\"{Shop}\""), input));
    }
}
