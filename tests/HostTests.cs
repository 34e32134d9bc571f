/*
 * Checks the service's own behaviour apart from any channel: that GetVersion reports the built
 * assembly's version, and which codes request validation returns. A missing or empty field answers
 * -1, while an unknown channel, or a method the named channel does not offer, answers -2.
 */
using System.Reflection;

public class HostTests
{
    [Fact]
    public void GetVersionAnswersTheAssemblysVersion()
    {
        // Climbs four directories from the test output folder to the service's built dll.
        var dll = Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/MemberService.dll");
        // A null body is posted as an empty string.
        var answer = Service.Post("GetVersion", null);
        Assert.Equal("0", answer.Code());
        Assert.Equal(AssemblyName.GetAssemblyName(dll).Version.ToString(), (string)answer.Row()["data"][0]["Version"]);
    }

    [Fact]
    public void RequestChecksAnswerMinusOneForAMissingFieldAndMinusTwoForAnUnknownChannel()
    {
        Assert.Equal("-1", Service.Post("MemberInfoQuery", new { inType = "1", channel = "allaBex" }).Code());
        Assert.Equal("-1", Service.Post("MemberInfoQuery", new { inPara = "88000000000001", channel = "allaBex" }).Code());
        // The call to MemberPointAdd has no integral field, so the answer is -1 even though
        // obbevan is a known channel.
        Assert.Equal("-1", Service.Post("MemberPointAdd", new { cardNo = "10001", channel = "obbevan" }).Code());
        Assert.Equal("-1", Service.Post("MemberStorePay", new { itemList = new object[0] }).Code());
        Assert.Equal("-1", Service.Post("MemberStorePay", new { channel = "", itemList = new object[0] }).Code());
        Assert.Equal("-2", Service.Post("MemberInfoQuery", new { inPara = "1", inType = "1", channel = "nope" }).Code());
        // obbevan is a known channel, so -2 here means the channel has no GiftCardQuery.
        Assert.Equal("-2", Service.Post("GiftCardQuery", new { cardNo = "1", channel = "obbevan" }).Code());
        // A POS that posts the JSON with a form content type reaches the same method.
        Assert.Equal("-2", Service.Post("MemberInfoQuery", new { inPara = "1", inType = "1", channel = "nope" }, "application/x-www-form-urlencoded").Code());
    }
}
