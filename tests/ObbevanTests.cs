/*
 * Exercises the obbevan channel: member and point queries, stored-value pay, refund and recharge,
 * bill-number lookup, coupon checks and use, cash-coupon issue and void, and check-pay routing.
 * Most writes go through Post, which wraps one or more items in itemList, and each test reads
 * balances before and after instead of asserting absolute values, since the cards' state carries
 * over between tests. The coupons named here are each used, voided or checked by one test, so
 * their state depends on the earlier tests and runs.
 */
using System.Text.Json.Nodes;

// The obbevan channel, through the ERP database's SQL Server stand-in.
public class ObbevanTests
{
    /// <summary>
    /// Both cards are shared by several tests, and their balances change with every run.
    /// </summary>
    const string Card = "10001", Card2 = "10002";

    /// <summary>
    /// Sends no channel and no inType, yet it is used to read obbevan cards.
    /// </summary>
    static JsonNode Member(string card) => Service.Post("MemberInfoQuery", new { inPara = card }).Row();
    static JsonNode Post(string method, params object[] items) => Service.Post(method, new { channel = "obbevan", itemList = items });
    /// <summary>
    /// When the query finds no coupon, the row's couponNo is null, which the tests use as the
    /// not-found check.
    /// </summary>
    static JsonNode Coupon(string couponNo, string payType = "") => Service.Post("CouponInfoQuery", new { channel = "obbevan", couponNo, payType }).Row();
    /// <summary>
    /// Each use gets a new 20-character cardBillNo, so even a reversal does not repeat the bill of
    /// the use it takes back.
    /// </summary>
    static object Use(string couponNo, string payType, string correctFlag = "0") =>
        new { couponNo, payType, correctFlag, operAmt = "1", tradeNo = "CV", storeId = "001", operUser = "u1", cardBillNo = Service.Unique("CV", 20) };
    /// <summary>
    /// By default no cardBillNo or correctFlag is sent.
    /// </summary>
    static object Pay(string card, string amount, string cardBillNo = "", string correctFlag = "") =>
        new { cardNo = card, operAmt = amount, tradeNo = "SV", storeId = "001", operUser = "u1", cardBillNo, correctFlag };

    [Fact]
    public void MemberQueriesReadTheCardAndAnUnknownCardIsAnError()
    {
        var member = Member(Card);
        Assert.Equal("陈一", (string)member["member_name"]);
        Assert.Equal(Card, (string)Service.Post("MemberStoreQuery", new { inPara = Card, channel = "OBBEVAN" }).Row()["cardno"]);
        var unknown = Service.Post("MemberInfoQuery", new { inPara = "19999", channel = "obbevan" });
        Assert.Equal("-1", unknown.Code());
        Assert.Contains("会员卡[19999]不存在", (string)unknown["message"]);
    }

    [Fact]
    public void PointsAddReduceAndSaleRecordAndTooFewPointsAreRefused()
    {
        var before = Member(Card).Num("member_point");
        var added = Service.Post("MemberPointAdd", new { cardNo = Card, channel = "obbevan", integral = "60", cardBillNo = Service.Unique("PT", 20) });
        Assert.Equal(before + 60, added.Row().Num("member_point"));
        Service.Post("MemberPointReduce", new { cardNo = Card, channel = "obbevan", integral = "25", cardBillNo = Service.Unique("PT", 20) });
        Assert.Equal(before + 35, Member(Card).Num("member_point"));
        // A sale record with amount 5 and operKind "7" adds 5 points: +35 becomes +40.
        Service.Post("MemberSaleRecorde", new { cardNo = Card, channel = "obbevan", operAmt = "5", operKind = "7" });
        Assert.Equal(before + 40, Member(Card).Num("member_point"));
        // A negative amount to reduce adds it.
        Assert.Equal("0", Service.Post("MemberPointReduce", new { cardNo = Card, channel = "obbevan", integral = "-5", cardBillNo = Service.Unique("PT", 20) }).Code());
        Assert.Equal(before + 45, Member(Card).Num("member_point"));

        // Card2 cannot cover 100000 points, so nothing is taken.
        var refused = Service.Post("MemberPointReduce", new { cardNo = Card2, channel = "obbevan", integral = "100000" });
        Assert.Equal("-1", refused.Code());
        Assert.Contains("积分不足", (string)refused["message"]);
    }

    [Fact]
    public void StorePayRefundAndRechargeMoveTheStoredValueAndTheDaysSpend()
    {
        decimal Balance() => Member(Card2).Num("save_balance");
        decimal Spend() => Service.Post("MemberTodayMagCardCost", new { channel = "obbevan", cardNo = Card2 }).Row().Num("vvalue");
        var (balance, spend) = (Balance(), Spend());
        // Pay 30 leaves -30, refund 10 gives -20, then 15 paid and 5 refunded leave -30.
        Assert.Equal(balance - 30, Post("MemberStorePay", Pay(Card2, "30")).Row().Num("save_balance"));
        Assert.Equal("0", Post("MemberStoreRefund", Pay(Card2, "10")).Code());
        Assert.Equal(balance - 20, Balance());
        // With cardBillNo and correctFlag: the checkpay procedure, '4'.
        Assert.Equal("0", Post("MemberStorePay", Pay(Card2, "15", Service.Unique("SV", 20), "0")).Code());
        Assert.Equal("0", Post("MemberStoreRefund", Pay(Card2, "5", Service.Unique("SV", 20), "0")).Code());
        // A refund of -1 takes 1 more off, giving -31, and the recharge of 2 brings the balance to
        // -29.
        Assert.Equal("0", Post("MemberStoreRefund", Pay(Card2, "-1", Service.Unique("SV", 20), "0")).Code());
        // A recharge adds to the stored value.
        Assert.Equal("0", Post("MemberStoreRecharge", Pay(Card2, "2")).Code());
        Assert.Equal(balance - 29, Balance());
        // The day's spend rises by the same 29 that the balance fell.
        Assert.Equal(spend + 29, Spend());

        var refused = Post("MemberStorePay", Pay(Card2, "100000"));
        Assert.Equal("-1", refused.Code());
        Assert.Contains("储值余额不足", (string)refused["message"]);
        // The refused payment left the balance where it was.
        Assert.Equal(balance - 29, Balance());
    }

    [Fact]
    public void CardBillNoAnswersTheLastSerialOfItsPrefix()
    {
        // "9" plus 13 random digits: a 14-character prefix no earlier bill has used.
        var prefix = Service.Unique("9", 14);
        // With no bill under the prefix the answer is "0".
        Assert.Equal("0", (string)Service.Post("GetMemberCardBillNo", new { channel = "obbevan", param = prefix }).Row()["cardbillno"]);
        Post("MemberStorePay", Pay(Card, "1", prefix + "000041", "0"));
        Service.Post("MemberPointAdd", new { cardNo = Card, channel = "obbevan", integral = "1", cardBillNo = prefix + "000042" });
        // The serials come from a store payment and a point add, so the lookup reads both kinds of
        // record and answers the later serial, 000042.
        Assert.Equal("000042", (string)Service.Post("GetMemberCardBillNo", new { channel = "obbevan", param = prefix }).Row()["cardbillno"]);
    }

    [Fact]
    public void CouponInfoQueryReadsCashAndMemberCoupons()
    {
        Assert.Equal("20", (string)Coupon("CASH003")["denomination"]);
        // MC002 is found only when payType "28" is given; without it the query finds nothing.
        Assert.Equal("10", (string)Coupon("MC002", "28")["denomination"]);
        Assert.Null(Coupon("MC002")["couponNo"]);
    }

    [Fact]
    public void CouponVerificationUsesCouponsOnceAndTakesAUseBack()
    {
        // One result per item, two items here.
        Assert.Equal(2, Post("CouponVerification", Use("CASH001", "6"), Use("MC001", "28"))["data"].AsArray().Count);
        Assert.Null(Coupon("CASH001")["couponNo"]);
        Assert.Null(Coupon("MC001", "28")["couponNo"]);

        var twice = Post("CouponVerification", Use("MC001", "28"));
        Assert.Equal("-1", twice.Code());
        Assert.Contains("会员券[MC001]不可用或已使用", (string)twice["message"]);

        // The take-back carries a new cardBillNo and succeeds, after which CASH001 can be queried
        // again at 50.
        Assert.Equal("0", Post("CouponVerification", Use("CASH001", "6", "1")).Code());
        Assert.Equal("50", (string)Coupon("CASH001")["denomination"]);
    }

    [Fact]
    public void AFailedItemLeavesTheWholeItemListUndone()
    {
        // The first item is valid and the second is unknown, and the coupon still reads 30
        // afterwards, so the valid use was rolled back too.
        var answer = Post("CouponVerification", Use("CASH002", "6"), Use("NOPE", "6"));
        Assert.Equal("-1", answer.Code());
        Assert.Equal("30", (string)Coupon("CASH002")["denomination"]);

        var balance = Member(Card).Num("save_balance");
        // Likewise a valid store payment is undone when an unknown card follows it.
        Assert.Equal("-1", Post("MemberStorePay", Pay(Card, "1"), Pay("19999", "1")).Code());
        Assert.Equal(balance, Member(Card).Num("save_balance"));
    }

    [Fact]
    public void CashCouponsGenerateIssuesAndVoidsACashCoupon()
    {
        var ticket = Service.Unique("GT", 10);
        var item = new JsonObject { ["ticketNo"] = ticket, ["storeId"] = "001", ["duMoney"] = "25", ["operUser"] = "u1", ["tradeNo"] = "T1", ["promGiftDay"] = "30", ["correctFlag"] = "0", ["cardBillNo"] = "B1" };
        // With promGiftDay 30 the end date is today plus 30 days.
        Assert.Equal(DateTime.Today.AddDays(30).ToString("yyyy-MM-dd"), (string)Post("CashCouponsGenerate", item).Row()["denddate"]);
        Assert.Equal("25", (string)Coupon(ticket)["denomination"]);
        // Issuing the same ticket number a second time is refused.
        Assert.Equal("-1", Post("CashCouponsGenerate", item).Code());

        // The same item with correctFlag "1" voids the coupon, after which the query no longer
        // finds it.
        item["correctFlag"] = "1";
        Assert.Equal("0", Post("CashCouponsGenerate", item).Code());
        Assert.Null(Coupon(ticket)["couponNo"]);

        var dated = new JsonObject { ["ticketNo"] = Service.Unique("GT", 10), ["storeId"] = "001", ["duMoney"] = "5", ["operUser"] = "u1", ["tradeNo"] = "T1", ["promGiftDay"] = "0", ["correctFlag"] = "0", ["cardBillNo"] = "B1", ["startDate"] = "2030-01-01", ["overDate"] = "2030-12-31" };
        // With promGiftDay "0" and explicit dates, the end date is overDate as given.
        Assert.Equal("2030-12-31", (string)Post("CashCouponsGenerate", dated).Row()["denddate"]);
        Assert.Null(Coupon((string)dated["ticketNo"])["couponNo"]);
    }

    [Fact]
    public void CheckPayVerificationRoutesPayType22ToPointsAndOthersToCheckpay()
    {
        // Read once, so both later checks compare against the balances from before either call.
        var member = Member(Card);
        var points = Post("CheckPayVerification", new { payType = "22", payKind = "1", cardNo = Card, tradeNo = "C1", storeId = "001", operAmt = "100", operIncr = "12", operUser = "u1", correctFlag = "0", cardBillNo = Service.Unique("CP", 20) });
        // payType "22" adds operIncr (12), not operAmt (100), to the points.
        Assert.Equal(member.Num("member_point") + 12, points.Row().Num("member_point"));
        var stored = Post("CheckPayVerification", new { payType = "4", payKind = "8", cardNo = Card, tradeNo = "C1", storeId = "001", operAmt = "7", operUser = "u1", correctFlag = "0", cardBillNo = Service.Unique("CP", 20) });
        // payType "4" takes operAmt (7) off the stored value.
        Assert.Equal(member.Num("save_balance") - 7, stored.Row().Num("save_balance"));
    }
}
