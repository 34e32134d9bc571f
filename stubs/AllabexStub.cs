// Stand-in for the allaBex member platform's REST API (HTTP + JSON), as WebCardApiAllaBex calls it.
// Members, points, stored value, coupons and gift cards live in memory, seeded from seed.json.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

class AllabexStub
{
    readonly JsonArray members, coupons, giftCards;
    readonly Dictionary<string, decimal> paid = new();                 // orderId -> paid less refunded (stored value)
    readonly Dictionary<string, decimal> giftPaid = new();             // orderId -> paid less refunded (gift card)
    readonly Dictionary<string, (JsonNode member, decimal amount, bool back)> recharges = new();
    readonly HttpListener listener = new();

    public AllabexStub(JsonNode seed, int port)
    {
        members = seed["members"].AsArray();
        coupons = seed["coupons"].AsArray();
        giftCards = seed["giftCards"].AsArray();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public void Start()
    {
        listener.Start();
        new Thread(() => { while (true) Serve(listener.GetContext()); }) { IsBackground = true }.Start();
    }

    void Serve(HttpListenerContext ctx)
    {
        string answer;
        try
        {
            var seg = ctx.Request.Url.AbsolutePath.Trim('/').Split('/');
            var route = ctx.Request.HttpMethod + " " + seg[0] + "/" + string.Join("/", seg.Skip(2));
            var q = ctx.Request.QueryString;
            var body = ctx.Request.HasEntityBody ? JsonNode.Parse(new StreamReader(ctx.Request.InputStream).ReadToEnd()) : null;
            lock (this) answer = Handle(route, q, body).ToJsonString();
        }
        catch (Exception e)
        {
            answer = new JsonObject { ["code"] = "500000", ["message"] = e.Message }.ToJsonString();
        }
        var bytes = Encoding.UTF8.GetBytes(answer);
        ctx.Response.ContentType = "application/json;charset=UTF-8";
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    JsonNode Handle(string route, System.Collections.Specialized.NameValueCollection q, JsonNode body)
    {
        switch (route)
        {
            case "GET member-service/members":
                return List(members.Where(m => (q["cardNumber"] == null || Str(m, "cardNumber") == q["cardNumber"])
                    && (q["oldCardNumber"] == null || Str(m, "oldCardNumber") == q["oldCardNumber"])
                    && (q["phone"] == null || Str(m, "phone") == q["phone"])), m => new JsonObject
                    {
                        ["id"] = Str(m, "id"), ["cardNumber"] = Str(m, "cardNumber"), ["realName"] = Str(m, "realName"),
                        ["nickname"] = Str(m, "nickname"), ["phone"] = Str(m, "phone"), ["cardLevel"] = Str(m, "cardLevel"),
                        ["cardlevelName"] = Str(m, "cardlevelName"), ["paidMember"] = (bool)m["paidMember"]
                    });
            case "GET member-service/members/getMemberAccount":
                var account = members.FirstOrDefault(m => Str(m, "id") == q["memberId"]);
                return account == null ? new JsonArray()
                    : new JsonArray(new JsonObject { ["balance"] = Num(account, q["type"] == "01" ? "point" : "storedValue") });
            case "POST point-service/pointList":
                var member = Member(Str(body, "cardNumber"));
                if (member == null) return Fail("210404", "会员不存在");
                var point = Num(member, "point") + Num(body, "pointAdd") - Num(body, "pointSubtract");
                if (point < 0) return Fail("210400", "积分不足");
                member["point"] = point;
                return Ok(new JsonObject { ["cardNumber"] = Str(member, "cardNumber"), ["point"] = point });
            case "POST member-service/members/savingsPay":
                return Move(Member(Str(body, "memberCard")), "storedValue", paid, Str(body, "orderId"), Num(body, "payMoney"));
            case "POST member-service/members/savingsPayRefundByOrderNum":
                return Move(Member(Str(body, "memberCard")), "storedValue", paid, Str(body, "orderId"), -Num(body, "money"));
            case "PUT member-service/members/recharge":
                member = Member(Str(body, "memberCard"));
                if (member == null) return Fail("210404", "会员不存在");
                if (recharges.ContainsKey(Str(body, "id"))) return Fail("210409", "充值单号重复");
                member["storedValue"] = Num(member, "storedValue") + Num(body, "customerTotalAmount");
                recharges[Str(body, "id")] = (member, Num(body, "customerTotalAmount"), false);
                return Ok(Num(member, "storedValue"));
            case "PUT member-service/members/fallbackRecharge":
                if (!recharges.TryGetValue(Str(body, "id"), out var recharge)) return Fail("210404", "充值记录不存在");
                if (recharge.back) return Fail("210500", "该充值已冲正");
                if (Num(recharge.member, "storedValue") < recharge.amount) return Fail("210400", "储值余额不足，无法冲正");
                recharge.member["storedValue"] = Num(recharge.member, "storedValue") - recharge.amount;
                recharges[Str(body, "id")] = (recharge.member, recharge.amount, true);
                return Ok(Num(recharge.member, "storedValue"));
            case "GET coupon-service/couponInfo/isuse":
                var coupon = coupons.FirstOrDefault(c => Str(c, "couponNo") == q["couponNo"]);
                if (coupon == null) return new JsonObject { ["isuse"] = false, ["reason"] = "券不存在" };
                if (Str(coupon, "couponStatus") != "1") return new JsonObject { ["isuse"] = false, ["reason"] = "券已使用" };
                return new JsonObject { ["isuse"] = true, ["couponInfo"] = coupon.DeepClone() };
            case "PUT coupon-service/couponInfo/couponsWriteOff":
                var codes = body["couponCodeList"].AsArray().Select(c => (string)c).ToList();
                var bad = codes.FirstOrDefault(c => !coupons.Any(x => Str(x, "couponNo") == c && Str(x, "couponStatus") == "1"));
                if (bad != null) return new JsonObject { ["status"] = false, ["loserReason"] = "券" + bad + "不可用" };
                foreach (var c in coupons.Where(x => codes.Contains(Str(x, "couponNo")))) c["couponStatus"] = "2";
                return new JsonObject { ["status"] = true };
            case "GET coupon-service/couponInfo":
                return List(coupons.Where(c => Str(c, "cardNumber") == q["cardNumber"] && Str(c, "couponStatus") == q["couponStatus"]), c => c.DeepClone());
            case "GET sale-service/giftCards":
                return List(giftCards.Where(g => Str(g, "cardNumber") == q["cardNumber"]), g => g.DeepClone());
            case "POST sale-service/giftCardPayment/payGitCard":
                return Gift(Str(body, "cardNumber"), Str(body, "orderId"), Num(body, "payMoney"));
            case "POST sale-service/giftCardPayment/refundByOrderNum":
                return Gift(Str(body, "memberCard"), Str(body, "orderId"), -Num(body, "money"));
        }
        return Fail("404000", "未知接口 " + route);
    }

    // Pays (amount > 0) from or refunds (amount < 0) to the member's stored value, refunds only against the order's payments.
    JsonNode Move(JsonNode member, string field, Dictionary<string, decimal> orders, string orderId, decimal amount)
    {
        if (member == null) return Fail("210404", "会员不存在");
        orders.TryGetValue(orderId, out var net);
        if (amount < 0 && net < -amount) return Fail("210400", "退款金额超过订单已支付金额");
        if (Num(member, field) < amount) return Fail("210400", "余额不足");
        member[field] = Num(member, field) - amount;
        orders[orderId] = net + amount;
        return Ok("SUCCESS");
    }

    JsonNode Gift(string cardNumber, string orderId, decimal amount)
    {
        var card = giftCards.FirstOrDefault(g => Str(g, "cardNumber") == cardNumber);
        if (card == null) return new JsonObject { ["code"] = "200000", ["data"] = "FAIL", ["detail"] = "礼品卡不存在" };
        var answer = Move(card, "balance", giftPaid, orderId, amount);
        return answer["code"].ToString() == "200000" ? answer
            : new JsonObject { ["code"] = "200000", ["data"] = "FAIL", ["detail"] = answer["message"].ToString() };
    }

    JsonNode Member(string cardNumber) => members.FirstOrDefault(m => Str(m, "cardNumber") == cardNumber);

    static JsonObject List(IEnumerable<JsonNode> rows, Func<JsonNode, JsonNode> shape)
    {
        var data = new JsonArray(rows.Select(shape).ToArray());
        return new JsonObject { ["total"] = data.Count, ["data"] = data };
    }

    static JsonObject Ok(JsonNode data) => new() { ["code"] = "200000", ["message"] = "成功", ["data"] = data };
    static JsonObject Fail(string code, string message) => new() { ["code"] = code, ["message"] = message };
    static string Str(JsonNode n, string key) => n[key]?.ToString() ?? "";
    static decimal Num(JsonNode n, string key) => n[key] == null ? 0 : decimal.Parse(n[key].ToString(), System.Globalization.CultureInfo.InvariantCulture);
}
