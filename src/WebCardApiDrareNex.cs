/*
 * Queries and updates a member card service over a TCP socket with fixed-width text messages, and
 * turns the replies into JSON strings for the caller. Each operation takes host and port from the
 * config's memberUrl, builds a request through DrarenexStruct types or padded string.Format
 * fields, sends it with SockHelper.TcSocketrequest, and classifies the reply mainly by its byte
 * length. MemeberSaleDataSend and MemeberPointPay first call GetTranId for a transaction ID and
 * record it in tc_tranid before sending. MemberPointReversal later reads the newest tc_tranid row
 * for a bill, sends a reversal and marks that row with flag 1.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Web.Services;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Globalization;
using System.Net.Security;
using LitJson;

using Newtonsoft.Json.Linq;
using System.Data;

namespace ZenriVel
{
    /// <summary>
    /// Holds no fields; each call builds its own DrarenexConfig and database objects, so calls
    /// share state only through the tc_tranid and tc_point_reco tables.
    /// </summary>
    public class WebCardApiDrareNex
    {
        /// <summary>
        /// 查询会员信息
        /// </summary>
        /// <param name="inPara"></param>
        /// <param name="inType"></param>
        /// <param name="storeId"></param>
        /// <param name="posNo"></param>
        /// <returns></returns>
        public String MemberInfoQuery(string inPara, string inType, string storeId, string posNo)
        {
            string sbd = "", errStr;
            try
            {
                DrarenexConfig cfg = new DrarenexConfig();
                String url, ip, port;
                DrarenexStruct.MqRequest request;
                request = new DrarenexStruct.MqRequest("MQ");
                // The two fallbacks run in opposite directions: a non-empty configured store ID
                // overrides the argument, while a non-empty posNo argument overrides the
                // configured Terminal.
                request.BranCode = cfg.storeId == "" ? storeId : cfg.storeId;
                request.posNo = posNo == "" ? cfg.Terminal : posNo;
                // Type "5" routes the value to CardNOECP; any other type, null included, sends it
                // as OtherNO.
                if(inType == "5")
                {
                    request.CardNOECP = inPara;
                }
                else
                {
                    request.OtherNO = inPara;
                }
                // Takes four characters of a fresh nonce; a nonce shorter than four characters
                // makes Substring throw, and the catch below turns that into an error JSON.
                request.ValidNO = MyUtil.GenerateNonceStr().Substring(0, 4);
                url = cfg.memberUrl;
                // memberUrl must be "host:port" with no scheme; for example "host:9000" gives ip
                // "host" and port "9000". Without a colon IndexOf returns -1 and Substring(0, -1)
                // throws.
                ip = url.Substring(0, url.IndexOf(":"));
                port = url.Substring(url.IndexOf(":") + 1);

                Global.log4.Debug("[会员查询]调用参数:" + request.StructToString());
                byte[] result = SockHelper.TcSocketrequest(ip, port, request.StructToBytes());

                DrarenexStruct.MqResponse response;
                JArray jaDatas;
                // Replies of 111 bytes or fewer are decoded as ErrorResponse and its ErrMes is
                // reported; among longer replies only exactly 197 bytes is parsed as a member
                // record.
                if (result.Length <= 111)
                {
                    DrarenexStruct.ErrorResponse err = new DrarenexStruct.ErrorResponse("");
                    err.BytesToStruct(result);
                    errStr = MyUtil.GetErrorStr("-1", "[会员查询]错误：" + MyUtil.UnicodeToGB(err.ErrMes));
                    Global.log4.Error("[会员查询]错误：" + MyUtil.UnicodeToGB(err.ErrMes));
                    return MyUtil.UnicodeToGB(errStr);
                }
                else if (result.Length != 197)
                {
                    errStr = MyUtil.GetErrorStr("-1", "[会员查询]错误：返回数据长度不对。");
                    Global.log4.Error("[会员查询]错误：返回数据长度不对。");
                    return MyUtil.UnicodeToGB(errStr);
                }
                response = new DrarenexStruct.MqResponse();
                response.BytesToStruct(result);

                // The record goes back as a one-element array through SetResultJoson; most fields
                // are fixed values, and only card number, name, validity date, grade and points
                // come from the reply.
                JObject joJson = new JObject();

                joJson.Add("code", "0");
                joJson.Add("message", "");
                joJson.Add("member_id", response.CardNo.Trim());
                joJson.Add("member_name", response.MemberName.Trim());
                // An eight-character date is parsed as yyyyMMdd and written back with slashes; any
                // other length passes through trimmed. An eight-character value that is not a
                // valid date throws into the catch.
                if (response.ValidDate.Trim().Length == 8)
                {
                    DateTime dtValidDate = DateTime.ParseExact(response.ValidDate.Trim(), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                    joJson.Add("exp_date", dtValidDate.ToString("yyyy/MM/dd"));
                }
                else
                {
                    joJson.Add("exp_date", response.ValidDate.Trim());
                }
                
                joJson.Add("status", "01");
                joJson.Add("cardno", response.CardNo.Trim());
                joJson.Add("phone_no", "");
                joJson.Add("id_card", "");
                joJson.Add("istauts", "1");//0 无效卡，1为循环使用，2为一次性使用
                joJson.Add("ccardstatus", "0");
                joJson.Add("cusetype", "21"); //会员类型 20储值会员 21积分会员
                joJson.Add("ibirthday", "0"); //是不是特殊日期 ，0 不是，1 是
                joJson.Add("card_level", "1");
                joJson.Add("card_levelname", MyUtil.UnicodeToGB(response.Grade.Trim()));
                joJson.Add("paidMember", "false");
                joJson.Add("member_point", response.Point.Trim());
                joJson.Add("save_balance", "0");               

                jaDatas = new JArray();
                jaDatas.Add(joJson);

                sbd = MyUtil.SetResultJoson("0", "OK", jaDatas);
                Global.log4.Debug("[会员查询]返回结果:" + MyUtil.UnicodeToGB(sbd));
                return MyUtil.UnicodeToGB(sbd);
            }
            catch (Exception exp)
            {
                 // Any exception ends here, socket failures and bad dates included, and is
                 // reported as code -1 rather than rethrown.
                 sbd = MyUtil.GetErrorStr("-1", "[会员查询]错误:" + MyUtil.UnicodeToGB(exp.Message));
                Global.log4.Error("[会员查询]错误:" + MyUtil.UnicodeToGB(exp.Message));
                 return MyUtil.UnicodeToGB(sbd);
            }
        }


        /// <summary>
        /// Returns a tagged string: "OK" plus the trimmed TranID on success, or "ER" plus a message
        /// on failure, which callers strip with Substring(2). It has no try block, so socket or
        /// parse exceptions reach the caller.
        /// </summary>
        public String GetTranId(string storeId, string posNo)
        {
                String url, ip, port;
                DrarenexConfig cfg = new DrarenexConfig();

                DrarenexStruct.MiRequest request;
                request = new DrarenexStruct.MiRequest("MI");
                request.BranCode = cfg.storeId == "" ? storeId : cfg.storeId;
                request.posNo = posNo == "" ? cfg.Terminal : posNo;
                request.ValidNO = MyUtil.GenerateNonceStr().Substring(0, 4);
                url = cfg.memberUrl;
                ip = url.Substring(0, url.IndexOf(":"));
                port = url.Substring(url.IndexOf(":") + 1);

                byte[] result = SockHelper.TcSocketrequest(ip, port, request.StructToBytes());
                DrarenexStruct.MiResponse response;

                // Only exactly 111 bytes counts as an error reply here; any other length except 43
                // is rejected as the wrong length.
                if (result.Length == 111)
                {
                    DrarenexStruct.ErrorResponse err = new DrarenexStruct.ErrorResponse("");
                    err.BytesToStruct(result);
                    string retMesg = "ER[取会员交易ID]错误：" + MyUtil.UnicodeToGB(err.ErrMes);
                    Global.log4.Error("[取会员交易ID]错误：" + MyUtil.UnicodeToGB(err.ErrMes));
                    return retMesg;
                }
                else if (result.Length != 43)
                {
                    string retMesg = "ER[取会员交易ID]错误：返回数据长度不对。";
                    Global.log4.Error("[取会员交易ID]错误：返回数据长度不对。");
                    return retMesg;
                }
                response = new DrarenexStruct.MiResponse();
                response.BytesToStruct(result);
                
                // A correctly sized reply can still refuse; only Result "0" yields an ID.
                if (response.Result == "0")
                {
                    return "OK" + response.TranID.Trim();
                }
                else
                {
                    return "ER取会员交易ID失败。";
                }
        }

        /// <summary>
        /// Sends a sale to the card service: it gets a transaction ID, splits the absolute sale
        /// amount into a points line and, when the amount exceeds the points, a second line for the
        /// rest, records the ID, sends the message, and stores the returned point figures in
        /// tc_point_reco.
        /// </summary>
        public String MemeberSaleDataSend(string cardNo, string storeId, string saleAmount, string integral
            , string saleNo, string operUser, string posNo, string correctFlag)
        {
            string responseStr;
            string sendStrMD = "";
            string sendStrMS = "";
            string bodyStrMSTail = "";
            string sendBody = "";
            string tranDate = "";
            string tranID = "";
            string type = "0";
            // GetTranId runs before the try block, so an exception thrown inside it leaves this
            // method instead of becoming an error JSON.
            tranID = GetTranId(storeId, posNo);
            // On an "ER..." result, the text after the two tag characters becomes the failure
            // message.
            if (tranID.Length < 2 || tranID.Substring(0, 2) != "OK")
            {
                string retMesg;
                if (tranID.Length > 2)
                {
                    retMesg = "[会员积分操作]失败：" + tranID.Substring(2);
                }else
                {
                    retMesg = "[会员积分操作]失败：取交易ID失败。";
                }
                
                responseStr = MyUtil.GetErrorStr("-1", MyUtil.UnicodeToGB(retMesg));
                Global.log4.Error(retMesg);
                return MyUtil.UnicodeToGB(responseStr);
            }
            tranID = tranID.Substring(2);
            
            try
            {
                DrarenexConfig cfg = new DrarenexConfig();
                String url, ip, port;

                url = cfg.memberUrl;
                ip = url.Substring(0, url.IndexOf(":"));
                port = url.Substring(url.IndexOf(":") + 1);
                storeId = cfg.storeId == "" ? storeId : cfg.storeId;

                tranDate = MyUtil.GetCurrentDateTime1();

                // double.Parse uses the current culture, and a non-numeric amount or integral
                // throws into the catch. A negative amount marks a return (type "1") and is then
                // made positive for the split.
                double dSaleAmount = double.Parse(saleAmount);
                if (dSaleAmount < 0)
                {
                    type = "1"; //退货
                }
                double dintegral = double.Parse(integral);
                dSaleAmount = Math.Abs(dSaleAmount);

                // Example: saleAmount "-150.00" and integral "100" give type "1" and 150 > 100, so
                // a "100.00" line of kind "1" and a "50.00" line of kind "2" are sent.
                if (dSaleAmount > dintegral)
                {
                    // Each {n,-w} pads its value on the right to w characters but never cuts a
                    // longer value, so the field positions hold only while every value fits its
                    // width. saleNo needs at least 18 characters for Substring(11, 7).
                    sendStrMS = string.Format("{0,-2}{1,-18}{2,-32}{3,-4}{4,-4}{5,-20}{6,-10}{7,-8}{8,-14}{9,-40}{10,-20}{11,-10}{12,-20}{13,-20}{14,-1}{15,-4}"
                        , "MS", " ", tranID, "2", "1", storeId, posNo, saleNo.Substring(11,7), tranDate, " ", " ", operUser , "", cardNo, type, MyUtil.GenerateNonceStr().Substring(0, 4));
                    // Plain two-decimal text, as the 100002 line below, so the fixed-width
                    // numeric field gets no group separators.
                    string stpay = dintegral.ToString("0.00");
                    bodyStrMSTail += string.Format("{0,-20}{1,-10}{2,-13}{3,-13}{4,-10}{5,-3}{6,-20}{7,-20}{8,-20}{9,-20}{10,-10}"
                            , "100001", //券编码或类型
                            "1.000", //券的数量
                            stpay,  //券总价
                            stpay,  //券抵扣价格
                            "", //扣券使用的积分,没传默认0
                            "1", //1=积分抵值,2=券抵值
                            "", //后续说明
                            "", "", "", "0");

                    // The part of the amount above the points value, 50.00 in the example, goes
                    // out as its own line.
                    string strChg = (dSaleAmount - dintegral).ToString("0.00");
                    bodyStrMSTail += string.Format("{0,-20}{1,-10}{2,-13}{3,-13}{4,-10}{5,-3}{6,-20}{7,-20}{8,-20}{9,-20}{10,-10}"
                            , "100002", //券编码或类型
                            "1.000", //券的数量
                            strChg,  //券总价
                            strChg,  //券抵扣价格
                            "", //扣券使用的积分,没传默认0
                            "2", //1=积分抵值,2=券抵值
                            "", //后续说明
                            "", "", "", "0");
                }else
                {
                    // When the amount does not exceed the points, one 100001 line is sent and the
                    // fourth header field is "1" instead of "2", matching the number of lines
                    // appended to bodyStrMSTail.
                    sendStrMS = string.Format("{0,-2}{1,-18}{2,-32}{3,-4}{4,-4}{5,-20}{6,-10}{7,-8}{8,-14}{9,-40}{10,-20}{11,-10}{12,-20}{13,-20}{14,-1}{15,-4}"
                        , "MS", " ", tranID, "1", "1", storeId, posNo, saleNo.Substring(11, 7), tranDate, " ", " ", operUser , "",cardNo, type, MyUtil.GenerateNonceStr().Substring(0,4));
                   
                    bodyStrMSTail += string.Format("{0,-20}{1,-10}{2,-13}{3,-13}{4,-10}{5,-3}{6,-20}{7,-20}{8,-20}{9,-20}{10,-10}"
                            , "100001", //券编码或类型
                            "1.000", //券的数量
                            dintegral,  //券总价
                            dintegral,  //券抵扣价格
                            "", //扣券使用的积分,没传默认0
                            "1", //1=积分抵值,2=券抵值
                            "", //后续说明
                            "", "", "", "0");
                }
                // The trailer carries the caller's original saleAmount text, sign included, not
                // the absolute value used above.
                sendStrMD += string.Format("{0,-4}{1,-13}{2,-1}{3,-3}", "9999"
                    , saleAmount
                    , "1"
                    , "1");
                // Header, detail lines and trailer are joined in this order into one message.
                sendBody = sendStrMS + bodyStrMSTail + sendStrMD;

                DBOperationCard daoCard = new DBOperationCard();
                // The row is written before sending so MemberPointReversal can find this tranid by
                // billno even if the send or its reply fails; flag 0 marks it as not yet reversed.
                string sqlTranid = string.Format("insert into tc_tranid( billno , cardno , tranid , trandate, flag, dcreatetime ) values('{0}','{1}','{2}','{3}', 0 , getdate() )"
                        , SqlQuote(saleNo), SqlQuote(cardNo), SqlQuote(tranID), SqlQuote(tranDate));
                daoCard.ExecuteSqlWithTran(sqlTranid); //操作数据库失败会抛出异常 防止前方交易无法还原 调用提前获取交易ID的操作
                daoCard.Dispose();

                Global.log4.Debug("[会员积分操作]请求报文:" + sendBody);

                // The request is encoded as UTF-8, while replies are logged decoded as gb2312.
                byte[] result = SockHelper.TcSocketrequest(ip, port, Encoding.UTF8.GetBytes(sendBody));

                DrarenexStruct.ErrorResponse err;
                // Replies of 111 bytes or fewer are error replies; any longer reply is parsed as
                // SaleResponse with no further length check.
                if (result.Length <= 111)
                {
                    err = new DrarenexStruct.ErrorResponse("");
                    err.BytesToStruct(result);
                    responseStr = MyUtil.GetErrorStr("-1", "[会员积分操作]错误：" + MyUtil.UnicodeToGB(err.ErrMes));
                    Global.log4.Error("[会员积分操作]错误：" + MyUtil.UnicodeToGB(err.ErrMes));
                    return MyUtil.UnicodeToGB(responseStr);
                }
                Global.log4.Debug("[会员积分操作]返回报文:" + Encoding.GetEncoding("gb2312").GetString(result));
                DrarenexStruct.SaleResponse response;
                response = new DrarenexStruct.SaleResponse();
                response.BytesToStruct(result);
                if(response.Result != "0")
                {
                    responseStr = MyUtil.GetErrorStr("-1", "会员积分操作失败.");
                    Global.log4.Debug("[会员积分操作]返回报文:" + responseStr);
                    return MyUtil.UnicodeToGB(responseStr);
                }
                
                JArray jsData = new JArray();

                JObject joJson = new JObject();
                joJson["code"] = "0";
                joJson["point"] = response.CurPoint.Trim();    //当前积分
                joJson["curPoint"] = response.ResPoint.Trim();   //剩余积分

                jsData.Add(joJson);
                // SqlNumber turns the reply's point texts into numeric literals for the unquoted
                // SQL columns; a non-numeric value throws into the catch after the card service
                // has already accepted the sale.
                string curPoint = SqlNumber(response.CurPoint);
                string resPoint = SqlNumber(response.ResPoint);
                DBOperation dao = new DBOperation();
                string strSql = string.Format("insert into tc_point_reco( billno , cardno , point, totalpoint, dcreatetime ) values('{0}','{1}',{2},{3}, getdate() )"
                        , SqlQuote(saleNo), SqlQuote(cardNo), curPoint, resPoint);
                dao.ExecuteSqlWithTran(strSql); //操作数据库失败会抛出异常 防止前方交易无法还原 调用提前获取交易ID的操作
                dao.Dispose();

                responseStr = MyUtil.SetResultJoson("0", "", jsData);
            }
            catch (Exception exp)
            {
                // Exceptions give code "10", and this string is returned without the UnicodeToGB
                // conversion the early returns apply.
                responseStr = MyUtil.GetErrorStr("10", exp.Message);
                Global.log4.Error("[会员积分操作]--返回结果:" + MyUtil.UnicodeToGB(responseStr.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            return responseStr;
        }

        /// <summary>
        /// Pays with points: it gets a transaction ID, records it in tc_tranid, then sends one MD
        /// message whose detail line is type "0002" carrying the integral value.
        /// </summary>
        public String MemeberPointPay(string cardNo, string storeId, string saleAmount, string integral
            , string saleNo, string operUser, string posNo, string correctFlag)
        {
            string responseStr;
            string sendStrMD = "";
            string tranDate = "";
            string tranID ="";
            tranID = GetTranId(storeId, posNo);
            if (tranID.Length < 2 || tranID.Substring(0, 2) != "OK")
            {
                string retMesg;
                if (tranID.Length > 2)
                {
                    retMesg = "[积分支付]失败：" + tranID.Substring(2);
                }
                else
                {
                    retMesg = "[积分支付]失败：取交易ID失败。";
                }

                responseStr = MyUtil.GetErrorStr("-1", MyUtil.UnicodeToGB(retMesg));
                Global.log4.Error(retMesg);
                return MyUtil.UnicodeToGB(responseStr);
            }
            tranID = tranID.Substring(2);
            try
            {
                DrarenexConfig cfg = new DrarenexConfig();
                String url, ip, port;

                url = cfg.memberUrl;
                ip = url.Substring(0, url.IndexOf(":"));
                port = url.Substring(url.IndexOf(":") + 1);
                storeId = cfg.storeId == "" ? storeId : cfg.storeId;

                tranDate = MyUtil.GetCurrentDateTime1();
                
                // The header puts the POS license from config in the 18-character slot and the
                // card number in a 40-character slot. saleNo needs at least 18 characters for
                // Substring(11, 7).
                sendStrMD = string.Format("{0,-2}{1,-18}{2,-32}{3,-20}{4,-10}{5,-8}{6,-14}{7,-40}{8,-20}{9,-4}"
                    , "MD", cfg.GetPosLicense(posNo), tranID, storeId, posNo, saleNo.Substring(11, 7), tranDate,
                    cardNo, " " , MyUtil.GenerateNonceStr().Substring(0, 4));
                // integral is sent as the caller's raw text, so its number format is whatever the
                // caller passed.
                sendStrMD += string.Format("{0,-4}{1,-13}", "0002", integral);

                DBOperationCard dao = new DBOperationCard();

                string strSql = string.Format("insert into tc_tranid( billno , cardno , tranid , trandate, flag, dcreatetime ) values('{0}','{1}','{2}','{3}', 0, getdate() )"
                        , SqlQuote(saleNo), SqlQuote(cardNo), SqlQuote(tranID), SqlQuote(tranDate));
                List<String> sqlList = new List<string>();
                sqlList.Add(strSql);
                dao.ExecuteSqlWithTran(sqlList); //操作数据库失败会抛出异常 防止前方交易无法还原 调用提前获取交易ID的操作
                dao.Dispose();

                Global.log4.Debug("[积分支付]请求报文:" + sendStrMD);

                byte[] result = SockHelper.TcSocketrequest(ip, port, Encoding.UTF8.GetBytes(sendStrMD));
                Global.log4.Debug("[积分支付]返回报文:" + Encoding.GetEncoding("gb2312").GetString(result));
            

                // Here only exactly 111 bytes is treated as an error reply.
                if (result.Length == 111)
                {
                    DrarenexStruct.ErrorResponse err = new DrarenexStruct.ErrorResponse("");
                    err.BytesToStruct(result);
                    responseStr = MyUtil.GetErrorStr("-1", "[积分支付]错误：" + MyUtil.UnicodeToGB(err.ErrMes));
                    Global.log4.Error("[积分支付]错误：" + MyUtil.UnicodeToGB(err.ErrMes));
                    return MyUtil.UnicodeToGB(responseStr);
                }

                Global.log4.Debug("[积分支付]返回报文:" + Encoding.GetEncoding("gb2312").GetString(result));

                responseStr = Encoding.UTF8.GetString(result);
                // The reply is read as UTF-8 and the character at index 6 must be "0"; a reply
                // shorter than seven characters makes Substring throw into the catch.
                if (responseStr.Substring(6, 1).CompareTo("0") != 0)
                {
                    responseStr = MyUtil.GetErrorStr("-1", "积分支付操作失败");
                    return MyUtil.UnicodeToGB(responseStr);
                }

                JArray jsData = new JArray();

                JObject joJson = new JObject();
                joJson["code"] = "0";

                jsData.Add(joJson);

                responseStr = MyUtil.SetResultJoson("0", "", jsData);
            }
            catch (Exception exp)
            {
                responseStr = MyUtil.GetErrorStr("10", exp.Message);
                Global.log4.Error("[积分支付]--返回结果:" + MyUtil.UnicodeToGB(responseStr.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            return responseStr;
        }

        /// <summary>
        /// Reverses the latest recorded transaction for saleNo and then marks it reversed. It has
        /// no try block, so database, socket and Substring exceptions reach the caller.
        /// </summary>
        public String MemberPointReversal(string cardNo, string storeId, string saleAmount, string integral
            , string saleNo, string operUser, string posNo, string correctFlag)
        {
            DBOperationCard dao = new DBOperationCard();
            // top 1 with order by nid desc picks the most recently inserted row when a bill has
            // several.
            string strSqlQuery = string.Format("select top 1 nid, billno , cardno , tranid , trandate, flag from tc_tranid where billno = '{0}' order by nid desc", SqlQuote(saleNo));
            DataRow dr = dao.GetDataRow(strSqlQuery);
            dao.Dispose();
            // Both a missing row and an already reversed row return the plain success result, so
            // repeating the call returns success without a second send.
            if (dr == null || dr["flag"].ToString() == "1")
            {
                if (dr == null)
                {
                    Global.log4.Debug("[数据冲正]：无数据需冲正");
                }
                else
                {
                    Global.log4.Debug("[数据冲正]：已经冲正，无需冲正");
                }
                return MyUtil.SetResultJoson();
            }
            DrarenexConfig cfg = new DrarenexConfig();
            string url, ip, port;

            url = cfg.memberUrl;
            ip = url.Substring(0, url.IndexOf(":"));
            port = url.Substring(url.IndexOf(":") + 1);
            storeId = cfg.storeId == "" ? storeId : cfg.storeId;

            string nid = dr["nid"].ToString();
            string tranID = dr["tranid"].ToString();
            string tranDate = dr["trandate"].ToString();
            string sendStrMR = "";
            // An empty saleAmount selects reversal kind "1"; any other value selects "2", whose
            // bill field appends the character at index 17 of saleNo, so saleNo needs at least 18
            // characters in both branches.
            if (saleAmount == "") //积分支付冲正
            {
                sendStrMR = string.Format("{0,-2}{1,-18}{2,1}{3,-32}{4,-20}{5,-10}{6,-8}{7,-14}{8,-4}"
                    , "MR", cfg.GetPosLicense(posNo), "1", tranID, storeId, posNo, saleNo.Substring(11, 7), tranDate, MyUtil.GenerateNonceStr().Substring(0, 4));
            }
            else
            {
                sendStrMR = string.Format("{0,-2}{1,-18}{2,1}{3,-32}{4,-20}{5,-10}{6,-8}{7,-14}{8,-4}"
                , "MR", cfg.GetPosLicense(posNo), "2", tranID, storeId, posNo, saleNo.Substring(11, 7) + saleNo.Substring(17, 1), tranDate, MyUtil.GenerateNonceStr().Substring(0, 4));
            }
            Global.log4.Debug("[数据冲正]请求报文:" + sendStrMR);
            byte[] result = SockHelper.TcSocketrequest(ip, port, Encoding.UTF8.GetBytes(sendStrMR));
            Global.log4.Debug("[数据冲正]返回报文:" + Encoding.GetEncoding("gb2312").GetString(result));
            // Any reply length other than 111 counts as success, and the reply content is not
            // inspected.
            if (result.Length == 111)
            {
                DrarenexStruct.ErrorResponse err = new DrarenexStruct.ErrorResponse("");
                err.BytesToStruct(result);
                string retMesg = MyUtil.GetErrorStr("-1", "[数据冲正]错误：" + MyUtil.UnicodeToGB(err.ErrMes));
                Global.log4.Error("[数据冲正]错误：" + MyUtil.UnicodeToGB(err.ErrMes));
                return MyUtil.UnicodeToGB(retMesg);
            }

            // nid comes from the row read above and is written into the SQL unquoted; setting flag
            // 1 makes later calls for this bill stop at the check above.
            string strSql = string.Format("update tc_tranid set flag = 1 where nid = {0}", nid);
            DBOperationCard daoUpdate = new DBOperationCard();
            daoUpdate.ExecuteSqlWithTran(strSql);
            daoUpdate.Dispose();

            return MyUtil.SetResultJoson();
            
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string SqlQuote(string value)
        {
            // Doubles each single quote so the value fits inside a '...' SQL literal, for example
            // a'b becomes a''b; null stays null, which string.Format writes as empty.
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// 将数值字符串转换为SQL数值文本
        /// </summary>
        private static string SqlNumber(string value)
        {
            // NumberStyles.Number with the invariant culture accepts a sign, a period as decimal
            // point and commas as group separators, so " 1,234.50 " gives "1234.50" because
            // decimal keeps its scale; null or blank input throws FormatException.
            decimal number = decimal.Parse((value ?? "").Trim(), NumberStyles.Number, CultureInfo.InvariantCulture);
            return number.ToString(CultureInfo.InvariantCulture);
        }
    }
}
