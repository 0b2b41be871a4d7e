/*
 * Runs ManualCount.exe with a logged-in profile, a day and a list name, and expects exit 0 with
 * output equal to the number of shop s1 records applied that day. A profile that is not logged in
 * must give output containing "error".
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

public class ManualCountTests
{
    static int Applied(string key, string day)
    {
        var data = File.ReadAllText(Path.Combine(Harness.Root, "stubs", "backoffice", "data.json"));
        // Reads the raw text, so it depends on the file's layout: the lazy match ends at the first
        // "]" after the key, and a record counts only if "shop" comes directly before "applied".
        var list = Regex.Match(data, $"\"{key}\": \\[(.*?)\\]", RegexOptions.Singleline).Groups[1].Value;
        return Regex.Matches(list, $"\"shop\": \"s1\", \"applied\": \"{day} ").Count;
    }

    [Theory]
    [InlineData("aftersale_list", "refunds", "2026-12-14")]
    [InlineData("work_order/list", "tickets", "2026-12-14")]
    [InlineData("aftersale_list", "refunds", "2026-12-10")]
    public void CountsTheRecordsAppliedThatDay(string list, string key, string day)
    {
        var result = Harness.Run("ManualCount.exe", $"\"{Harness.Profile("chenguang", "cg2026").Folder}\" {day} {list}", seconds: 60);
        Assert.Equal((0, Applied(key, day).ToString()), result);
    }

    [Fact]
    public void FailsWhenTheProfileIsNotLoggedIn()
    {
        var result = Harness.Run("ManualCount.exe", $"\"{Harness.Profile().Folder}\" 2026-12-14 aftersale_list");
        Assert.Contains("\"error\"", result.Output);
    }
}
