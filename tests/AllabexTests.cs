using System.Text.Json.Nodes;

// The allaBex channel, through the member platform's stand-in.
public class AllabexTests
{
    const string Card = "88000000000001", Card2 = "88000000000002";

    static JsonNode Member(string card) => Service.Post("MemberInfoQuery", new { inPara = card, inType = "1", channel = "allaBex" }).Row();
    static decimal StoredValue(string card) => Service.Post("MemberStoreQuery", new { inPara = card, inType = "1", channel = "allaBex" }).Row().Num("save_balance");
    static JsonNode Item(string cardBillNo, string amount, string correctFlag = "0") =>
        new JsonObject { ["cardNo"] = Card2, ["operAmt"] = amount, ["saleAmount"] = amount, ["cardBillNo"] = cardBillNo, ["tradeNo"] = cardBillNo, ["correctFlag"] = correctFlag };
    static JsonNode Store(string method, JsonNode item) => Service.Post(method, new { channel = "allaBex", itemList = new JsonArray(item) });

    [Fact]
    public void MemberInfoQueryFindsTheMemberByCardOldCardAndPhone()
    {
        var member = Member(Card);
        Assert.Equal("张三", (string)member["member_name"]);
        Assert.Equal("13800000001", (string)member["phone_no"]);
        Assert.True(member.Num("member_point") >= 0 && member.Num("save_balance") >= 0);
        // Shorter than 14 characters: the old card number; a member with no real name shows the nickname.
        Assert.Equal("小李", (string)Member("A1002")["member_name"]);
        var byPhone = Service.Post("MemberInfoQuery", new { inPara = "13800000002", inType = "2", channel = "allaBex" }).Row();
        Assert.Equal(Card2, (string)byPhone["cardno"]);
        Assert.Equal("true", (string)byPhone["paidMember"]);
    }

    [Fact]
    public void BothQueriesReadAScannedCardAndAnswerCodeOneForNoMember()
    {
        var scanned = ";" + Card + "1234567?";
        Assert.Equal(Card, (string)Service.Post("MemberInfoQuery", new { inPara = scanned, inType = "5", channel = "allaBex" }).Row()["cardno"]);
        Assert.Equal(Card, (string)Service.Post("MemberStoreQuery", new { inPara = scanned, inType = "5", channel = "allaBex" }).Row()["cardno"]);
        Assert.Equal("1", Service.Post("MemberInfoQuery", new { inPara = "88009999999999", inType = "1", channel = "allaBex" }).Code());
        Assert.Equal("1", Service.Post("MemberStoreQuery", new { inPara = "88009999999999", inType = "1", channel = "allaBex" }).Code());
    }

    [Fact]
    public void PointsAddAndReduceAndTooFewPointsAreRefused()
    {
        var before = Member(Card).Num("member_point");
        var added = Service.Post("MemberPointAdd", new { cardNo = Card, channel = "allaBex", integral = "50", tradeNo = "P1" });
        Assert.Equal("0", added.Row().Code());
        Assert.Equal(before + 50, Member(Card).Num("member_point"));
        Assert.Equal("0", Service.Post("MemberPointReduce", new { cardNo = Card, channel = "allaBex", integral = "20", tradeNo = "P2" }).Row().Code());
        Assert.Equal(before + 30, Member(Card).Num("member_point"));

        var refused = Service.Post("MemberPointReduce", new { cardNo = Card, channel = "allaBex", integral = (before + 31).ToString(), tradeNo = "P3" }).Row();
        Assert.NotEqual("0", refused.Code());
        Assert.Equal("积分不足", (string)refused["message"]);
        Assert.Equal(before + 30, Member(Card).Num("member_point"));
    }

    [Fact]
    public void StorePayRefundAndReversalMoveTheStoredValue()
    {
        var before = StoredValue(Card2);
        var order = Service.Unique("SP", 12);
        Assert.Equal("0", Store("MemberStorePay", Item(order, "80")).Code());
        Assert.Equal(before - 80, StoredValue(Card2));
        // A sale of 100, 30 of it paid from the stored value: the refund gives back the 30.
        var refund = Item(order, "30");
        refund["saleAmount"] = "100";
        Assert.Equal("0", Store("MemberStoreRefund", refund).Code());
        Assert.Equal(before - 50, StoredValue(Card2));
        // MemberStorePay with correctFlag 1 takes a payment back by its order.
        Assert.Equal("0", Store("MemberStorePay", Item(order, "20", "1")).Code());
        Assert.Equal(before - 30, StoredValue(Card2));
    }

    [Fact]
    public void RefusedPaymentsAndRefundsChangeNothing()
    {
        var before = StoredValue(Card2);
        var order = Service.Unique("SP", 12);
        var tooMuch = Store("MemberStorePay", Item(order, (before + 1).ToString()));
        Assert.Equal("-1", tooMuch.Code());
        Assert.Equal("余额不足", (string)tooMuch["message"]);
        Assert.Equal("0", Store("MemberStorePay", Item(order, "10")).Code());
        // A refund answers only for what its order paid.
        Assert.Equal("-1", Store("MemberStoreRefund", Item(order, "11")).Code());
        Assert.Equal("-1", Store("MemberStoreRefund", Item(Service.Unique("SP", 12), "1")).Code());
        Assert.Equal(before - 10, StoredValue(Card2));
    }

    [Fact]
    public void RechargeAddsAndItsTakeBackAnswersOkTwiceButTakesBackOnce()
    {
        var before = StoredValue(Card);
        var id = Service.Unique("RC", 12);
        Assert.Equal("0", Store("MemberStoreRecharge", new JsonObject { ["cardNo"] = Card, ["operAmt"] = "120", ["tradeNo"] = id }).Code());
        Assert.Equal(before + 120, StoredValue(Card));
        var takeBack = new JsonObject { ["cardNo"] = Card, ["operAmt"] = "120", ["tradeNo"] = id, ["correctFlag"] = "1" };
        Assert.Equal("0", Store("MemberStoreRecharge", takeBack).Code());
        Assert.Equal(before, StoredValue(Card));
        Assert.Equal("0", Store("MemberStoreRecharge", takeBack.DeepClone()).Code());
        Assert.Equal(before, StoredValue(Card));
    }

    [Fact]
    public void CouponListInfoAndWriteOff()
    {
        var list = Service.Post("GetCouponList", new { channel = "allaBex", cardNo = Card2 });
        Assert.Contains(list["data"].AsArray(), c => (string)c["couponNo"] == "CP0003");

        var info = Service.Post("CouponInfoQuery", new { channel = "allaBex", couponNo = "CP0003" }).Row();
        Assert.Equal("0", info.Code());
        Assert.Equal("15", (string)info["data"][0]["denomination"]);

        var writeOff = Service.Post("CouponVerification", new { channel = "allaBex", itemList = new[] { new { couponNo = "CP0003", cardBillNo = "W1" }, new { couponNo = "CP0004", cardBillNo = "W1" } } });
        Assert.Equal("0", writeOff.Row().Code());
        Assert.DoesNotContain(Service.Post("GetCouponList", new { channel = "allaBex", cardNo = Card2 })["data"].AsArray(), c => (string)c["couponNo"] == "CP0003");
    }

    [Fact]
    public void UsedOrUnknownCouponsAreRefusedAndNoneOfTheListIsUsed()
    {
        Service.Post("CouponVerification", new { channel = "allaBex", itemList = new[] { new { couponNo = "CP0002", cardBillNo = "W2" } } });
        var used = Service.Post("CouponInfoQuery", new { channel = "allaBex", couponNo = "CP0002" }).Row();
        Assert.Equal("-1", used.Code());
        Assert.Equal("券已使用", (string)used["message"]);
        Assert.Equal("券不存在", (string)Service.Post("CouponInfoQuery", new { channel = "allaBex", couponNo = "NOPE" }).Row()["message"]);

        var refused = Service.Post("CouponVerification", new { channel = "allaBex", itemList = new[] { new { couponNo = "CP0001", cardBillNo = "W3" }, new { couponNo = "CP0002", cardBillNo = "W3" } } }).Row();
        Assert.Equal("-1", refused.Code());
        Assert.Equal("0", Service.Post("CouponInfoQuery", new { channel = "allaBex", couponNo = "CP0001" }).Row().Code());
    }

    [Fact]
    public void GiftCardQueryPayAndRefund()
    {
        JsonNode Gift() => Service.Post("GiftCardQuery", new { channel = "allaBex", cardNo = "GC0001" }).Row()["data"][0];
        var before = Gift().Num("balance");
        Assert.Equal("M1001", (string)Gift()["memberId"]);
        var order = Service.Unique("GP", 12);
        Assert.Equal("0", Service.Post("GiftCardPay", new { channel = "allaBex", itemList = new[] { new { cardNo = "GC0001 M1001", operAmt = "40", cardBillNo = order } } }).Code());
        Assert.Equal(before - 40, Gift().Num("balance"));
        Assert.Equal("0", Service.Post("GiftCardPay", new { channel = "allaBex", itemList = new[] { new { cardNo = "GC0001", memberId = "M1001", operAmt = "15", cardBillNo = order, correctFlag = "1" } } }).Code());
        Assert.Equal(before - 25, Gift().Num("balance"));

        var refused = Service.Post("GiftCardPay", new { channel = "allaBex", itemList = new[] { new { cardNo = "GC0001", memberId = "M1001", operAmt = "100000", cardBillNo = order } } });
        Assert.Equal("-1", refused.Code());
        Assert.Contains("余额不足", (string)refused["message"]);
        Assert.Equal("1", Service.Post("GiftCardQuery", new { channel = "allaBex", cardNo = "GC9999" }).Row().Code());
    }
}
