// Stand-in for the obbevan ERP's SQL Server database: the tables and procedures that the statements
// in src/ reach, in memory and seeded from seed.json, and the project's own tc_* tables as the schema
// files in src/sql define them. It runs exactly the statement shapes that src/ sends; any other
// statement is an error, as SQL Server would give it.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

class SqlError : Exception
{
    public readonly int Number;
    public SqlError(int number, string message) : base(message) { Number = number; }
}

class Result
{
    public string[] Columns;                    // null for a statement that returns no rows
    public List<string[]> Rows = new();
    public int Count;
}

class ErpDatabase
{
    const string Lit = @"'((?:[^']|'')*)'";
    const string Value = @"('(?:[^']|'')*'|-?\d+(?:\.\d+)?|getdate\(\))";
    const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    readonly Dictionary<string, List<Dictionary<string, string>>> tables = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, (string[] columns, string identity, HashSet<string> numeric)> schema = new(StringComparer.OrdinalIgnoreCase);
    readonly List<(Regex pattern, Func<string, Result> run)> selects = new();
    readonly Dictionary<string, (int min, int max, Func<List<string>, Result> run)> procs = new(StringComparer.OrdinalIgnoreCase);
    List<Action> undo = new();                                          // the running statement's undo log

    public ErpDatabase(JsonNode seed, string schemaDir)
    {
        foreach (var table in seed.AsObject())
            tables[table.Key] = table.Value.AsArray().Select(r => r.AsObject().ToDictionary(p => p.Key, p => p.Value.ToString(), StringComparer.OrdinalIgnoreCase)).ToList();
        tables["cad_bill_reco"] = new();
        tables["cad_multi_reco"] = new();
        foreach (var file in Directory.GetFiles(schemaDir, "*.sql"))
            foreach (Match t in Regex.Matches(File.ReadAllText(file), @"create table (\w+)\s*\((.*?)\);", Opt))
            {
                var defs = SplitTop(t.Groups[2].Value).Select(d => d.Trim()).ToList();
                schema[t.Groups[1].Value] = (defs.Select(d => d.Split(' ')[0]).ToArray(),
                    defs.Where(d => d.Contains("identity")).Select(d => d.Split(' ')[0]).FirstOrDefault(),
                    defs.Where(d => Regex.IsMatch(d, @"^\w+ (int|decimal)")).Select(d => d.Split(' ')[0]).ToHashSet(StringComparer.OrdinalIgnoreCase));
                tables[t.Groups[1].Value] = new();
            }

        // The selects of WebCardApiObbevan, as it sends them.
        Select(@" select isnull(convert(varchar(6),right(max(vbillno),6)),'0') as cardbillno from cad_bill_reco where left(vbillno,14) = '{0}' ", prefix =>
        {
            var max = tables["cad_bill_reco"].Select(r => r["vbillno"]).Where(b => b.Substring(0, Math.Min(14, b.Length)) == prefix).Max(StringComparer.Ordinal);
            return One(("cardbillno", max == null ? "0" : max.Substring(Math.Max(0, max.Length - 6))));
        });
        Select("select isnull(convert(varchar(20),sum(nopramt * - idirect)), '0.00') as vvalue from cad_multi_reco where coperkind = '8' and vmulticardno = '{0}' and datediff(dd, dcreatetime, getdate()) = 0 ", card =>
        {
            var rows = tables["cad_multi_reco"].Where(r => r["coperkind"] == "8" && r["vmulticardno"] == card && Date(r["dcreatetime"]) == DateTime.Today).ToList();
            return One(("vvalue", rows.Sum(r => Dec(r["nopramt"]) * -Dec(r["idirect"])).ToString("0.00", Inv)));
        });
        Select("select vrecordno AS couponNo, cltrtype AS vltrtype,(ncirculation * case iusestatus when 4 then -1 else 1 END ) AS denomination,couponStatus = '1'  from bas_replace_amt  where ((iusestatus = 1 and nuseamt = 0) or (iusestatus = 4 and nuseamt != 0 ) OR ( iusestatus = 1 and nuseamt > 0 AND creptype = '2' ))     and datediff(day,dstartdate,getdate()) >= 0     and datediff(day,getdate(),denddate) >= 0     and vrecordno = '{0}' ", no =>
            Rows(new[] { "couponNo", "vltrtype", "denomination", "couponStatus" }, tables["bas_replace_amt"]
                .Where(r => r["vrecordno"] == no && InDates(r["dstartdate"], r["denddate"]) && CashUsable(r))
                .Select(r => new[] { r["vrecordno"], r["cltrtype"], N(Dec(r["ncirculation"]) * (r["iusestatus"] == "4" ? -1 : 1)), "1" })));
        Select("select couponno AS couponNo, '' AS vltrtype,(reduamount * case when usage = 2 then -1 else 1 end ) AS denomination,couponStatus = '1'  from osm_custom_coupon  where status = 1     and (usage = 1 or usage = 2 )     and [couponType] = '02'      and datediff(day,useStartDate,getdate()) >= 0     and datediff(day,getdate(),useEndDate) >= 0     and couponno = '{0}' ", no =>
            Rows(new[] { "couponNo", "vltrtype", "denomination", "couponStatus" }, tables["osm_custom_coupon"]
                .Where(r => r["couponno"] == no && r["status"] == "1" && (r["usage"] == "1" || r["usage"] == "2") && r["couponType"] == "02" && InDates(r["useStartDate"], r["useEndDate"]))
                .Select(r => new[] { r["couponno"], "", N(Dec(r["reduamount"]) * (r["usage"] == "2" ? -1 : 1)), "1" })));

        // The ERP's procedures.
        procs["psal_card_info_query"] = (1, 1, p => MemberRow(p[0]));
        procs["pandroid_get_member_info"] = (1, 1, p => MemberRow(p[0]));
        procs["psal_save_card_reco_webservice"] = (9, 9, p =>
        {
            var card = Card(p[0]);
            var amount = Dec(p[5]) * Sign(p[8]);
            if (p[4] == "7") AddTo(card, "member_point", amount, "积分不足");
            Bill(p[7], p[0], p[4], amount, p[2], p[3], p[6]);
            return One(("cardno", p[0]), ("coperkind", p[4]), ("member_point", card["member_point"]));
        });
        procs["psal_save_checkpay_webservice"] = (9, 9, p =>
        {
            var amount = Dec(p[5]) * Sign(p[8]);
            Result result;
            switch (p[0])
            {
                case "4":
                    var card = Card(p[1]);
                    AddTo(card, "save_balance", -amount, "储值余额不足");
                    Insert("cad_multi_reco", ("vmulticardno", p[1]), ("coperkind", p[4]), ("nopramt", N(amount)), ("idirect", "-1"), ("vtradeno", p[2]), ("dcreatetime", Now()));
                    result = One(("cardno", p[1]), ("save_balance", card["save_balance"]));
                    break;
                case "6":
                    var cash = Find("bas_replace_amt", "vrecordno", p[1], "现金券");
                    if (Sign(p[8]) > 0 ? !(cash["iusestatus"] == "1" && Dec(cash["nuseamt"]) == 0 && InDates(cash["dstartdate"], cash["denddate"])) : cash["iusestatus"] != "2")
                        throw Fail("现金券[" + p[1] + "]" + (Sign(p[8]) > 0 ? "不可用或已使用" : "未使用，无法冲正"));
                    Set(cash, "iusestatus", Sign(p[8]) > 0 ? "2" : "1");
                    Set(cash, "nuseamt", Sign(p[8]) > 0 ? N(Dec(p[5])) : "0");
                    result = One(("couponNo", p[1]), ("iusestatus", cash["iusestatus"]));
                    break;
                case "28":
                    var coupon = Find("osm_custom_coupon", "couponno", p[1], "会员券");
                    if (coupon["status"] != (Sign(p[8]) > 0 ? "1" : "2"))
                        throw Fail("会员券[" + p[1] + "]" + (Sign(p[8]) > 0 ? "不可用或已使用" : "未使用，无法冲正"));
                    Set(coupon, "status", Sign(p[8]) > 0 ? "2" : "1");
                    result = One(("couponNo", p[1]), ("status", coupon["status"]));
                    break;
                default:
                    throw Fail("不支持的支付类型[" + p[0] + "]");
            }
            Bill(p[7], p[1], p[0], amount, p[2], p[3], p[6]);
            return result;
        });
        procs["psal_save_checkpay22_webservice"] = (10, 10, p =>
        {
            var card = Card(p[1]);
            AddTo(card, "member_point", Dec(p[7]) * Sign(p[9]), "积分不足");
            Bill(p[8], p[1], p[0], Dec(p[5]) * Sign(p[9]), p[2], p[3], p[6]);
            return One(("cardno", p[1]), ("member_point", card["member_point"]));
        });
        procs["pandroid_card_oper_reco"] = (7, 7, p =>
        {
            var card = Card(p[0]);
            AddTo(card, "save_balance", Dec(p[4]) * Dec(p[5]), "储值余额不足");
            Insert("cad_multi_reco", ("vmulticardno", p[0]), ("coperkind", p[3]), ("nopramt", N(Dec(p[5]))), ("idirect", N(Dec(p[4]))), ("vtradeno", p[1]), ("dcreatetime", Now()));
            return One(("cardno", p[0]), ("save_balance", card["save_balance"]));
        });
        procs["psal_save_gift_ticket"] = (8, 10, p =>
        {
            var ticket = tables["bas_replace_amt"].FirstOrDefault(r => r["vrecordno"] == p[0]);
            if (Sign(p[7]) < 0)
            {
                if (ticket == null || ticket["iusestatus"] != "1" || Dec(ticket["nuseamt"]) != 0) throw Fail("现金券[" + p[0] + "]不存在或已使用，无法作废");
                Set(ticket, "iusestatus", "3");
                return One(("ticketNo", p[0]), ("iusestatus", "3"));
            }
            if (ticket != null) throw Fail("现金券[" + p[0] + "]已存在");
            var start = p.Count > 8 ? Date(p[8]) : DateTime.Today;
            var end = p.Count > 9 ? Date(p[9]) : DateTime.Today.AddDays((double)Dec(p[4]));
            Insert("bas_replace_amt", ("vrecordno", p[0]), ("cltrtype", "1"), ("ncirculation", N(Dec(p[2]))), ("iusestatus", "1"), ("nuseamt", "0"),
                ("creptype", "1"), ("dstartdate", start.ToString("yyyy-MM-dd", Inv)), ("denddate", end.ToString("yyyy-MM-dd", Inv)));
            return One(("ticketNo", p[0]), ("denomination", N(Dec(p[2]))), ("denddate", end.ToString("yyyy-MM-dd", Inv)));
        });
    }

    // Runs one batch. Its changes go into the transaction's undo log, or are undone when it fails.
    public Result Execute(string sql, List<Action> tranUndo)
    {
        undo = new List<Action>();
        try
        {
            var result = Run(sql.Trim());
            tranUndo?.AddRange(undo);
            return result;
        }
        catch
        {
            Rollback(undo);
            throw;
        }
    }

    public static void Rollback(List<Action> log)
    {
        for (int i = log.Count - 1; i >= 0; i--) log[i]();
        log.Clear();
    }

    Result Run(string sql)
    {
        Match m;
        foreach (var (pattern, run) in selects)
            if ((m = pattern.Match(sql)).Success) return run(Unquote(m.Groups[1].Value));
        if ((m = Regex.Match(sql, @"^(?:exec(?:ute)?\s+)?(\w+)\s+(.*)$", Opt)).Success && procs.TryGetValue(m.Groups[1].Value, out var proc))
        {
            var args = SplitTop(m.Groups[2].Value).Select(a => a.Trim()).Select(a =>
                Regex.IsMatch(a, "^" + Lit + "$") ? Unquote(a.Substring(1, a.Length - 2))
                : Regex.IsMatch(a, @"^-?\d+(\.\d+)?$") ? a : throw Syntax(a == "" ? "," : a)).ToList();
            if (args.Count < proc.min) throw new SqlError(201, $"Procedure or function '{m.Groups[1].Value}' expects parameter #{args.Count + 1}, which was not supplied.");
            if (args.Count > proc.max) throw new SqlError(8144, $"Procedure or function {m.Groups[1].Value} has too many arguments specified.");
            return proc.run(args);
        }
        if ((m = Regex.Match(sql, @"^insert into (\w+)\s*\(([^)]*)\)\s*values\s*\((.*)\)$", Opt)).Success)
        {
            var cols = SplitTop(m.Groups[2].Value).Select(c => c.Trim()).ToList();
            var vals = SplitTop(m.Groups[3].Value).Select(v => v.Trim()).ToList();
            if (cols.Count != vals.Count) throw new SqlError(110, "There are fewer columns in the INSERT statement than values specified in the VALUES clause.");
            var (columns, identity, _) = Table(m.Groups[1].Value);
            var row = columns.ToDictionary(c => c, c => (string)null, StringComparer.OrdinalIgnoreCase);
            if (identity != null) row[identity] = (tables[m.Groups[1].Value].Select(r => (int)Dec(r[identity])).DefaultIfEmpty(0).Max() + 1).ToString();
            for (int i = 0; i < cols.Count; i++) row[Column(m.Groups[1].Value, cols[i])] = Val(m.Groups[1].Value, cols[i], vals[i]);
            Add(m.Groups[1].Value, row);
            return new Result { Count = 1 };
        }
        if ((m = Regex.Match(sql, $@"^select (?:top (\d+) )?(.+?) from (\w+) where (\w+) = {Value}(?: order by (\w+) (asc|desc))?$", Opt)).Success)
        {
            var table = m.Groups[3].Value;
            var cols = m.Groups[2].Value.Split(',').Select(c => Column(table, c.Trim())).ToArray();
            var rows = Where(table, m.Groups[4].Value, m.Groups[5].Value);
            if (m.Groups[6].Success)
            {
                var key = Column(table, m.Groups[6].Value);
                Func<Dictionary<string, string>, IComparable> by = r => Table(table).numeric.Contains(key) ? Dec(r[key]) : r[key];
                rows = m.Groups[7].Value.ToLower() == "desc" ? rows.OrderByDescending(by).ToList() : rows.OrderBy(by).ToList();
            }
            if (m.Groups[1].Success) rows = rows.Take(int.Parse(m.Groups[1].Value)).ToList();
            return Rows(cols, rows.Select(r => cols.Select(c => r[c]).ToArray()));
        }
        if ((m = Regex.Match(sql, $@"^update (\w+) set (\w+) = {Value} where (\w+) = {Value}$", Opt)).Success)
        {
            var table = m.Groups[1].Value;
            var rows = Where(table, m.Groups[4].Value, m.Groups[5].Value);
            foreach (var r in rows) Set(r, Column(table, m.Groups[2].Value), Val(table, m.Groups[2].Value, m.Groups[3].Value));
            return new Result { Count = rows.Count };
        }
        var near = Regex.Match(sql, @"\blimit\b", RegexOptions.IgnoreCase).Success ? "limit" : sql.Split(' ').Last();
        throw Syntax(near);
    }

    void Select(string template, Func<string, Result> run)
    {
        var pattern = string.Join(@"\s*", Regex.Split(template.Trim(), @"\s+").Select(Regex.Escape)).Replace(@"'\{0}'", Lit);
        selects.Add((new Regex("^" + pattern + "$", Opt), run));
    }

    (string[] columns, string identity, HashSet<string> numeric) Table(string name) =>
        schema.TryGetValue(name, out var t) ? t : throw new SqlError(208, $"Invalid object name '{name}'.");

    string Column(string table, string column) =>
        Table(table).columns.FirstOrDefault(c => c.Equals(column, StringComparison.OrdinalIgnoreCase)) ?? throw new SqlError(207, $"Invalid column name '{column}'.");

    string Val(string table, string column, string literal)
    {
        var text = literal.ToLower() == "getdate()" ? Now() : literal.StartsWith("'") ? Unquote(literal.Substring(1, literal.Length - 2)) : literal;
        return Table(table).numeric.Contains(Column(table, column)) ? N(Dec(text)) : text;
    }

    List<Dictionary<string, string>> Where(string table, string column, string literal)
    {
        var key = Column(table, column);
        var value = Val(table, key, literal);
        return tables[table].Where(r => Table(table).numeric.Contains(key) ? Dec(r[key]) == Dec(value) : r[key] == value).ToList();
    }

    Result MemberRow(string cardNo)
    {
        var card = Card(cardNo);
        return Rows(card.Keys.ToArray(), new[] { card.Values.ToArray() });
    }

    Dictionary<string, string> Card(string cardNo) => Find("cad_card", "cardno", cardNo, "会员卡");

    Dictionary<string, string> Find(string table, string key, string value, string what) =>
        tables[table].FirstOrDefault(r => r[key] == value) ?? throw Fail(what + "[" + value + "]不存在");

    void AddTo(Dictionary<string, string> row, string column, decimal amount, string shortMessage)
    {
        var value = Dec(row[column]) + amount;
        if (value < 0) throw Fail(shortMessage);
        Set(row, column, N(value));
    }

    void Bill(string billNo, string cardNo, string kind, decimal amount, string tradeNo, string storeId, string operUser) =>
        Insert("cad_bill_reco", ("vbillno", billNo), ("vcardno", cardNo), ("coperkind", kind), ("namount", N(amount)),
            ("vtradeno", tradeNo), ("vstoreid", storeId), ("voperuser", operUser), ("dcreatetime", Now()));

    void Insert(string table, params (string column, string value)[] values) =>
        Add(table, values.ToDictionary(v => v.column, v => v.value, StringComparer.OrdinalIgnoreCase));

    void Add(string table, Dictionary<string, string> row)
    {
        tables[table].Add(row);
        undo.Add(() => tables[table].Remove(row));
    }

    void Set(Dictionary<string, string> row, string column, string value)
    {
        var old = row[column];
        row[column] = value;
        undo.Add(() => row[column] = old);
    }

    static bool CashUsable(Dictionary<string, string> r) =>
        (r["iusestatus"] == "1" && Dec(r["nuseamt"]) == 0) || (r["iusestatus"] == "4" && Dec(r["nuseamt"]) != 0)
        || (r["iusestatus"] == "1" && Dec(r["nuseamt"]) > 0 && r["creptype"] == "2");

    static bool InDates(string start, string end) => Date(start) <= DateTime.Today && Date(end) >= DateTime.Today;

    static Result One(params (string column, string value)[] values) =>
        Rows(values.Select(v => v.column).ToArray(), new[] { values.Select(v => v.value).ToArray() });

    static Result Rows(string[] columns, IEnumerable<string[]> rows)
    {
        var result = new Result { Columns = columns, Rows = rows.ToList() };
        result.Count = result.Rows.Count;
        return result;
    }

    static List<string> SplitTop(string text)
    {
        var parts = new List<string>();
        int depth = 0, start = 0;
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\'') quoted = !quoted;
            else if (!quoted && text[i] == '(') depth++;
            else if (!quoted && text[i] == ')') depth--;
            else if (!quoted && depth == 0 && text[i] == ',') { parts.Add(text.Substring(start, i - start)); start = i + 1; }
        }
        parts.Add(text.Substring(start));
        return parts;
    }

    static int Sign(string correctFlag) => Dec(correctFlag) == 1 ? -1 : 1;
    static string Unquote(string s) => s.Replace("''", "'");
    static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Inv);
    static string N(decimal d) => d.ToString(Inv);
    static SqlError Fail(string message) => new(50000, message);
    static SqlError Syntax(string near) => new(102, $"Incorrect syntax near '{near}'.");

    static decimal Dec(string s) =>
        decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, Inv, out var d)
            ? d : throw new SqlError(8114, "Error converting data type varchar to numeric.");

    static DateTime Date(string s) =>
        DateTime.TryParseExact(s, new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd", "yyyyMMdd", "yyyy/MM/dd" }, Inv, DateTimeStyles.None, out var d)
            ? d.Date : throw new SqlError(241, "Conversion failed when converting date and/or time from character string.");
}
