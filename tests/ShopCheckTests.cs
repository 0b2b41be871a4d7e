/*
 * Runs ShopCheck.exe with a profile's Guid and requires exit code 0 and exactly the expected
 * login-state JSON; a non-Guid argument, or a well-formed Guid naming no profile, must exit 2.
 */
using System;
using Xunit;

public class ShopCheckTests
{
    [Theory]
    [InlineData("chenguang", "cg2026", "{\"state\":\"已登录\",\"name\":\"晨光家居旗舰店\"}")]
    [InlineData(null, null, "{\"state\":\"需登录\"}")]
    [InlineData("yuanshan", "ys2026", "{\"state\":\"待验证\"}")]
    public void TellsTheProfilesLoginState(string account, string password, string expected)
    {
        var result = Harness.Run("ShopCheck.exe", Harness.Profile(account, password).Guid);
        Assert.Equal((0, expected), result);
    }

    [Theory]
    [InlineData("nonsense")]
    [InlineData("0123456789abcdef0123456789abcdef")]
    public void RefusesAMalformedGuidOrAMissingProfile(string argument)
    {
        Assert.Equal(2, Harness.Run("ShopCheck.exe", argument).Code);
    }
}
