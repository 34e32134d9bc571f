/*
 * Exercises the drarenex channel through the service's member query and point methods, reading
 * each card's points before and after to check how much a sale, payment, return or reversal moved
 * them. Every bill number is fresh, so a test can post a sale and then reverse that same bill with
 * correctFlag "1". The two cards keep their points between tests and between runs, so each test
 * compares against a balance it read itself rather than a fixed figure.
 */
using System.Text.Json.Nodes;

// The drarenex channel, through the loyalty server's stand-in (and the tc_* tables of the ERP database's).
public class DrarenexTests
{
    const string Card = "66000001", Card2 = "66000002";

    /// <summary>
    /// Reads a card's current points with inType "5" and parses member_point as a decimal.
    /// </summary>
    static decimal Points(string card) =>
        Service.Post("MemberInfoQuery", new { inPara = card, inType = "5", channel = "drarenex" }).Row().Num("member_point");
    /// <summary>
    /// The prefix is "001" plus today's yyyyMMdd, 11 characters, so Unique adds 10 random digits to
    /// reach 21.
    /// </summary>
    static string Bill() => Service.Unique("001" + DateTime.Today.ToString("yyyyMMdd"), 21);
    /// <summary>
    /// The channel is spelled "DrareNex" here and "drarenex" in the query, so these tests depend on
    /// the channel name matching whatever its case; correctFlag "1" asks for a reversal of tradeNo.
    /// </summary>
    static JsonNode Points(string method, string card, string integral, string saleAmount, string tradeNo, string correctFlag = "0") =>
        Service.Post(method, new { cardNo = card, channel = "DrareNex", integral, saleAmount, tradeNo, correctFlag, posNo = "011" });

    [Fact]
    public void MemberInfoQueryFindsByCardOrOtherNumberAndPassesTheServersError()
    {
        var member = Service.Post("MemberInfoQuery", new { inPara = "13900000001", inType = "2", channel = "drarenex" }).Row();
        Assert.Equal(Card, (string)member["cardno"]);
        Assert.Equal("王五", (string)member["member_name"]);
        Assert.Equal("银卡", (string)member["card_levelname"]);
        Assert.Equal("2027/12/31", (string)member["exp_date"]);
        var unknown = Service.Post("MemberInfoQuery", new { inPara = "69999999", inType = "5", channel = "drarenex" });
        Assert.Equal("-1", unknown.Code());
        Assert.Equal("[会员查询]错误：会员不存在", ((string)unknown["message"]).Trim());
    }

    /// <summary>
    /// Both method names must give the same results on this channel.
    /// </summary>
    [Theory]
    [InlineData("MemberPointAdd")]
    [InlineData("MemberPointReduce")]
    public void ASaleWithPointsAndItsReversal(string method)
    {
        var before = Points(Card);
        var bill = Bill();
        // 100 paid, 30 of it with points: 70 earns 70 points, 30 come off.
        var sale = Points(method, Card, "30", "100", bill).Row();
        // point is the net change as a string, not the earned points alone.
        Assert.Equal("40", (string)sale["point"]);
        Assert.Equal(before + 40, sale.Num("curPoint"));
        Assert.Equal(before + 40, Points(Card));

        // The reversal reuses the sale's bill number, which is how it finds the transaction to
        // undo.
        Assert.Equal("0", Points(method, Card, "30", "100", bill, "1").Code());
        Assert.Equal(before, Points(Card));
        // A repeated reversal sends nothing and answers success.
        Assert.Equal("0", Points(method, Card, "30", "100", bill, "1").Code());
        Assert.Equal(before, Points(Card));
    }

    [Theory]
    [InlineData("MemberPointAdd")]
    [InlineData("MemberPointReduce")]
    public void APointPaymentAndItsReversal(string method)
    {
        var before = Points(Card);
        var bill = Bill();
        // With an empty saleAmount nothing is earned, so the whole 120 comes off; this answer's
        // code sits in the first data row, not at the top level.
        Assert.Equal("0", Points(method, Card, "120", "", bill).Row().Code());
        Assert.Equal(before - 120, Points(Card));
        Assert.Equal("0", Points(method, Card, "120", "", bill, "1").Code());
        Assert.Equal(before, Points(Card));
    }

    [Fact]
    public void AReturnAndASaleWhosePointsNeedAGroupSeparator()
    {
        var before = Points(Card);
        var sale = Points("MemberPointAdd", Card, "1234.5", "2000", Bill()).Row();
        // 2000 minus 1234.5 leaves 765.5 paid in money, and the asserted -469.5 only fits if that
        // earns 765 whole points: 765 - 1234.5 = -469.5.
        Assert.Equal("-469.5", (string)sale["point"]);
        // A negative amount is a return: the points it used come back, the points it earned go.
        var back = Points("MemberPointAdd", Card, "30", "-100", Bill()).Row();
        // The money part is -70, so 70 earned points go and 30 return: -70 + 30 = -40.
        Assert.Equal("-40", (string)back["point"]);
        // -469.5 plus -40 gives the total -509.5.
        Assert.Equal(before - 509.5m, Points(Card));
    }

    [Fact]
    public void TooFewPointsAreRefusedAndAReversalWithNothingToReverse()
    {
        var before = Points(Card2);
        var bill = Bill();
        // Asking for one point more than the card holds must fail before anything changes.
        var sale = Points("MemberPointAdd", Card2, (before + 1).ToString(), (before + 100).ToString(), bill);
        Assert.Equal("-1", sale.Code());
        Assert.Contains("积分不足", (string)sale["message"]);
        var payment = Points("MemberPointReduce", Card2, (before + 1).ToString(), "", Bill());
        Assert.Equal("-1", payment.Code());
        Assert.Equal(before, Points(Card2));

        // The refused sale left its transaction ID, which the server refuses to reverse.
        Assert.Equal("-1", Points("MemberPointAdd", Card2, "1", "100", bill, "1").Code());
        // No transaction under the bill: nothing is sent, success.
        Assert.Equal("0", Points("MemberPointAdd", Card2, "1", "100", Bill(), "1").Code());
        // Neither the refusals nor the reversals changed the balance.
        Assert.Equal(before, Points(Card2));
    }
}
