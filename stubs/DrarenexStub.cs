// Stand-in for the drarenex loyalty server: fixed-width text messages over TCP, one request per
// connection, laid out as DrarenexStruct and WebCardApiDrareNex write and read them.
// Member points and transactions live in memory, seeded from seed.json.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

class DrarenexStub
{
    const int MsHeader = 227, MsLine = 159, MsTail = 21;
    static readonly Encoding Gb = Encoding.GetEncoding("gb2312");
    readonly JsonArray members;
    readonly HashSet<string> issued = new();                                        // TranIDs issued by MI, not yet used
    readonly Dictionary<string, (JsonNode member, decimal delta, bool back)> trans = new();
    readonly TcpListener listener;
    int nextId;

    public DrarenexStub(JsonNode seed, int port)
    {
        members = seed["members"].AsArray();
        listener = new TcpListener(IPAddress.Loopback, port);
    }

    public void Start()
    {
        listener.Start();
        new Thread(() => { while (true) { var c = listener.AcceptTcpClient(); ThreadPool.QueueUserWorkItem(_ => Serve(c)); } }) { IsBackground = true }.Start();
    }

    void Serve(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var msg = Read(stream, 2);
            int length = msg switch { "MQ" => 144, "MI" => 64, "MD" => 185, "MR" => 109, "MS" => MsHeader, _ => 0 };
            if (length > 0) msg += Read(stream, length - 2);
            if (msg.StartsWith("MS") && msg.Length == MsHeader && int.TryParse(msg.Substring(52, 4), out var lines))
                msg += Read(stream, lines * MsLine + MsTail);
            byte[] reply;
            lock (this) reply = Handle(msg, length);
            stream.Write(reply);
        }
    }

    static string Read(NetworkStream stream, int count)
    {
        var buf = new byte[count];
        int got = 0, n;
        while (got < count && (n = stream.Read(buf, got, count - got)) > 0) got += n;
        return Encoding.UTF8.GetString(buf, 0, got);
    }

    byte[] Handle(string msg, int length)
    {
        string type = msg.Length >= 2 ? msg.Substring(0, 2) : "ER";
        string check = msg.Length >= length && length > 0 ? msg.Substring(type == "MD" ? 164 : type == "MS" ? 223 : length - 4, 4) : "0000";
        try
        {
            switch (type)
            {
                case "MQ":
                    var key = msg.Substring(50, 40).Trim();
                    var m = key != "" ? members.FirstOrDefault(x => Str(x, "cardNo") == key)
                        : members.FirstOrDefault(x => Str(x, "otherNo") == msg.Substring(90, 20).Trim());
                    if (m == null) return Error(type, "会员不存在", check);
                    var point = Fmt(Num(m, "point"));
                    return Reply(type, "0", F(point, 13), F(point, 13), F("0", 13), F("0", 13), F("0", 13), F("0", 13),
                        F(Str(m, "validDate"), 8), F(Str(m, "cardNo"), 20), G(Str(m, "name"), 20), G(Str(m, "grade"), 20), G("", 20), G("", 20), check);
                case "MI":
                    var id = $"{DateTime.Now:yyyyMMddHHmmss}{++nextId:D6}";
                    issued.Add(id);
                    return Reply(type, "0", F(id, 32), check);
                case "MS":
                    var tranId = msg.Substring(20, 32).Trim();
                    int count = int.Parse(msg.Substring(52, 4));
                    decimal used = 0, rest = 0;
                    for (int i = 0; i < count; i++)
                    {
                        var line = msg.Substring(MsHeader + i * MsLine, MsLine);
                        var amt = Amount(line.Substring(30, 13));
                        if (line.Substring(0, 20).Trim() == "100001") used += amt; else rest += amt;
                    }
                    Amount(msg.Substring(MsHeader + count * MsLine + 4, 13));
                    m = members.FirstOrDefault(x => Str(x, "cardNo") == msg.Substring(202, 20).Trim());
                    var earned = Math.Floor(rest);                                       // one point a unit paid otherwise
                    bool isReturn = msg.Substring(222, 1) == "1";                        // 退货: used come back, earned go
                    return Apply(type, tranId, m, isReturn ? used - earned : earned - used, isReturn ? earned : used, check,
                        (cur, res) => F(tranId, 32) + F(count.ToString(), 4) + F("1", 4) + F(cur, 13) + F(res, 13) + msg.Substring(222, 1) + check
                            + msg.Substring(MsHeader, count * MsLine));
                case "MD":
                    tranId = msg.Substring(20, 32).Trim();
                    m = members.FirstOrDefault(x => Str(x, "cardNo") == msg.Substring(104, 40).Trim());
                    var paid = Amount(msg.Substring(172, 13));
                    return Apply(type, tranId, m, -paid, paid, check,
                        (cur, res) => F(tranId, 32) + F(cur, 13) + F(res, 13) + check);
                case "MR":
                    tranId = msg.Substring(21, 32).Trim();
                    if (!trans.TryGetValue(tranId, out var t) || t.back) return Error(type, "交易不存在或已冲正", check);
                    t.member["point"] = Num(t.member, "point") - t.delta;
                    trans[tranId] = (t.member, t.delta, true);
                    return Reply(type, "0", F(tranId, 32), check);
            }
            return Error(type, "报文类型错误", check);
        }
        catch (Exception e) when (e is FormatException || e is ArgumentOutOfRangeException)
        {
            return Error(type, "报文格式错误", check);
        }
    }

    // Applies a point change under an issued TranID, when the card holds the points that come off,
    // and answers the header that `shape` lays out.
    byte[] Apply(string type, string tranId, JsonNode m, decimal delta, decimal takenOff, string check, Func<string, string, string> shape)
    {
        if (!issued.Remove(tranId)) return Error(type, "交易ID无效", check);
        if (m == null) return Error(type, "会员不存在", check);
        var point = Num(m, "point") + delta;
        if (Num(m, "point") < takenOff) return Error(type, "积分不足", check);
        m["point"] = point;
        trans[tranId] = (m, delta, false);
        return Reply(type, "0", shape(Fmt(delta), Fmt(point)));
    }

    static decimal Amount(string field) =>
        decimal.Parse(field.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);

    static byte[] Error(string type, string message, string check) =>
        Reply(type, "1", Gb.GetString(PadBytes(Gb.GetBytes(message), 100)), check);

    static byte[] Reply(string type, params string[] fields)
    {
        var body = Concat(Gb.GetBytes(type), Gb.GetBytes(string.Concat(fields)));
        return Concat(Encoding.ASCII.GetBytes(body.Length.ToString("D4")), body);     // the length leaves itself out, as SockHelper's "107" of 111 bytes
    }

    static byte[] Concat(byte[] a, byte[] b) => a.Concat(b).ToArray();
    static byte[] PadBytes(byte[] b, int width) => b.Take(width).Concat(Enumerable.Repeat((byte)' ', Math.Max(0, width - b.Length))).ToArray();
    static string F(string s, int width) => (s ?? "").PadRight(width).Substring(0, width);
    static string G(string s, int width) => Gb.GetString(PadBytes(Gb.GetBytes(s), width));
    static string Fmt(decimal d) => d.ToString("0.##", CultureInfo.InvariantCulture);
    static string Str(JsonNode n, string key) => n[key]?.ToString() ?? "";
    static decimal Num(JsonNode n, string key) => decimal.Parse(n[key].ToString(), CultureInfo.InvariantCulture);
}
