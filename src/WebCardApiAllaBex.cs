/*
 * Wraps a remote membership HTTP API for member lookup, points, stored-value payment, refund and
 * recharge, coupon lookup and write-off, and gift cards. Each public method reads its input (a raw
 * string, a JSON array of items, or a JSON object holding an itemList), builds a URL from a fresh
 * AllabexConfig and a request body by string concatenation, sends it with a new HttpService, logs
 * the elapsed time and parses the reply with Newtonsoft.Json. Most methods reshape the reply into
 * a string from MyUtil.SetResultJoson or MyUtil.GetErrorStr. MemberPointRecord returns a count
 * instead, and CouponInfoList returns the converted reply text. The class has no fields, so calls
 * share no state and need no particular order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZenriVel;


namespace ZenriVel
{
    /// <summary>
    /// Every public method returns a string except MemberPointRecord, which returns an int. Amounts
    /// placed in request bodies go through JsonNumber or a two-decimal absolute value, while card
    /// and bill numbers go through JsonConvert.ToString so they arrive as quoted, escaped JSON
    /// strings.
    /// </summary>
    public class WebCardApiAllaBex
    {
        #region 会员信息查询 ----------------------------------------------------------------
        /// <summary>
        /// Looks up one member and returns a single-element result array built with
        /// SetResultJoson("0", "OK", ...). GetErrorStr is used instead with "-1" when the reply
        /// lacks total, "1" when total is zero, and "10" for any exception inside the try block.
        /// Points and stored value come from the member record when present; otherwise each is
        /// fetched with an extra account request.
        /// </summary>
        public string MemberInfoQuery(string inPara, string inType)
        {
            string sCardNo;
            string sPhone;
            string interfaceUrlConfig;
            string rstValue;
            JObject joMsg;
            int midSecs;

            // A new configuration object is created on every call, so configuration changes are
            // picked up per request and nothing is cached in this class.
            AllabexConfig config = new AllabexConfig();

            sCardNo = "";
            sPhone = "";


            // For inType "5" the input is trimmed of one leading ';' and one trailing '?', and
            // then its last seven characters are dropped. Example: ";1234567890123456789?" becomes
            // "1234567890123456789" (19 characters) and then "123456789012" (12 characters). This
            // parsing runs before the try block, so an empty or too-short inPara raises from
            // Substring straight to the caller instead of becoming an error string.
            if (inType == "5")
            {
                if (inPara.Substring(0, 1) == ";")
                {
                    inPara = inPara.Substring(1);
                }
                if (inPara.Substring(inPara.Length - 1, 1) == "?")
                {
                    inPara = inPara.Substring(0, inPara.Length - 1);
                }
                sCardNo = inPara.Substring(0, inPara.Length - 7);
            }
            else if (inType == "2")
            {
                sPhone = inPara;
            }
            else
            {
                sCardNo = inPara;
            }


            try
            {
                interfaceUrlConfig = config.memberUrl + "/member-service/api" + config.erpVersion + "/members?";
                // An empty sCardNo selects the phone query. That happens for inType "2", and also
                // for any other non-"5" type with an empty inPara, which sends an empty phone
                // value.
                if (sCardNo != "")
                {
                    // The card length decides which field is matched. For example, a 16-character
                    // card queries cardNumber, while the 12-character result of the inType "5"
                    // example above queries oldCardNumber. Both forms add status=true, and the
                    // phone form adds it as well.
                    if (sCardNo.Length >= 14)
                    {
                        interfaceUrlConfig = interfaceUrlConfig + "cardNumber=" + sCardNo + "&cardNumberCondition=eq&status=true";
                    }
                    else
                    {
                        interfaceUrlConfig = interfaceUrlConfig + "oldCardNumber=" + sCardNo + "&oldCardNumberCondition=eq&status=true";
                    }
                }
                else
                {
                    interfaceUrlConfig = interfaceUrlConfig + "phone=" + sPhone + "&status=true";
                }

                Global.log4.Debug("[会员查询]调用参数:" + interfaceUrlConfig);

                // dtBegin is taken once and reused by the later account lookups, so their elapsed
                // times are measured from this point and include the earlier requests.
                DateTime dtBegin = System.DateTime.Now;
                HttpService httpService = new HttpService();
                rstValue = httpService.Get(interfaceUrlConfig);
                midSecs = MyUtil.DateTimeSpan(dtBegin, System.DateTime.Now);
                // The threshold only writes a warning to the log; a slow reply still proceeds
                // normally and does not change the result.
                if (midSecs > 5000)
                {
                    Global.log4.Debug("警告[会员查询]调用耗时1超过5秒:" + midSecs);
                }
                Global.log4.Debug("[会员查询]结果:" + MyUtil.UnicodeToGB(rstValue));

                // JObject.Parse throws if the reply is not a JSON object, for example an array or
                // plain error text; the catch block then turns that into an error string with code
                // "10".
                joMsg = JObject.Parse(rstValue);

                if (!MyUtil.CheckJsonKey(joMsg, "total"))
                {
                    rstValue = MyUtil.GetErrorStr("-1", "[会员查询]错误：返回数据格式错误(total)。");
                    Global.log4.Error("[会员查询]错误：返回数据格式错误(total)。");
                    return MyUtil.UnicodeToGB(rstValue);
                }
                // The total is parsed as a short, so a non-integer total or one above 32767 throws
                // and ends in the "10" error. Zero returns an error string with code "1", and any
                // other value, including a negative one, goes on to read data.
                if (short.Parse(joMsg["total"].ToString()) == 0)
                {
                    rstValue = MyUtil.GetErrorStr("1", "[会员查询]完成：没有查询到符合条件的记录。");
                    return rstValue;
                }
                else
                {
                    // Only the first element of data is mapped; any further matching members in
                    // the reply are ignored.
                    JArray jaMsg = JArray.Parse(joMsg["data"].ToString());

                    JObject joOper;
                    JArray jaOper;

                    joOper = new JObject();
                    joOper.Add("code", "0");
                    joOper.Add("message", "");
                    // member_id and cardno both carry the current cardNumber, even when the lookup
                    // matched on oldCardNumber.
                    joOper.Add("member_id", jaMsg[0]["cardNumber"].ToString());
                    // An empty realName falls back to nickname. If realName or nickname is missing
                    // from the record, the indexer yields null and ToString throws, which lands in
                    // the catch block with code "10".
                    if (jaMsg[0]["realName"].ToString() != "")
                    {
                        joOper.Add("member_name", jaMsg[0]["realName"].ToString());
                    }
                    else
                    {
                        joOper.Add("member_name", jaMsg[0]["nickname"].ToString());
                    }
                    // exp_date, status, id_card and the four flags added below are fixed values
                    // and are never taken from the reply.
                    joOper.Add("exp_date", "2099/12/31");
                    joOper.Add("status", "01");
                    joOper.Add("cardno", jaMsg[0]["cardNumber"].ToString());
                    joOper.Add("phone_no", jaMsg[0]["phone"].ToString());
                    joOper.Add("id_card", "");
                    // card_level and card_levelname are added only when CheckJsonKey finds the
                    // source key, so callers must allow these fields to be absent.
                    if (MyUtil.CheckJsonKey((JObject)jaMsg[0], "cardLevel"))
                    {
                        joOper.Add("card_level", jaMsg[0]["cardLevel"].ToString());
                    }
                    if (MyUtil.CheckJsonKey((JObject)jaMsg[0], "cardlevelName"))
                    {
                        joOper.Add("card_levelname", jaMsg[0]["cardlevelName"].ToString());
                    }
                    joOper.Add("istauts", "1");
                    joOper.Add("ccardstatus", "0");
                    joOper.Add("cusetype", "21");
                    joOper.Add("ibirthday", "0");

                    // paidMember is normalised to the strings "true" or "false". A JSON boolean
                    // true prints as "True", which lowercases to "true". Any other value, such as
                    // false, "yes" or a missing key, becomes "false".
                    if (MyUtil.CheckJsonKey((JObject)jaMsg[0], "paidMember"))
                    {
                        if (jaMsg[0]["paidMember"].ToString().ToLower() == "true")
                        {
                            joOper.Add("paidMember", "true");
                        }
                        else
                        {
                            joOper.Add("paidMember", "false");
                        }
                    }
                    else
                    {
                        joOper.Add("paidMember", "false");
                    }

                    // When the record already carries pointTotal it is copied as is; otherwise a
                    // second request reads the points account.
                    if (MyUtil.CheckJsonKey((JObject)jaMsg[0], "pointTotal"))
                    {
                        //有直接返回
                        joOper.Add("member_point", jaMsg[0]["pointTotal"].ToString());
                    }
                    else
                    {
                        //没有可代会员积分帐户
                        interfaceUrlConfig = config.memberUrl + "/member-service/api/members/getMemberAccount?";
                        // The account lookup uses the member's id field rather than the card
                        // number; type=01 selects the account read for points here. Unlike the
                        // member query, this URL has no erpVersion segment.
                        interfaceUrlConfig = interfaceUrlConfig + "memberId=" + jaMsg[0]["id"].ToString() + "&type=01";

                        Global.log4.Debug("[会员积分帐户]调用参数:" + interfaceUrlConfig);
                        // The same HttpService instance is reused for this follow-up request.
                        rstValue = httpService.Get(interfaceUrlConfig);
                        Global.log4.Debug("[会员积分帐户]结果:" + rstValue);
                        // Because dtBegin is not reset, this figure is the total time of both
                        // requests, so the warning can fire even when this call alone was quick.
                        midSecs = MyUtil.DateTimeSpan(dtBegin, System.DateTime.Now);
                        if (midSecs > 5000)
                        {
                            Global.log4.Debug("警告[会员积分帐户]调用耗时2超过5秒:" + midSecs);
                        }
                        // The account reply must be a JSON array; an object reply throws and fails
                        // the whole query with code "10", even though the member record was
                        // already read.
                        JArray jaMsg2 = JArray.Parse(rstValue);
                        // An empty array or a first entry without balance adds nothing here, and
                        // the check that follows fills in the default.
                        if (jaMsg2.Count > 0 && MyUtil.CheckJsonKey((JObject)jaMsg2[0], "balance"))
                        {
                            joOper.Add("member_point", jaMsg2[0]["balance"].ToString());
                        }
                        // This guarantees member_point is always present in the output: "0.00" is
                        // used when the account lookup gave no balance.
                        if (!MyUtil.CheckJsonKey(joOper, "member_point"))
                        {
                            joOper.Add("member_point", "0.00");
                        }

                    }

                    // Stored value follows the same pattern as points: storedValueTotal is used
                    // when present, otherwise the account is read with type=03.
                    if (MyUtil.CheckJsonKey((JObject)jaMsg[0], "storedValueTotal"))
                    {
                        //有直接返回
                        joOper.Add("save_balance", jaMsg[0]["storedValueTotal"].ToString());
                    }
                    else
                    {
                        //没有可代会员储值帐户
                        interfaceUrlConfig = config.memberUrl + "/member-service/api/members/getMemberAccount?";
                        interfaceUrlConfig = interfaceUrlConfig + "memberId=" + jaMsg[0]["id"].ToString() + "&type=03";

                        Global.log4.Debug("[会员储值帐户]调用参数:" + interfaceUrlConfig);
                        rstValue = httpService.Get(interfaceUrlConfig);
                        Global.log4.Debug("[会员储值帐户]结果:" + rstValue);
                        // Measured again from the original dtBegin, so this covers the member
                        // query plus every account request made so far.
                        midSecs = MyUtil.DateTimeSpan(dtBegin, System.DateTime.Now);
                        if (midSecs > 5000)
                        {
                            Global.log4.Debug("警告[会员储值帐户]调用耗时3超过5秒:" + midSecs);
                        }
                        JArray jaMsg2 = JArray.Parse(rstValue);
                        if (jaMsg2.Count > 0 && MyUtil.CheckJsonKey((JObject)jaMsg2[0], "balance"))
                        {
                            joOper.Add("save_balance", jaMsg2[0]["balance"].ToString());
                        }
                        // As with points, save_balance defaults to "0.00" so the field is always
                        // present.
                        if (!MyUtil.CheckJsonKey(joOper, "save_balance"))
                        {
                            joOper.Add("save_balance", "0.00");
                        }
                    }
                    // The single member object is wrapped in an array because SetResultJoson is
                    // called with a JArray everywhere in this class.
                    jaOper = new JArray();
                    jaOper.Add(joOper);

                    rstValue = MyUtil.SetResultJoson("0", "OK", jaOper);

                    return rstValue;
                }

            }
            catch (Exception ex)
            {
                // Exceptions from the HTTP call, JSON parsing or missing keys all end here with
                // code "10" and the exception message.
                rstValue = MyUtil.GetErrorStr("10", ex.Message);
                // Only the logged copy has its line breaks removed and % signs doubled; the
                // returned rstValue keeps the message text unchanged.
                Global.log4.Error("[会员资料查询]--返回结果:" + MyUtil.UnicodeToGB((rstValue.Replace("\n", "")
                    .Replace("\r", "")).Replace("%", "%%")));
                return rstValue;
            }
        }
        #endregion 会员信息查询 ----------------------------------------------------------



        #region 会员积分消费增加--------------------------------------------------------------------
        /// <summary>
        /// 增加积分
        /// </summary>
        public string MemberPointAdd(string cardNumber, string orgCode, string terminalsCode, string saleNo, string pointNumber)
        {
            string interfaceUrlConfig;

            AllabexConfig config = new AllabexConfig();
            // Points are added and subtracted through the same pointList endpoint; the request
            // body decides the direction.
            interfaceUrlConfig = config.memberUrl + "/point-service/api" + config.erpVersion + "/pointList";
            // cardNumber and saleNo are escaped into quoted JSON strings, while the config values
            // are inserted between literal quotes without escaping. pointAdd goes through
            // JsonNumber, so "10" is sent as 10 and "1e2" as 100. A non-numeric pointNumber throws
            // FormatException, and with no try block here it reaches the caller.
            string sendParams = "{\"cardNumber\":" + JsonConvert.ToString(cardNumber) + ",\"pointTypeCode\":\"01\",\"organizationCode\":\"" + config.OrganizationCode
                                + "\",\"channelsCode\":\"" + config.Channel + "\",\"terminalsCode\":\"" + config.Terminal
                                + "\",\"billNum\":" + JsonConvert.ToString(saleNo) + ",\"pointSubtract\":0, \"pointAdd\":" + JsonNumber(pointNumber) + "}";
            Global.log4.Debug("[会员积分增加]参数:" + sendParams);
            Global.log4.Debug("[会员积分增加]url:" + interfaceUrlConfig);

            DateTime dtBegin = System.DateTime.Now;
            HttpService httpService = new HttpService();
            // The request is a POST with config.timeOut; any exception from HttpService propagates
            // to the caller because this method catches nothing.
            string rstValue = httpService.Post(sendParams, interfaceUrlConfig, config.timeOut);
            int midSecs = MyUtil.DateTimeSpan(dtBegin, System.DateTime.Now);
            if (midSecs > 5000)
            {
                Global.log4.Debug("警告[会员积分增加]调用耗时超过5秒:" + midSecs);
            }

            Global.log4.Debug("[会员积分增加]结果:" + rstValue);


            // A reply that is not a JSON object throws from Parse and also reaches the caller
            // uncaught.
            JObject joMsg = JObject.Parse(rstValue);
            // Only a missing code becomes an error string; any code value that is present yields a
            // result below.
            if (!MyUtil.CheckJsonKey(joMsg, "code"))
            {
                rstValue = MyUtil.GetErrorStr("-1", "[会员积分增加]错误：返回数据格式错误(code)。");
                return rstValue;
            }
            // Both branches return an outer code of "0" with the whole reply as the single array
            // element, so callers must inspect the inner code. Only on "200000" is that inner code
            // rewritten to "0"; other codes are passed through unchanged.
            if (joMsg["code"].ToString().Equals("200000"))
            {
                JArray jaReturn = new JArray();
                // The reply is parsed again so the returned object is a separate copy, leaving
                // joMsg untouched by the code rewrite.
                JObject joMsg1 = JObject.Parse(rstValue);
                joMsg1["code"] = "0";
                jaReturn.Add(joMsg1);
                return MyUtil.SetResultJoson("0", "", jaReturn);

            }
            else
            {
                JArray jaReturn = new JArray();
                JObject joMsg1 = JObject.Parse(rstValue);
                jaReturn.Add(joMsg1);
                return MyUtil.SetResultJoson("0", "", jaReturn);
            }
        }
        #endregion 会员积分消费-增加------------------------------------------------------

        #region 会员积分消费减少--------------------------------------------------------------------
        /// <summary>
        /// 扣减积分
        /// </summary>
        public string MemberPointReduce(string cardNumber, string orgCode, string terminalsCode, string saleNo, string pointNumber)
        {
            string interfaceUrlConfig;

            AllabexConfig config = new AllabexConfig();
            interfaceUrlConfig = config.memberUrl + "/point-service/api" + config.erpVersion + "/pointList";
            // This body mirrors MemberPointAdd with the roles swapped: pointAdd is fixed at 0 and
            // pointSubtract carries the JsonNumber value, so "5" subtracts 5.
            string sendParams = "{\"cardNumber\":" + JsonConvert.ToString(cardNumber) + ",\"pointTypeCode\":\"01\",\"organizationCode\":\"" + config.OrganizationCode
                                + "\",\"channelsCode\":\"" + config.Channel + "\",\"terminalsCode\":\"" + config.Terminal
                                + "\",\"billNum\":" + JsonConvert.ToString(saleNo) + ",\"pointAdd\":0, \"pointSubtract\":" + JsonNumber(pointNumber) + "}";
            Global.log4.Debug("[会员积分减少]参数:" + sendParams);

            DateTime dtBegin = System.DateTime.Now;
            HttpService httpService = new HttpService();
            string rstValue = httpService.Post(sendParams, interfaceUrlConfig, config.timeOut);
            int midSecs = MyUtil.DateTimeSpan(dtBegin, System.DateTime.Now);
            // Unlike the add path, the elapsed time is always logged here, not only when it
            // exceeds 5000.
            Global.log4.Debug("[会员积分减少]调用耗时:" + midSecs);
            if (midSecs > 5000)
            {
                Global.log4.Debug("警告[会员积分减少]调用耗时超过5秒:" + midSecs);
            }

            Global.log4.Debug("[会员积分减少]结果:" + MyUtil.UnicodeToGB(rstValue));


            JObject joMsg = JObject.Parse(rstValue);
            if (!MyUtil.CheckJsonKey(joMsg, "code"))
            {
                rstValue = MyUtil.GetErrorStr("-1", "[会员积分减少]错误：返回数据格式错误(code)。");
                return rstValue;
            }
            // Like MemberPointAdd, the outer code is "0" in both branches; a result of "200000"
            // becomes inner code "0", and any other code is handed back as received.
            if (joMsg["code"].ToString().Equals("200000"))
            {
                JArray jaReturn = new JArray();
                JObject joMsg1 = JObject.Parse(rstValue);
                joMsg1["code"] = "0";
                jaReturn.Add(joMsg1);
                return MyUtil.SetResultJoson("0", "", jaReturn);

            }
            else
            {
                JArray jaReturn = new JArray();
                JObject joMsg1 = JObject.Parse(rstValue);
                jaReturn.Add(joMsg1);
                return MyUtil.SetResultJoson("0", "", jaReturn);
            }
        }
        #endregion 会员积分消费扣减------------------------------------------------------

        #region 会员积分消费记录--------------------------------------------------------------------
        /// <summary>
        /// 会员积分消费记录
        /// </summary>
        public int MemberPointRecord(string cardNumber, string orgCode, string terminalsCode, string saleNo)
        {
            string interfaceUrlConfig;

            AllabexConfig config = new AllabexConfig();
            // Queries the pointList endpoint with GET to count existing point entries for a card
            // and bill; the returned int is the reply's total, or -1 when total is missing.
            interfaceUrlConfig = config.memberUrl + "/point-service/api" + config.erpVersion + "/pointList";
            // dateTime is the first eight characters of saleNo, so saleNo must be at least eight
            // characters long or Substring throws. For example, "ABCDEFGH123" sends
            // dateTime=ABCDEFGH. The values are appended to the query string without URL encoding.
            string sendParams = "pageIndex=1&pageSize=10&cardNumber=" + cardNumber + "&billNum=" + saleNo + "&dateTime=" + saleNo.Substring(0, 8);
            Global.log4.Debug("[积分明细查询]参数:" + sendParams);

            DateTime dtBegin = System.DateTime.Now;
            HttpService httpService = new HttpService();
            // There is no try block, so HTTP failures and non-object replies raise to the caller
            // rather than returning -1.
            string rstValue = httpService.Get(interfaceUrlConfig + "?" + sendParams);
            int midSecs = MyUtil.DateTimeSpan(dtBegin, System.DateTime.Now);
            if (midSecs > 5000)
            {
                Global.log4.Debug("警告[积分明细查询]调用耗时超过5秒:" + midSecs);
            }

            Global.log4.Debug("[积分明细查询]结果:" + rstValue);


            // The assignment to rstValue in the missing-total branch is only for the log context;
            // the method signals that case solely by returning -1.
            JObject joMsg = JObject.Parse(rstValue);
            if (!MyUtil.CheckJsonKey(joMsg, "total"))
            {
                rstValue = MyUtil.GetErrorStr("-1", "[积分明细查询]错误：返回数据格式错误(total)。");
                Global.log4.Error("[积分明细查询]错误：返回数据格式错误(total)。");
                return -1;
            }
            // short.Parse limits the count to 32767; larger or non-integer totals throw
            // OverflowException or FormatException to the caller.
            return short.Parse(joMsg["total"].ToString());
        }
        #endregion 会员积分消费记录------------------------------------------------------


        #region 会员储值查询 ----------------------------------------------------------------
        /// <summary>
        /// Returns member details together with the stored-value balance. It accepts the same
        /// inType values as MemberInfoQuery but skips the points lookup: member_point is always
        /// "0.00" here.
        /// </summary>
        public string MemberStoreQuery(string inPara, string inType)
        {
            string sCardNo;
            string sPhone;
            string interfaceUrlConfig;
            string rstValue;
            JObject joMsg;

            AllabexConfig config = new AllabexConfig();

            sCardNo = "";
            sPhone = "";


            // Same input trimming as MemberInfoQuery: the leading ';' and trailing '?' are
            // removed, then seven characters are dropped, all outside the try block. Too-short
            // input therefore throws to the caller.
            if (inType == "5")//扫描
            {
                if (inPara.Substring(0, 1) == ";")
                {
                    inPara = inPara.Substring(1);
                }
                if (inPara.Substring(inPara.Length - 1, 1) == "?")
                {
                    inPara = inPara.Substring(0, inPara.Length - 1);
                }
                sCardNo = inPara.Substring(0, inPara.Length - 7);
            }
            else if (inType == "2")
            {
                sPhone = inPara;
            }
            else
            {
                sCardNo = inPara;
            }

            try
            {

                //根据会员卡号查询会员资料
                interfaceUrlConfig = config.memberUrl + "/member-service/api" + config.erpVersion + "/members?";
                // Unlike MemberInfoQuery there is no length check, so every card value, short or
                // long, is matched against cardNumber and never against oldCardNumber.
                if (sCardNo != "")
                {
                    interfaceUrlConfig = interfaceUrlConfig + "cardNumber=" + sCardNo + "&cardNumberCondition=eq&status=true";
                }
                else
                {
                    interfaceUrlConfig = interfaceUrlConfig + "phone=" + sPhone + "&status=true";
                }
                Global.log4.Debug("[会员储值查询]调用参数:" + interfaceUrlConfig);

                DateTime dtBegin = System.DateTime.Now;
                HttpService httpService = new HttpService();
                rstValue = httpService.Get(interfaceUrlConfig);
                int midSecs = MyUtil.DateTimeSpan(dtBegin, System.DateTime.Now);
                if (midSecs > 5000)
                {
                    Global.log4.Debug("警告[会员储值查询]调用耗时超过5秒:" + midSecs);
                }
                Global.log4.Debug("[会员储值查询]结果:" + MyUtil.UnicodeToGB(rstValue));
                joMsg = JObject.Parse(rstValue);
                if (!MyUtil.CheckJsonKey(joMsg, "total"))
                {
                    rstValue = MyUtil.GetErrorStr("-1", "[会员储值查询]错误：返回数据格式错误(total)。");
                    return rstValue;
                }
                // As in MemberInfoQuery, a zero total gives code "1", and a total outside the
                // short range throws into the catch block, which here uses code "10".
                if (short.Parse(joMsg["total"].ToString()) == 0)
                {
                    rstValue = MyUtil.GetErrorStr("1", "[会员储值查询]完成：没有查询到符合条件的记录。");
                    return rstValue;
                }
                else
                {

                    // Only the first matching member is used; missing realName, nickname,
                    // cardNumber, phone or id keys throw and end in the catch block.
                    JArray jaMsg = JArray.Parse(joMsg["data"].ToString());

                    JObject joOper;
                    JArray jaOper;

                    joOper = new JObject();
                    joOper.Add("code", "0");
                    joOper.Add("message", "");
                    joOper.Add("member_id", jaMsg[0]["cardNumber"].ToString());
                    if (jaMsg[0]["realName"].ToString() != "")
                    {
                        joOper.Add("member_name", jaMsg[0]["realName"].ToString());
                    }
                    else
                    {
                        joOper.Add("member_name", jaMsg[0]["nickname"].ToString());
                    }
                    joOper.Add("exp_date", "2099/12/31");
                    joOper.Add("status", "01");
                    joOper.Add("cardno", jaMsg[0]["cardNumber"].ToString());
                    joOper.Add("phone_no", jaMsg[0]["phone"].ToString());
                    // Points are not looked up by this method; the fixed "0.00" keeps the output
                    // shape the same as MemberInfoQuery.
                    joOper.Add("member_point", "0.00");
                    joOper.Add("id_card", "");
                    if (MyUtil.CheckJsonKey((JObject)jaMsg[0], "cardLevel"))
                    {
                        joOper.Add("card_level", jaMsg[0]["cardLevel"].ToString());
                    }
                    if (MyUtil.CheckJsonKey((JObject)jaMsg[0], "cardlevelName"))
                    {
                        joOper.Add("card_levelname", jaMsg[0]["cardlevelName"].ToString());
                    }
                    joOper.Add("istauts", "1");
                    joOper.Add("ccardstatus", "0");
                    joOper.Add("cusetype", "21");
                    joOper.Add("ibirthday", "0");

                    // The stored-value account is always fetched here, even if the member record
                    // carries storedValueTotal, because this method never reads that field.
                    interfaceUrlConfig = config.memberUrl + "/member-service/api/members/getMemberAccount?";
                    interfaceUrlConfig = interfaceUrlConfig + "memberId=" + jaMsg[0]["id"].ToString() + "&type=03";

                    Global.log4.Debug("[会员储值查询]调用参数:" + interfaceUrlConfig);
                    // This second request is not timed; only the member query above is checked
                    // against the 5000 threshold.
                    rstValue = httpService.Get(interfaceUrlConfig);
                    Global.log4.Debug("[会员储值查询]结果:" + rstValue);
                    // The account reply must be a JSON array; an empty array leaves save_balance
                    // unset until the default below supplies "0.00".
                    JArray jaMsg2 = JArray.Parse(rstValue);
                    if (jaMsg2.Count > 0 && MyUtil.CheckJsonKey((JObject)jaMsg2[0], "balance"))
                    {
                        joOper.Add("save_balance", jaMsg2[0]["balance"].ToString());
                    }
                    if (!MyUtil.CheckJsonKey(joOper, "save_balance"))
                    {
                        joOper.Add("save_balance", "0.00");
                    }
                    jaOper = new JArray();
                    jaOper.Add(joOper);

                    rstValue = MyUtil.SetResultJoson("0", "OK", jaOper);

                    // The converted result is written to the log, but the unconverted rstValue is
                    // what gets returned.
                    Global.log4.Debug("[会员储值查询]--返回结果:" + MyUtil.UnicodeToGB(rstValue));
                    return rstValue;
                }

            }
            catch (Exception ex)
            {
                rstValue = MyUtil.GetErrorStr("10", ex.Message);
                Global.log4.Error("[会员储值查询]--返回结果:" + MyUtil.UnicodeToGB((rstValue.Replace("\n", "")
                    .Replace("\r", "")).Replace("%", "%%")));
                return rstValue;
            }
        }
        #endregion 会员储值查询 ----------------------------------------------------------



        #region 会员储值消费--------------------------------------------------------------------
        /// <summary>
        /// 会员储值消费
        /// </summary>
        /// <param name="sparams">会员储值消费业务参数表</param>
        public string MemberStorePay(string sparams)
        {
            string interfaceUrlConfig;
            string sCardNo, sOperAmt, sSaleAmount;
            string sRetMsg;
            string sBillNo, sCorrectFlag;
            string send, sprice;
            AllabexConfig config = new AllabexConfig();

            sRetMsg = MyUtil.GetErrorStr("SYSTEM_ERROR", "系统异常:[会员储值消费]");

            try
            {
                JArray jaMsg = JArray.Parse(sparams);

                // i is fixed at 0, so only the first element of the sparams array is processed. An
                // empty array throws on jaMsg[0] and ends in the catch block.
                int i = 0;
                {
                    MyData middata = new MyData();
                    middata.FromJsonStr(jaMsg[i].ToString());
                    // A missing or empty cardNo, operAmt or saleAmount becomes "", which later
                    // makes double.Parse or JsonNumber throw and produce a "-1" error from the
                    // catch block.
                    if (!(middata.IsSet("cardNo")) || middata.GetValue("cardNo").ToString() == "")
                    { sCardNo = ""; }
                    else
                    {
                        sCardNo = middata.GetValue("cardNo").ToString();
                    }
                    if (!(middata.IsSet("operAmt")) || middata.GetValue("operAmt").ToString() == "")
                    { sOperAmt = ""; }
                    else
                    {
                        sOperAmt = middata.GetValue("operAmt").ToString();
                    }
                    if (!(middata.IsSet("saleAmount")) || middata.GetValue("saleAmount").ToString() == "")
                    { sSaleAmount = ""; }
                    else
                    {
                        sSaleAmount = middata.GetValue("saleAmount").ToString();
                    }

                    // cardBillNo is copied whenever the key is present, even if its value is
                    // empty, and becomes the orderId in both request bodies.
                    sBillNo = (middata.IsSet("cardBillNo")) ? middata.GetValue("cardBillNo").ToString() : "";

                    sCorrectFlag = (middata.IsSet("correctFlag")) ? middata.GetValue("correctFlag").ToString() : "";
                    // A missing or empty correctFlag counts as "0", which selects the pay request;
                    // any other value selects the refund request.
                    if (sCorrectFlag == "") { sCorrectFlag = "0"; }

                    // salePrice is the absolute value of saleAmount with two decimals, so "-12.5"
                    // becomes "12.50". It is computed before the branch, so saleAmount must parse
                    // even for the refund, which does not send it.
                    sprice = Math.Abs(double.Parse(sSaleAmount)).ToString("F2");
                    if (sCorrectFlag.CompareTo("0") == 0)
                    {
                        interfaceUrlConfig = config.memberUrl + "/member-service/api" + config.erpVersion + "/members/savingsPay";
                        // payMoney comes from operAmt through JsonNumber and keeps its sign and
                        // scale, whereas salePrice is always non-negative. The flags pointAdd and
                        // growthAdd are sent as false, and usePoint as 0.
                        send = "{\"orderId\":" + JsonConvert.ToString(sBillNo) + ",\"payMoney\":" + JsonNumber(sOperAmt) + ",\"salePrice\":" + sprice + ",\"memberCard\":" + JsonConvert.ToString(sCardNo) + ",\"pointAdd\":false,\"organizationCode\":\""
                        + config.OrganizationCode + "\",\"channelsCode\":\"" + config.Channel + "\",\"terminalsCode\":\"" + config.Terminal + "\",\"growthAdd\":false,\"usePoint\":0 }";

                        Global.log4.Debug("[会员储值消费]参数:" + send);
                    }
                    else
                    {
                        // The refund body uses the key money instead of payMoney and omits
                        // salePrice, the flags and usePoint.
                        interfaceUrlConfig = config.memberUrl + "/member-service/api" + config.erpVersion + "/members/savingsPayRefundByOrderNum";
                        send = "{\"orderId\":" + JsonConvert.ToString(sBillNo) + ",\"money\":" + JsonNumber(sOperAmt) + ",\"memberCard\":" + JsonConvert.ToString(sCardNo) + ",\"organizationCode\":\""
                        + config.OrganizationCode + "\",\"channelsCode\":\"" + config.Channel + "\",\"terminalsCode\":\"" + config.Terminal + "\"}";

                        Global.log4.Debug("[会员储值消费]参数:" + send);
                    }


                    DateTime dtBegin = System.DateTime.Now;
                    HttpService httpService = new HttpService();
                    // The raw reply replaces sRetMsg; from here each outcome overwrites it before
                    // returning.
                    sRetMsg = httpService.Post(send, interfaceUrlConfig, config.timeOut);

                    int sMidSecs = MyUtil.DateTimeSpan(dtBegin, System.DateTime.Now);
                    if (sMidSecs > 5000)
                    {
                        Global.log4.Debug("警告[会员储值消费]调用耗时超过5秒:" + sMidSecs);
                    }

                    Global.log4.Debug("[会员储值消费]结果:" + sRetMsg);


                    // Four checks run in order: code must be present, code must equal "200000",
                    // data must be present, and data must equal "SUCCESS". Each failure returns
                    // its own error string.
                    JObject joCheck = JObject.Parse(sRetMsg);
                    if (!MyUtil.CheckJsonKey(joCheck, "code"))
                    {
                        sRetMsg = MyUtil.GetErrorStr("-1", "[会员储值消费]错误：返回数据格式错误(code)。");
                        return sRetMsg;
                    }
                    if (joCheck["code"].ToString().CompareTo("200000") != 0)
                    {
                        // The server's message is forwarded when present; otherwise a fixed
                        // communication-failure text is used. Either way the result is a "-1"
                        // error string.
                        string sRetMsg1 = (MyUtil.CheckJsonKey(joCheck, "message")) ? joCheck["message"].ToString() : "通讯错误，支付失败";
                        sRetMsg = MyUtil.GetErrorStr("-1", sRetMsg1);
                        Global.log4.Error("[会员储值消费]--返回结果:" + (sRetMsg.Replace("\n", "").Replace("\r", "")));
                        return sRetMsg;
                    }
                    if (!MyUtil.CheckJsonKey(joCheck, "data"))
                    {
                        sRetMsg = MyUtil.GetErrorStr("-1", "[会员储值消费]错误：返回数据格式错误(data)。");
                        Global.log4.Error("[会员储值消费]--返回结果:" + (sRetMsg.Replace("\n", "").Replace("\r", "")));
                        return sRetMsg;
                    }
                    // On "SUCCESS" the result is SetResultJoson("0", "OK", ...) with inner code
                    // "0". Any other data value gives an outer "0" with inner code "-1" and the
                    // data text as the message, so callers must read the inner code.
                    if (joCheck["data"].ToString().CompareTo("SUCCESS") == 0)
                    {
                        JObject joOper = new JObject();
                        JArray jaOper = new JArray();

                        joOper.Add("code", "0");
                        joOper.Add("message", "");
                        jaOper.Add(joOper);
                        Global.log4.Debug("[会员储值消费]--返回结果:" + (MyUtil.SetResultJoson("0", "", jaOper)).Replace("\n", "").Replace("\r", ""));
                        sRetMsg = MyUtil.SetResultJoson("0", "OK", jaOper);
                    }
                    else
                    {
                        JArray jaOper = new JArray();
                        JObject joOper = new JObject();
                        joOper.Add("code", "-1");
                        joOper.Add("message", joCheck["data"].ToString());
                        jaOper.Add(joOper);
                        Global.log4.Error("[会员储值消费]--返回结果:" + (MyUtil.SetResultJoson("0", "", jaOper)).Replace("\n", "").Replace("\r", ""));
                        sRetMsg = MyUtil.SetResultJoson("0", "", jaOper);
                    }
                }
            }
            catch (Exception ex)
            {
                // Parse errors, missing keys and HTTP exceptions all return a "-1" error string
                // carrying the exception message.
                sRetMsg = MyUtil.GetErrorStr("-1", ex.Message);
                Global.log4.Error("[会员储值消费]--返回结果:" + MyUtil.UnicodeToGB((sRetMsg.Replace("\n", "")
                    .Replace("\r", "")).Replace("%", "%%")));
                return sRetMsg;
            }
            return sRetMsg;
        }
        #endregion 会员储值消费-------------------------------------------------------


        #region 会员储值退款--------------------------------------------------------------------
        /// <summary>
        /// 会员储值退款
        /// </summary>
        /// <param name="sparams">会员储值退款业务参数表</param>
        public string MemberStoreRefund(string sparams)
        {
            string interfaceUrlConfig;
            string sCardNo, sOperAmt, sSaleAmount;
            string sRetMsg;
            string sBillNo;
            string send;

            AllabexConfig config = new AllabexConfig();

            sRetMsg = MyUtil.GetErrorStr("SYSTEM_ERROR", "系统异常:[会员储值退款]");
            try
            {
                JArray jaMsg = JArray.Parse(sparams);

                // As in MemberStorePay, only the first array element is read; an empty array
                // throws into the catch block.
                int i = 0;
                {
                    MyData middata = new MyData();
                    middata.FromJsonStr(jaMsg[i].ToString());
                    if (!(middata.IsSet("cardNo")) || middata.GetValue("cardNo").ToString() == "")
                    { sCardNo = ""; }
                    else
                    {
                        sCardNo = middata.GetValue("cardNo").ToString();
                    }
                    if (!(middata.IsSet("operAmt")) || middata.GetValue("operAmt").ToString() == "")
                    { sOperAmt = ""; }
                    else
                    {
                        sOperAmt = middata.GetValue("operAmt").ToString();
                    }
                    if (!(middata.IsSet("saleAmount")) || middata.GetValue("saleAmount").ToString() == "")
                    { sSaleAmount = ""; }
                    else
                    {
                        sSaleAmount = middata.GetValue("saleAmount").ToString();
                    }
                    // Unlike MemberStorePay, an empty cardBillNo is normalised to "" here, though
                    // the result is the same empty orderId.
                    if (!(middata.IsSet("cardBillNo")) || middata.GetValue("cardBillNo").ToString() == "")
                    { sBillNo = ""; }
                    else
                    {
                        sBillNo = middata.GetValue("cardBillNo").ToString();
                    }
                    // The absolute sale amount is computed but not sent. saleAmount must still be
                    // numeric, or double.Parse throws and the catch block returns an error.
                    string sSaleAmounttemp = Math.Abs(double.Parse(sSaleAmount)).ToString("F2");

                    interfaceUrlConfig = config.memberUrl + "/member-service/api" + config.erpVersion + "/members/savingsPayRefundByOrderNum";
                    // This is the same refund request that MemberStorePay sends when correctFlag
                    // is not "0": orderId, money taken from operAmt through JsonNumber, the card,
                    // and the config codes.
                    send = "{\"orderId\":" + JsonConvert.ToString(sBillNo) + ",\"money\":" + JsonNumber(sOperAmt) + ",\"memberCard\":" + JsonConvert.ToString(sCardNo) + ",\"organizationCode\":\""
                    + config.OrganizationCode + "\",\"channelsCode\":\"" + config.Channel + "\",\"terminalsCode\":\"" + config.Terminal + "\"}";

                    Global.log4.Debug("[会员储值退款]参数:" + send);

                    DateTime dtBegin = System.DateTime.Now;
                    HttpService httpService = new HttpService();
                    sRetMsg = httpService.Post(send, interfaceUrlConfig, config.timeOut);

                    int sMidSecs = MyUtil.DateTimeSpan(dtBegin, System.DateTime.Now);
                    if (sMidSecs > 5000)
                    {
                        Global.log4.Debug("警告[会员储值退款]调用耗时超过5秒:" + sMidSecs);
                    }

                    Global.log4.Debug("[会员储值退款]结果:" + sRetMsg);

                    JObject joCheck = JObject.Parse(sRetMsg);
                    if (!MyUtil.CheckJsonKey(joCheck, "code"))
                    {
                        sRetMsg = MyUtil.GetErrorStr("-1", "[会员储值退款]错误：返回数据格式错误(code)。");
                        return sRetMsg;
                    }
                    // Non-"200000" codes forward the server message or a fixed fallback text as a
                    // "-1" error.
                    if (joCheck["code"].ToString().CompareTo("200000") != 0)
                    {

                        string sRetMsg1 = (MyUtil.CheckJsonKey(joCheck, "message")) ? joCheck["message"].ToString() : "通讯错误，支付失败";
                        sRetMsg = MyUtil.GetErrorStr("-1", sRetMsg1);
                        Global.log4.Error("[会员储值退款]--返回结果:" + sRetMsg);
                        return sRetMsg;
                    }
                    if (!MyUtil.CheckJsonKey(joCheck, "data"))
                    {
                        sRetMsg = MyUtil.GetErrorStr("-1", "[会员储值退款]错误：返回数据格式错误(data)。");
                        Global.log4.Error("[会员储值退款]--返回结果:" + sRetMsg);
                        return sRetMsg;
                    }
                    // "SUCCESS" yields an outer and inner code of "0"; any other data text yields
                    // an outer "0" with inner code "-1" and that text as the message.
                    if (joCheck["data"].ToString().CompareTo("SUCCESS") == 0)
                    {
                        JObject joOper = new JObject();
                        JArray jaOper = new JArray();

                        joOper.Add("code", "0");
                        joOper.Add("message", "");
                        jaOper.Add(joOper);
                        Global.log4.Debug("[会员储值退款]--返回结果:" + (MyUtil.SetResultJoson("0", "", jaOper)));
                        sRetMsg = MyUtil.SetResultJoson("0", "OK", jaOper);
                    }
                    else
                    {
                        JArray jaOper = new JArray();
                        JObject joOper = new JObject();
                        joOper.Add("code", "-1");
                        joOper.Add("message", joCheck["data"].ToString());
                        jaOper.Add(joOper);
                        Global.log4.Error("[会员储值退款]--返回结果:" + (MyUtil.SetResultJoson("0", "", jaOper)));
                        sRetMsg = MyUtil.SetResultJoson("0", "", jaOper);
                    }
                }
            }
            catch (Exception ex)
            {
                sRetMsg = MyUtil.GetErrorStr("-1", ex.Message);
                Global.log4.Error("[会员储值退款]--返回结果:" + MyUtil.UnicodeToGB((sRetMsg.Replace("\n", "")
                    .Replace("\r", "")).Replace("%", "%%")));
                // Only this exception path passes the returned string through UnicodeToGB; the
                // other returns in this method hand back the string unconverted.
                return MyUtil.UnicodeToGB(sRetMsg);
            }

            return sRetMsg;
        }
        #endregion 会员储值退款-------------------------------------------------------

        #region 会员储值充值--------------------------------------------------------------------
        /// <summary>
        /// 会员储值充值
        /// </summary>
        /// <param name="sparams">会员储值充值业务参数表</param>
        public string MemberStoreRecharge(string sparams)
        {
            string interfaceUrlConfig;
            string sCardNo, sOperAmt;
            string sRetMsg;
            string sBillNo, sLogMsg;
            string sendParams;

            AllabexConfig config = new AllabexConfig();

            sRetMsg = MyUtil.GetErrorStr("SYSTEM_ERROR", "系统异常:[会员储值充值]");
            try
            {
                JArray jaMsg = JArray.Parse(sparams);

                // Only the first element of sparams is handled; an empty array throws into the
                // catch block.
                int i = 0;
                {
                    MyData middata = new MyData();
                    middata.FromJsonStr(jaMsg[i].ToString());
                    if (!(middata.IsSet("cardNo")) || middata.GetValue("cardNo").ToString() == "")
                    { sCardNo = ""; }
                    else
                    {
                        sCardNo = middata.GetValue("cardNo").ToString();
                    }
                    // tradeNo, not cardBillNo, supplies the bill number; it becomes the id field
                    // of both request bodies.
                    if (!(middata.IsSet("tradeNo")) || middata.GetValue("tradeNo").ToString() == "")
                    { sBillNo = ""; }
                    else
                    {
                        sBillNo = middata.GetValue("tradeNo").ToString();
                    }
                    if (!(middata.IsSet("operAmt")) || middata.GetValue("operAmt").ToString() == "")
                    { sOperAmt = ""; }
                    else
                    {
                        sOperAmt = middata.GetValue("operAmt").ToString();
                    }

                    // A missing or empty correctFlag means "0", which selects a normal recharge;
                    // any other value selects the reversal request.
                    string sCorrectFlagtemp = (middata.IsSet("correctFlag")) ? middata.GetValue("correctFlag").ToString() : "";
                    if (sCorrectFlagtemp == "") { sCorrectFlagtemp = "0"; }

                    // operAmt is parsed before the branch, so it must be numeric even for the
                    // reversal, which sends no amount. The absolute value is used: "-50" becomes
                    // "50.00".
                    string sOperAmounttemp = Math.Abs(double.Parse(sOperAmt)).ToString("F2");

                    if (sCorrectFlagtemp == "0")
                    {
                        interfaceUrlConfig = config.memberUrl + "/member-service/api" + config.erpVersion + "/members/recharge";
                        sLogMsg = "[会员储值充值]";
                        // customerTotalAmount is inserted as the unquoted two-decimal text
                        // computed above; the bill id and card number are JSON-escaped.
                        sendParams = "{\"id\":" + JsonConvert.ToString(sBillNo) + ",\"customerTotalAmount\":" + sOperAmounttemp + ",\"memberCard\":" + JsonConvert.ToString(sCardNo) + ",\"organizationCode\":\""
                        + config.OrganizationCode + "\",\"channelsCode\":\"" + config.Channel + "\",\"terminalsCode\":\"" + config.Terminal + "\"}";

                    }
                    else
                    {
                        interfaceUrlConfig = config.memberUrl + "/member-service/api" + config.erpVersion + "/members/fallbackRecharge";
                        sLogMsg = "[会员储值充值冲正]";
                        // The reversal identifies the recharge only by id and card, with no
                        // amount.
                        sendParams = "{\"id\":" + JsonConvert.ToString(sBillNo) + ",\"memberCard\":" + JsonConvert.ToString(sCardNo) + ",\"organizationCode\":\"" + config.OrganizationCode
                            + "\",\"channelsCode\":\"" + config.Channel + "\",\"terminalsCode\":\"" + config.Terminal + "\"}";
                    }


                    Global.log4.Debug(sLogMsg + "参数:" + sendParams + " -->url:" + interfaceUrlConfig);

                    DateTime dtBegin = System.DateTime.Now;
                    HttpService httpService = new HttpService();
                    // Recharge and reversal both use PUT, unlike the POST calls used for payments.
                    sRetMsg = httpService.Put(sendParams, interfaceUrlConfig, config.timeOut);
                    int sMidSecs = MyUtil.DateTimeSpan(dtBegin, System.DateTime.Now);
                    if (sMidSecs > 5000)
                    {
                        Global.log4.Debug("警告" + sLogMsg + "调用耗时超过5秒:" + sMidSecs);
                    }
                    Global.log4.Debug(sLogMsg + "结果:" + MyUtil.UnicodeToGB(sRetMsg));

                    // A reply that is not a JSON object throws here and is turned into a "-1"
                    // error by the catch block.
                    JObject joCheck = JObject.Parse(sRetMsg);
                    if (!MyUtil.CheckJsonKey(joCheck, "code"))
                    {
                        sRetMsg = MyUtil.UnicodeToGB(MyUtil.GetErrorStr("-1", sLogMsg + "错误：返回数据格式错误(code)。"));
                        return MyUtil.UnicodeToGB(sRetMsg);
                    }

                    // Non-"200000" replies fail, except for the two reversal cases checked first,
                    // which are reported as success.
                    if (joCheck["code"].ToString().CompareTo("200000") != 0 )
                    {
                        // For a reversal, a reply whose code is "-1" and whose text contains the
                        // server-error marker after its first character (IndexOf must be above 0)
                        // is treated as success and returns code "0".
                        if (sCorrectFlagtemp != "0" && sRetMsg.IndexOf("(500) 内部服务器错误") > 0 && joCheck["code"].ToString().CompareTo("-1") == 0)
                        {
                            JObject joOper1 = new JObject();
                            JArray jaOper1 = new JArray();

                            joOper1.Add("code", "0");
                            joOper1.Add("message", "");
                            jaOper1.Add(joOper1);
                            Global.log4.Debug(sLogMsg + "--返回结果:" + MyUtil.SetResultJoson("0", "", jaOper1));
                            return MyUtil.UnicodeToGB(MyUtil.SetResultJoson("0", "OK", jaOper1));
                        }
                        // For a reversal, code "210500" is also reported as success. A normal
                        // recharge with either of these replies falls through to the error below.
                        if (sCorrectFlagtemp != "0" && joCheck["code"].ToString().CompareTo("210500") == 0)
                        {
                            JObject joOper1 = new JObject();
                            JArray jaOper1 = new JArray();

                            joOper1.Add("code", "0");
                            joOper1.Add("message", "");
                            jaOper1.Add(joOper1);
                            Global.log4.Debug(sLogMsg + "--返回结果:" + MyUtil.SetResultJoson("0", "", jaOper1));
                            return MyUtil.UnicodeToGB(MyUtil.SetResultJoson("0", "OK", jaOper1));
                        }
                        // The server message is forwarded when present; otherwise a fixed
                        // recharge-failure text becomes the "-1" error.
                        string sRetMsg1 = (MyUtil.CheckJsonKey(joCheck, "message")) ? joCheck["message"].ToString() : "通讯错误，充值失败";
                        sRetMsg = MyUtil.GetErrorStr("-1", sRetMsg1);
                        Global.log4.Error(sLogMsg + "--返回结果:" + MyUtil.UnicodeToGB(sRetMsg));
                        return MyUtil.UnicodeToGB(sRetMsg);
                    }

                    // Reaching this point means code was "200000"; unlike the payment methods, the
                    // data field is not inspected at all.
                    JObject joOper = new JObject();
                    JArray jaOper = new JArray();

                    joOper.Add("code", "0");
                    joOper.Add("message", "");
                    jaOper.Add(joOper);

                    return MyUtil.UnicodeToGB(MyUtil.SetResultJoson("0", "OK", jaOper));

                }
            }
            catch (Exception ex)
            {
                sRetMsg = MyUtil.GetErrorStr("-1", ex.Message);
                Global.log4.Error("[会员储值充值]--返回结果:" + MyUtil.UnicodeToGB((sRetMsg.Replace("\n", "")
                    .Replace("\r", "")).Replace("%", "%%")));
                return MyUtil.UnicodeToGB(sRetMsg);
            }



        }
        #endregion 会员储值充值-------------------------------------------------------


        #region 券信息查询 ----------------------------------------------------------------
        /// <summary>
        /// Checks one coupon code given directly as sparams. It returns a nested result: the outer
        /// array holds an object with code, message and data, and data holds the coupon fields.
        /// </summary>
        public string CouponInfoQuery(string sparams)
        {
            string interfaceUrlConfig;
            string retMsg;
            string rstValue;
            string sCouponCode;

            AllabexConfig config = new AllabexConfig();

            retMsg = MyUtil.GetErrorStr("SYSTEM_ERROR", "系统异常:[券信息查询]");
            sCouponCode = sparams;
            try
            {
                interfaceUrlConfig = config.memberUrl + "/coupon-service/api" + config.erpVersion + "/couponInfo/isuse";
                // money is always sent as 1, and the coupon code is appended to the query string
                // without URL encoding.
                interfaceUrlConfig = interfaceUrlConfig + "?couponNo=" + sCouponCode + "&money=1";

                Global.log4.Debug("[券信息查询]参数:" + interfaceUrlConfig);
                DateTime dtBegin = System.DateTime.Now;
                HttpService httpService = new HttpService();
                rstValue = httpService.Get(interfaceUrlConfig);
                int sMidSecs = MyUtil.DateTimeSpan(dtBegin, System.DateTime.Now);

                if (sMidSecs > 5000)
                {
                    Global.log4.Debug("警告[券信息查询]调用耗时超过5秒:" + sMidSecs);
                }
                // The reply is converted before logging and parsing, so error messages taken from
                // it below carry the converted text.
                rstValue = MyUtil.UnicodeToGB(rstValue);
                Global.log4.Debug("[券信息查询]结果:" + rstValue);
                JObject joMsg = JObject.Parse(rstValue);
                // Without isuse the reply counts as an error: a server message is forwarded when
                // both code and message exist; otherwise a format error is returned. Both use code
                // "-1".
                if (!MyUtil.CheckJsonKey(joMsg, "isuse"))
                {
                    if (MyUtil.CheckJsonKey(joMsg, "code") && MyUtil.CheckJsonKey(joMsg, "message"))
                    {
                        rstValue = MyUtil.GetErrorStr("-1", "[券信息查询]错误：" + joMsg["message"].ToString());
                        return rstValue;
                    }
                    else
                    {
                        rstValue = MyUtil.GetErrorStr("-1", "[券信息查询]错误：返回数据格式错误(isuse)。");
                        return rstValue;
                    }
                }
                // isuse is compared as lowercase text, so both a JSON true and the string "True"
                // count as usable.
                if (joMsg["isuse"].ToString().ToLower().Equals("true"))
                {

                    JObject joOper;
                    JArray jaOper1;
                    JObject joMsg2;
                    joOper = new JObject();
                    // couponInfo must be present and an object; if it is missing, the null value
                    // throws and the catch block returns a "-1" error.
                    joMsg2 = joMsg["couponInfo"].ToObject<JObject>();
                    joOper.Add("code", "0");
                    joOper.Add("message", "");
                    joOper.Add("couponNo", joMsg2["couponNo"].ToString());
                    joOper.Add("vltrtype", "1");
                    joOper.Add("couponStatus", joMsg2["couponStatus"].ToString());
                    // denomination is copied from the facevalue field, and vltrtype above is the
                    // fixed string "1".
                    joOper.Add("denomination", joMsg2["facevalue"].ToString());

                    // The coupon object is wrapped twice, giving a shape like [{code:"0",
                    // message:"", data:[{couponNo, vltrtype, couponStatus, denomination}]}], which
                    // then goes to SetResultJoson("0", "OK", ...).
                    JArray jaOper = new JArray();
                    jaOper.Add(joOper);
                    jaOper1 = new JArray();
                    joOper = new JObject();
                    joOper.Add("code", "0");
                    joOper.Add("message", "");
                    joOper.Add("data", jaOper);
                    jaOper1.Add(joOper);

                    Global.log4.Debug("[券信息查询]--返回结果:" + MyUtil.SetResultJoson("0", "", jaOper1));
                    rstValue = MyUtil.SetResultJoson("0", "OK", jaOper1);
                    return rstValue;
                }
                else
                {
                    // An unusable coupon gives the same nesting with inner codes "-1". The reason
                    // text sits only on the outer object, and the innermost message is empty.
                    JArray jaOper = new JArray();
                    JObject joOper = new JObject();
                    JObject joOper1 = new JObject();
                    joOper.Add("code", "-1");
                    joOper.Add("message", "");
                    jaOper.Add(joOper);

                    JArray jaOper2 = new JArray();
                    joOper1.Add("code", "-1");
                    // reason must exist in the reply when isuse is not true; otherwise ToString on
                    // null throws and the catch block returns its error instead.
                    joOper1.Add("message", joMsg["reason"].ToString());
                    joOper1.Add("data", jaOper);
                    jaOper2.Add(joOper1);



                    Global.log4.Error("[券信息查询]--返回结果:" + MyUtil.SetResultJoson("0", "", jaOper2));
                    rstValue = MyUtil.SetResultJoson("0", "", jaOper2);
                    return rstValue;
                }

            }
            catch (Exception ex)
            {
                retMsg = MyUtil.GetErrorStr("-1", ex.Message);
                Global.log4.Error("[券信息查询]--返回结果:" + MyUtil.UnicodeToGB((retMsg.Replace("\n", "")
                    .Replace("\r", "")).Replace("%", "%%")));
                return retMsg;
            }
        }

        #endregion 券信息查询 ----------------------------------------------------------


        #region 券核销

        /// <summary>
        /// Writes off every coupon listed in the sparams array with one PUT request; unlike the
        /// payment methods, this one loops over all elements.
        /// </summary>
        public string couponVerification(string sparams)
        {
            string interfaceUrlConfig;
            string retMsg;
            string sCouponCode, send, sBillNo, sCouponCodeList;

            AllabexConfig config = new AllabexConfig();

            retMsg = MyUtil.GetErrorStr("SYSTEM_ERROR", "系统异常:[券核销]");
            sBillNo = "";
            sCouponCodeList = "";
            try
            {
                JArray jaMsg = JArray.Parse(sparams);

                // Each element contributes its couponNo to the list. An empty array sends an empty
                // couponCodeList and an empty orderId.
                for (int i = 0; i < jaMsg.Count; i++)
                {
                    MyData middata = new MyData();
                    middata.FromJsonStr(jaMsg[i].ToString());
                    // A missing couponNo key makes GetValue's result decide the outcome here; if
                    // it throws, the whole write-off ends in the catch block.
                    if (middata.GetValue("couponNo").ToString() == null)
                    { sCouponCode = ""; }
                    else
                    {
                        sCouponCode = middata.GetValue("couponNo").ToString();
                    }
                    // sBillNo is overwritten on every pass, so the orderId sent is the cardBillNo
                    // of the last element.
                    if (!(middata.IsSet("cardBillNo")) || middata.GetValue("cardBillNo").ToString() == "")
                    { sBillNo = ""; }
                    else
                    {
                        sBillNo = middata.GetValue("cardBillNo").ToString();
                    }
                    // Each code is JSON-quoted and followed by a comma. For codes A and B the list
                    // grows to "A","B", and the trailing comma is cut below.
                    sCouponCodeList = sCouponCodeList + JsonConvert.ToString(sCouponCode) + ",";
                }
                // The length check keeps Substring from running on an empty list when sparams has
                // no elements.
                if (sCouponCodeList.Length > 0)
                {
                    sCouponCodeList = sCouponCodeList.Substring(0, sCouponCodeList.Length - 1);
                }
                interfaceUrlConfig = config.memberUrl + "/coupon-service/api" + config.erpVersion + "/couponInfo/couponsWriteOff";
                // Channel and terminal come from config and are inserted between literal quotes;
                // no organization code is sent in this body.
                send = "{\"orderId\":" + JsonConvert.ToString(sBillNo) + ",\"couponCodeList\":[" + sCouponCodeList + "],\"channel\":\"" + config.Channel + "\",\"terminal\":\"" + config.Terminal + "\" }";

                Global.log4.Debug("[券核销]参数:" + send);
                DateTime dtBegin = System.DateTime.Now;
                HttpService httpService = new HttpService();
                retMsg = httpService.Put(send, interfaceUrlConfig, config.timeOut);
                // The reply is converted before it is parsed, so loserReason below comes from the
                // converted text.
                retMsg = MyUtil.UnicodeToGB(retMsg);
                int sMidSecs = MyUtil.DateTimeSpan(dtBegin, System.DateTime.Now);

                if (sMidSecs > 5000)
                {
                    Global.log4.Debug("警告[券核销]调用耗时超过5秒:" + sMidSecs);
                }
                Global.log4.Debug("[券核销]结果:" + retMsg);


                JObject joMsg = JObject.Parse(retMsg);
                // Success depends on status, not on a code field. A missing status gives a "-1"
                // format error, and "true" in any letter case counts as success.
                if (!MyUtil.CheckJsonKey(joMsg, "status"))
                {
                    retMsg = MyUtil.GetErrorStr("-1", "[券核销]错误：返回数据格式错误(status 缺失)。");
                    return retMsg;
                }
                else if (joMsg["status"].ToString().ToLower().Equals("true"))
                {
                    JObject joOper = new JObject();
                    JArray jaOper = new JArray();

                    joOper.Add("code", "0");
                    joOper.Add("message", "");
                    jaOper.Add(joOper);
                    Global.log4.Debug("[券核销]--返回结果:" + MyUtil.SetResultJoson("0", "", jaOper));
                    retMsg = MyUtil.SetResultJoson("0", "OK", jaOper);
                }
                else
                {
                    JArray jaOper = new JArray();
                    JObject joOper = new JObject();
                    joOper.Add("code", "-1");
                    // On failure loserReason must be present; if it is missing, ToString on null
                    // throws and the catch block returns a "-1" error.
                    joOper.Add("message", joMsg["loserReason"].ToString());
                    jaOper.Add(joOper);
                    Global.log4.Error("[券核销]--返回结果:" + MyUtil.SetResultJoson("0", "", jaOper));
                    retMsg = MyUtil.SetResultJoson("0", "", jaOper);
                }

            }
            catch (Exception ex)
            {
                retMsg = MyUtil.GetErrorStr("-1", ex.Message);
                Global.log4.Error("[券核销]--返回结果:" + MyUtil.UnicodeToGB((retMsg.Replace("\n", "")
                    .Replace("\r", "")).Replace("%", "%%")));
                return retMsg;
            }

            return retMsg;
        }
        #endregion

        #region 券券码查询

        /// <summary>
        /// Lists a card's coupons by passing sparams as cardNumber with type=01 and couponStatus=1;
        /// the converted reply body is returned as is instead of being reshaped.
        /// </summary>
        public string CouponInfoList(string sparams)
        {
            string interfaceUrlConfig;
            string retMsg;

            AllabexConfig config = new AllabexConfig();

            retMsg = MyUtil.GetErrorStr("SYSTEM_ERROR", "系统异常:[会员券列表]");
            try
            {

                interfaceUrlConfig = config.memberUrl + "/coupon-service/api" + config.erpVersion + "/couponInfo";
                interfaceUrlConfig = interfaceUrlConfig + "?cardNumber=" + sparams + "&type=01&couponStatus=1";

                Global.log4.Debug("[会员券列表]参数:" + interfaceUrlConfig);
                DateTime dtBegin = System.DateTime.Now;
                HttpService httpService = new HttpService();
                retMsg = httpService.Get(interfaceUrlConfig);
                retMsg = MyUtil.UnicodeToGB(retMsg);
                int sMidSecs = MyUtil.DateTimeSpan(dtBegin, System.DateTime.Now);

                if (sMidSecs > 5000)
                {
                    Global.log4.Debug("警告[会员券列表]调用耗时超过5秒:" + sMidSecs);
                }

                Global.log4.Debug("[会员券列表]结果:" + retMsg);

                // The parse result is not used, but it makes a reply that is not a JSON object
                // throw, so the caller gets a "-1" error string instead of raw text.
                JObject joMsg = JObject.Parse(retMsg);


                return retMsg;
            }
            catch (Exception ex)
            {
                retMsg = MyUtil.GetErrorStr("-1", ex.Message);
                Global.log4.Error("[会员券列表]--返回结果:" + MyUtil.UnicodeToGB((retMsg.Replace("\n", "")
                    .Replace("\r", "")).Replace("%", "%%")));
                return retMsg;
            }
        }

        #endregion 券券码查询


        #region 礼品卡查询

        /// <summary>
        /// Looks up one gift card by its number, passed as sparams. It maps the first record into a
        /// nested result or returns a nested code "1" result when nothing matches.
        /// </summary>
        public string GiftCardQuery(string sparams)
        {
            string interfaceUrlConfig;
            string retMsg;

            AllabexConfig config = new AllabexConfig();

            retMsg = MyUtil.GetErrorStr("SYSTEM_ERROR", "系统异常:[礼品卡信息查询]");
            try
            {

                interfaceUrlConfig = config.memberUrl + "/sale-service/api" + config.erpVersion + "/giftCards";
                // The card number is appended to the query string without URL encoding.
                interfaceUrlConfig = interfaceUrlConfig + "?cardNumber=" + sparams;

                Global.log4.Debug("[礼品卡信息查询]参数:" + interfaceUrlConfig);
                DateTime dtBegin = System.DateTime.Now;
                HttpService httpService = new HttpService();
                retMsg = httpService.Get(interfaceUrlConfig);
                retMsg = MyUtil.UnicodeToGB(retMsg);
                int sMidSecs = MyUtil.DateTimeSpan(dtBegin, System.DateTime.Now);

                if (sMidSecs > 5000)
                {
                    Global.log4.Debug("警告[礼品卡信息查询]调用耗时超过5秒:" + sMidSecs);
                }
                Global.log4.Debug("[礼品卡信息查询]结果:" + retMsg);
                JObject joMsg = JObject.Parse(retMsg);
                if (!MyUtil.CheckJsonKey(joMsg, "total"))
                {
                    retMsg = MyUtil.GetErrorStr("-1", "[礼品卡信息查询]错误：返回数据格式错误(total)。");
                    return retMsg;
                }
                // Only a positive total maps data. Zero and negative totals both take the
                // not-found branch, and totals outside the short range throw into the catch block.
                if (short.Parse(joMsg["total"].ToString()) > 0)
                {
                    JObject joOper;
                    JArray jaOper;
                    JArray jaMsg;

                    joOper = new JObject();
                    jaMsg = JArray.Parse(joMsg["data"].ToString());
                    joOper.Add("code", "0");
                    // message carries the card's statusName, and status carries the raw status, so
                    // callers should check status rather than the inner code, which is "0"
                    // whenever a card is found.
                    joOper.Add("message", jaMsg[0]["statusName"].ToString());
                    joOper.Add("cardNo", jaMsg[0]["cardNumber"].ToString());
                    joOper.Add("status", jaMsg[0]["status"].ToString());
                    joOper.Add("balance", jaMsg[0]["balance"].ToString());
                    joOper.Add("memberId", jaMsg[0]["memberId"].ToString());


                    // The card object is nested as data inside a second object, giving [{code:"0",
                    // message:"", data:[{cardNo, status, balance, memberId, ...}]}].
                    jaOper = new JArray();
                    jaOper.Add(joOper);

                    JArray jaOper1 = new JArray();
                    joOper = new JObject();
                    joOper.Add("code", "0");
                    joOper.Add("message", "");
                    joOper.Add("data", jaOper);
                    jaOper1.Add(joOper);

                    Global.log4.Debug("[礼品卡信息查询]--返回结果:" + MyUtil.SetResultJoson("0", "", jaOper1));
                    retMsg = MyUtil.SetResultJoson("0", "OK", jaOper1);
                    return retMsg;
                }
                else
                {
                    // Not found is reported with code "1" at both nested levels, inside
                    // SetResultJoson("0", "", ...) with an empty outer message.
                    JArray jaOper = new JArray();
                    JObject joOper = new JObject();
                    JObject joOper1 = new JObject();
                    joOper.Add("code", "1");
                    joOper.Add("message", "没有查找到符合条件的数据。");
                    jaOper.Add(joOper);

                    JArray jaOper2 = new JArray();
                    joOper1.Add("code", "1");
                    joOper1.Add("message", "没有查找到符合条件的数据。");
                    joOper1.Add("data", jaOper);
                    jaOper2.Add(joOper1);

                    Global.log4.Error("[礼品卡信息查询]--返回结果:" + MyUtil.SetResultJoson("0", "", jaOper2));
                    retMsg = MyUtil.SetResultJoson("0", "", jaOper2);
                    return retMsg;
                }

            }
            catch (Exception ex)
            {
                retMsg = MyUtil.GetErrorStr("-1", ex.Message);
                Global.log4.Error("[礼品卡信息查询]--返回结果:" + MyUtil.UnicodeToGB((retMsg.Replace("\n", "")
                    .Replace("\r", "")).Replace("%", "%%")));
                return retMsg;
            }
        }

        #endregion 礼品卡查询

        #region 礼品卡支付
        /// <summary>
        /// Pays with, or refunds to, a gift card. sparams is a JSON object whose itemList array
        /// supplies the item; only its first element is used.
        /// </summary>
        public string GiftCardPay(string sparams)
        {
            string interfaceUrlConfig;
            string sCardNo, sOperAmt, sMemberId;
            string sRetMsg;
            string sBillNo, sCorrectFlag;
            string send, sprice;
            AllabexConfig config = new AllabexConfig();

            sRetMsg = MyUtil.GetErrorStr("SYSTEM_ERROR", "系统异常:[礼品卡支付]");
            // The raw input is logged before parsing, so even malformed requests leave a trace in
            // the log.
            Global.log4.Debug("[礼品卡支付]入参:" + sparams);
            try
            {
                // A missing itemList makes the indexer return null and ToString throw; the catch
                // block then sets a "-1" error, which the final return hands back.
                JObject joMsg = JObject.Parse(sparams);
                JArray jaMsg = JArray.Parse(joMsg["itemList"].ToString());

                {
                    MyData middata = new MyData();
                    middata.FromJsonStr(jaMsg[0].ToString());
                    sCardNo = (middata.IsSet("cardNo")) ? middata.GetValue("cardNo").ToString() : "";
                    sOperAmt = (middata.IsSet("operAmt")) ? middata.GetValue("operAmt").ToString() : "";
                    // A card value with a space after at least one character is split into card
                    // and member id: "GC001 M42" gives card "GC001" and memberId "M42". A leading
                    // space is not split, and the memberId field is read instead.
                    if (sCardNo.IndexOf(" ") > 0)
                    {
                        sMemberId = sCardNo.Substring(sCardNo.IndexOf(" ") + 1);
                        sCardNo = sCardNo.Substring(0, sCardNo.IndexOf(" "));
                    }
                    else
                    {
                        sMemberId = (middata.IsSet("memberId")) ? middata.GetValue("memberId").ToString() : "";
                    }

                    sBillNo = (middata.IsSet("cardBillNo")) ? middata.GetValue("cardBillNo").ToString() : "";

                    sCorrectFlag = (middata.IsSet("correctFlag")) ? middata.GetValue("correctFlag").ToString() : "";
                    if (sCorrectFlag == "") { sCorrectFlag = "0"; }

                    // operAmt is the only amount; its absolute two-decimal form is sent as both
                    // payMoney and salePrice, so "-30" becomes 30.00 in both fields. Missing or
                    // empty operAmt throws into the catch block.
                    sprice = Math.Abs(double.Parse(sOperAmt)).ToString("F2");

                    // A missing or empty correctFlag means "0" and selects payment; any other
                    // value selects the refund endpoint.
                    if (sCorrectFlag.CompareTo("0") == 0)
                    {
                        interfaceUrlConfig = config.memberUrl + "/sale-service/api" + config.erpVersion + "/giftCardPayment/payGitCard";
                        send = "{\"orderId\":" + JsonConvert.ToString(sBillNo) + ",\"payMoney\":" + sprice + ",\"salePrice\":" + sprice + ",\"cardNumber\":" + JsonConvert.ToString(sCardNo) + ",\"pointAdd\":false,\"organizationCode\":\""
                        + config.OrganizationCode + "\",\"channelsCode\":\"" + config.Channel + "\",\"terminalsCode\":\"" + config.Terminal + "\",\"growthAdd\":false,\"usePoint\":0,\"memberId\":" + JsonConvert.ToString(sMemberId) + "}";

                        Global.log4.Debug("[礼品卡支付]参数:" + send);
                    }
                    else
                    {
                        // The refund body names the card memberCard rather than cardNumber, and it
                        // still sends memberId.
                        interfaceUrlConfig = config.memberUrl + "/sale-service/api" + config.erpVersion + "/giftCardPayment/refundByOrderNum";
                        send = "{\"orderId\":" + JsonConvert.ToString(sBillNo) + ",\"money\":" + sprice + ",\"memberCard\":" + JsonConvert.ToString(sCardNo) + ",\"organizationCode\":\""
                        + config.OrganizationCode + "\",\"channelsCode\":\"" + config.Channel + "\",\"terminalsCode\":\"" + config.Terminal + "\",\"memberId\":" + JsonConvert.ToString(sMemberId) + "}";

                        Global.log4.Debug("[礼品卡退款]参数:" + send);
                    }

                    DateTime dtBegin = System.DateTime.Now;
                    HttpService httpService = new HttpService();
                    sRetMsg = httpService.Post(send, interfaceUrlConfig, config.timeOut);
                    int sMidSecs = MyUtil.DateTimeSpan(dtBegin, System.DateTime.Now);
                    if (sMidSecs > 5000)
                    {
                        Global.log4.Debug("警告[礼品卡支付]调用耗时超过5秒:" + sMidSecs);
                    }
                    // The reply is converted before logging and parsing, so server messages copied
                    // into errors carry the converted text.
                    sRetMsg = MyUtil.UnicodeToGB(sRetMsg);
                    Global.log4.Debug("[礼品卡支付]结果:" + sRetMsg);

                    JObject joMsg2;
                    joMsg2 = JObject.Parse(sRetMsg);

                    if (!MyUtil.CheckJsonKey(joMsg2, "code"))
                    {
                        sRetMsg = MyUtil.GetErrorStr("-1", "[礼品卡支付]错误：返回数据格式错误(code)。");
                        Global.log4.Error("[礼品卡支付]错误：返回数据格式错误(code)。");
                        return sRetMsg;
                    }
                    // A code other than "200000" returns at once, forwarding message when it
                    // exists.
                    if (joMsg2["code"].ToString() != "200000")
                    {
                        if (MyUtil.CheckJsonKey(joMsg2, "message"))
                        {
                            sRetMsg = MyUtil.GetErrorStr("-1", "[礼品卡支付]错误：" + joMsg2["message"].ToString());
                        }
                        else
                        {
                            sRetMsg = MyUtil.GetErrorStr("-1", "[礼品卡支付]错误：返回数据格式错误(code)。");
                        }
                        Global.log4.Error("[礼品卡支付]错误：" + sRetMsg);
                        return sRetMsg;
                    }
                    if (!MyUtil.CheckJsonKey(joMsg2, "data"))
                    {
                        sRetMsg = MyUtil.GetErrorStr("-1", "[礼品卡支付]错误：返回数据格式错误(data)。");
                        Global.log4.Error("[礼品卡支付]错误：返回数据格式错误(data)。");
                        return sRetMsg;
                    }
                    // When data is not "SUCCESS", the error string is only stored here; control
                    // leaves the block and the final return hands it back.
                    if (joMsg2["data"].ToString() != "SUCCESS")
                    {
                        if (MyUtil.CheckJsonKey(joMsg2, "detail"))
                        {
                            sRetMsg = MyUtil.GetErrorStr("-1", "[礼品卡支付]错误：" + joMsg2["detail"].ToString());
                        }
                        else
                        {
                            sRetMsg = MyUtil.GetErrorStr("-1", "[礼品卡支付]错误.");
                        }
                        Global.log4.Error("[礼品卡支付]错误：" + sRetMsg);
                    }
                    else
                    {
                        JObject joData1 = new JObject();
                        joData1.Add("code", "0");
                        joData1.Add("message", "OK");
                        JArray jaData1 = new JArray();
                        jaData1.Add(joData1);

                        Global.log4.Debug("[礼品卡支付]结果:" + sRetMsg);
                        Global.log4.Debug("[礼品卡支付]--返回结果:" + MyUtil.SetResultJoson("0", "", jaData1));
                        return MyUtil.SetResultJoson("0", "OK", jaData1);
                    }
                }
            }
            catch (Exception ex)
            {
                // The catch block does not return; the "-1" error it stores is returned by the
                // statement after it.
                sRetMsg = MyUtil.GetErrorStr("-1", ex.Message);
                Global.log4.Error("[礼品卡支付]--返回结果:" + MyUtil.UnicodeToGB((sRetMsg.Replace("\n", "")
                    .Replace("\r", "")).Replace("%", "%%")));
            }
            return sRetMsg;
        }

        #endregion 礼品卡支付

        /// <summary>
        /// Converts an amount string into a JSON number literal by parsing it as a decimal with the
        /// invariant culture and printing it the same way, so a comma decimal separator never
        /// reaches the body. NumberStyles.Float accepts surrounding spaces, a sign, a decimal point
        /// and an exponent but no thousands separators: "12.50" stays "12.50", "1e3" gives "1000",
        /// and "" throws FormatException.
        /// </summary>
        private static string JsonNumber(string value)
        {
            return decimal.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        }

    }
}
