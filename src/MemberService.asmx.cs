/*
 * Serves card and coupon operations over HTTP by reading a JSON request body, choosing a card
 * back-end from its channel value, and writing that back-end's JSON reply straight into the
 * response. Every method except GetVersion reads the whole request stream as UTF-8. It then either
 * looks up flat fields through MyData, filling defaults for optional ones, or parses a JObject and
 * forwards its itemList block as raw JSON text. Required fields are checked in a fixed order, and
 * the method returns at the first one that is missing. The channel is compared case-insensitively
 * against obbevan, allaBex and drarenex, and each method supports only the channels it has
 * branches for. Every exit path ends in the same finally steps: time the call, set the JSON
 * content type and no-cache, write sRet through MyUtil.UnicodeToGB, then flush and end the
 * response.
 */
using System;
using System.Web;
using System.Web.Script.Services;
using System.Web.Services;
using System.IO;
using System.Text;
using System.Data;
using Microsoft.Win32;
using log4net;
using Newtonsoft.Json.Linq;

namespace ZenriVel
{
    /// <summary>
    /// 会员服务
    /// </summary>
    [WebService(Namespace = "MemberCard")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [ScriptService]
    public class MemberService : System.Web.Services.WebService
    {
        /// <summary>
        /// 接口版本信息
        /// </summary>
        /// <returns></returns>
        /// <remarks></remarks>
        [WebMethod(Description = "会员服务版本信息")]
        public void GetVersion()
        {
            // Starts empty. The try or the catch always replaces it before the finally block
            // writes it out.
            string sRet = "";

            try
            {
                Global.log4.Debug("[会员服务版本信息]入口。");
                
                // The record is built by plain string concatenation with no escaping. If
                // Global.webVersion contains a double quote or a backslash, JObject.Parse below
                // throws and the reply becomes a -1 error instead of the version.
                string strRecord = "[{\"Version\":\"" + Global.webVersion + "\"}]";
                // With a version value V, once braces are added below this text reads
                // {"code":"0","message":"","data":[{"Version":"V"}]}, which is a complete envelope
                // on its own.
                sRet = string.Format("\"code\":\"0\",\"message\":\"\",\"data\":{0}", strRecord);

                sRet = "{" + sRet + "}";
                
                JArray jData = new JArray();
                // Parsing the hand-built text turns it into a JObject so it can be nested as a
                // token. Without this step it would be nested as a quoted string.
                JObject jRec = JObject.Parse(sRet);
                // jData therefore holds a single element, that whole inner envelope. The version
                // ends up one level below whatever SetResultJoson wraps around jData with code 0.
                jData.Add(jRec);

                sRet = MyUtil.SetResultJoson("0", "", jData);
                
                // Line breaks are stripped only from the logged copy, so the log entry stays on
                // one line. The response keeps sRet as it is.
                Global.log4.Debug("[会员服务版本信息]结果:" + sRet.Replace("\n", "").Replace("\r", ""));
            }
            catch (Exception e)
            {
                // Any failure here, including a parse error caused by the version text, replaces
                // the reply with code -1 and the exception message.
                sRet = MyUtil.GetErrorStr("-1", e.Message);
                // The logged copy has its line breaks removed and every percent sign doubled. The
                // response written in finally uses sRet without that doubling.
                Global.log4.Error("[会员服务版本信息]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            finally
            {
                //输出
                HttpContext.Current.Response.ContentType = "application/json; charset=utf-8";
                // no-cache tells browsers and proxies to revalidate instead of reusing a stored
                // copy, so each call sees the current reply.
                HttpContext.Current.Response.CacheControl = "no-cache";
                // The reply is written by hand, which is why the method returns void and the ASMX
                // framework adds no wrapper of its own. The text passes through MyUtil.UnicodeToGB
                // first.
                HttpContext.Current.Response.Write(MyUtil.UnicodeToGB(sRet));

                HttpContext.Current.Response.Flush();
                // End stops the request right after the flush by raising a ThreadAbortException
                // internally. Because it runs in finally, after the catch blocks, that exception
                // is never turned into a -1 reply.
                HttpContext.Current.Response.End();
            }
        }

        // 会员资料查询
        /// <summary>
        /// 会员资料查询
        /// </summary>
        /// <remarks></remarks>
        [WebMethod(Description = "会员资料查询")]
        public void MemberInfoQuery()
        {
            string sRet;
            MyData mydIn;
            string sInPara;         //会员查询参数
            string sInType;         //会员查询参数类型
            string sStoreId;        //店铺编码
            string sPosNo;          //收银机
            string sChanel;         //渠道编码
            string strServerContent;
            

            // Taken before the body is read, so the duration checked in finally includes reading
            // and parsing the request as well as the back-end call.
            DateTime dtBegin = DateTime.Now;

            //系统异常
            sRet = MyUtil.GetErrorStr("SYSTEM_ERROR", "系统异常:" + "[会员资料查询]");

            // sRet already holds a SYSTEM_ERROR body. Any path that leaves this block without
            // assigning a new value still produces a JSON error when finally writes it.
            try
            {
                // The method has no parameters. Its input is the raw request body, which is
                // expected to be a JSON document and is decoded as UTF-8.
                Stream s = HttpContext.Current.Request.InputStream;
                byte[] b = new byte[s.Length];
                // Rewinding matters because the input stream may already have been read earlier in
                // the request pipeline. Reading from the current position could then return
                // nothing.
                s.Position = 0;   //设置流的起始位置
                s.Read(b, 0, (int)s.Length);
                strServerContent = Encoding.UTF8.GetString(b);


                //记录日志
                Global.log4.Debug("[会员资料查询]入参:" + strServerContent);

                //读取参数
                mydIn = new MyData();
                // From here on, IsSet checks whether a key is present. A present key whose value
                // is an empty string is treated the same as a missing key.
                mydIn.FromJsonStr(strServerContent);

                //取出请求参数值
                if (!mydIn.IsSet("inPara") || mydIn.GetValue("inPara").ToString() == "")
                {
                    //检查查询参数是否为空
                    sRet = MyUtil.GetErrorStr("-1", "参数错误，inPara(查询参数)不允许为空。 ");
                    // This return still runs finally, which writes the -1 error set just above.
                    // Nothing is logged for this failure apart from the input.
                    return;
                }
                else
                {
                    sInPara = mydIn.GetValue("inPara").ToString();
                }

                //InType不是必需的
                if (!mydIn.IsSet("inType") || mydIn.GetValue("inType").ToString() == "")
                {
                    // An empty inType is accepted for now. Whether it is allowed is decided once
                    // the channel is known.
                    sInType = "";
                }
                else
                {
                    sInType = mydIn.GetValue("inType").ToString();
                }

                //storeId不是必需的
                if (!mydIn.IsSet("storeId") || mydIn.GetValue("storeId").ToString() == "")
                {
                    sStoreId = "";
                }
                else
                {
                    // storeId and posNo stay empty when absent, and only the drarenex branch
                    // forwards them.
                    sStoreId = mydIn.GetValue("storeId").ToString();
                }

                //POSNO不是必需的
                if (!mydIn.IsSet("posNo") || mydIn.GetValue("posNo").ToString() == "")
                {
                    sPosNo = "";
                }
                else
                {
                    sPosNo = mydIn.GetValue("posNo").ToString();
                }

                //取出请求参数值， 可选的
                if (!mydIn.IsSet("channel") || mydIn.GetValue("channel").ToString() == "")
                {
                    // A missing or empty channel defaults to obbevan, the one channel that works
                    // without inType.
                    sChanel = "obbevan";
                }
                else
                {
                    sChanel = mydIn.GetValue("channel").ToString();
                }

                //sInType为空而且渠道非uxun时需要返回错误
                if (sInType.Equals("") && !sChanel.Equals("obbevan", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: the body {"inPara":"A"} gives channel obbevan and an empty inType,
                    // which passes. The body {"inPara":"A","channel":"drarenex"} stops here with
                    // -1. The channel test ignores case, so OBBEVAN also passes without inType.
                    sRet = MyUtil.GetErrorStr("-1", "参数错误，inType(参数类型)不允许为空。 ");
                    return;
                }

                // string.Compare with ignoreCase true means allabex, AllaBex and ALLABEX all
                // select the same branch. The casing of each literal in these tests makes no
                // difference.
                if (string.Compare(sChanel, "obbevan", true) == 0)
                {
                    //调用会员接口
                    WebCardApiObbevan clsWCard = new WebCardApiObbevan();

                    // The obbevan client receives only inPara. inType, storeId and posNo are read
                    // but dropped on this branch.
                    sRet = clsWCard.MemberInfoQuery(sInPara);
                }
                else if (string.Compare(sChanel, "allaBex", true) == 0)
                {
                    //调用会员接口
                    WebCardApiAllaBex clsWCard = new WebCardApiAllaBex();

                    // allaBex receives inPara and inType. Here inType is never empty, because of
                    // the check above.
                    sRet = clsWCard.MemberInfoQuery(sInPara, sInType);
                }
                else if (string.Compare(sChanel, "drarenex", true) == 0)
                {
                    //调用会员接口
                    WebCardApiDrareNex clsWCard = new WebCardApiDrareNex();

                    // drarenex is the only branch that uses storeId and posNo, and it passes empty
                    // strings when they were absent from the body.
                    sRet = clsWCard.MemberInfoQuery(sInPara, sInType, sStoreId, sPosNo);
                }
                else
                {
                    // An unsupported channel yields code -2. This keeps it apart from the -1 used
                    // for missing fields and caught exceptions.
                    sRet = MyUtil.GetErrorStr("-2", "系统不支持渠道[" + sChanel + "]");
                }


                // Reached only when the method falls through to the end. Validation returns skip
                // this log line, although finally still writes their reply.
                Global.log4.Debug("[会员资料查询]返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "")));
            }
            catch (MyException clsE)
            {
                // MyException gets its own clause but is handled exactly like any other exception:
                // code -1 with its message, logged at Error level.
                sRet = MyUtil.GetErrorStr("-1", clsE.Message);
                Global.log4.Error("[会员资料查询]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            catch (Exception e)
            {
                sRet = MyUtil.GetErrorStr("-1", e.Message);
                Global.log4.Error("[会员资料查询]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            finally
            {
                DateTime dtEnd = DateTime.Now;

                int mSec = MyUtil.DateTimeSpan(dtBegin, dtEnd);
                // If the value returned by DateTimeSpan exceeds 5000, a warning text is logged. It
                // is logged at Debug level, so it appears only when Debug output is enabled for
                // Global.log4.
                if (mSec > 5000)
                {
                    Global.log4.Debug("警告[会员查询]接口耗时:" + mSec);
                }

                //输出
                HttpContext.Current.Response.ContentType = "application/json; charset=utf-8";
                HttpContext.Current.Response.CacheControl = "no-cache";
                // Runs on every exit, whether normal completion, a return after a failed check, or
                // a caught exception. Each of those paths has set sRet before reaching this point.
                HttpContext.Current.Response.Write(MyUtil.UnicodeToGB(sRet));

                HttpContext.Current.Response.Flush();
                HttpContext.Current.Response.End();
            }
        }


        // 会员积分增加
        /// <summary>
        /// 会员积分增加
        /// </summary>
        /// <remarks></remarks>
        [WebMethod(Description = "会员积分增加")]
        public void MemberPointAdd()
        {
            string sRet;            //返回JSON
            MyData mydIn;           //积分查询对象类型
            
            string sCardNo;         //会员卡号
            string sChannel;        //渠道号
            string sIntegral;       //积分值
            string sStoreId;        //储值参数
            string sTradeNo;        //交易流水
            string sOperUser;       //操作人员
            string sPosNo;          //收银机号
            string sCardBillNo;     //单据流水
            string sCorrectFlag;    //冲正标识
            string sUseType;        //卡用途类别
            string sTradeAmt;
            string strServerContent;
            
            

            // Timing starts here and covers body reading, validation and the back-end call, all of
            // which finally reports on.
            DateTime dtBegin = DateTime.Now;

            //系统异常
            sRet = MyUtil.GetErrorStr("SYSTEM_ERROR", "系统异常:" + "[会员积分增加]");

            // This method has only a general Exception handler. A MyException raised inside still
            // becomes code -1 with its message, the same as in methods that catch it separately.
            try
            {
                Stream s = HttpContext.Current.Request.InputStream;
                byte[] b = new byte[s.Length];
                // The position is reset so the full body is read even if something earlier in the
                // pipeline already read the stream.
                s.Position = 0;   //设置流的起始位置
                s.Read(b, 0, (int)s.Length);
                strServerContent = Encoding.UTF8.GetString(b);


                //记录日志
                Global.log4.Debug("[会员积分增加]入参:" + strServerContent.Replace("\n", "").Replace("\r", ""));

                //读取参数
                mydIn = new MyData();
                // Required fields are checked in the order cardNo, channel, integral. The first
                // one missing or empty decides the error text, and the later ones are not
                // examined.
                mydIn.FromJsonStr(strServerContent);

                if (!mydIn.IsSet("cardNo") || mydIn.GetValue("cardNo").ToString() == "")
                {
                    //检查查询卡号是否为空
                    sRet = MyUtil.GetErrorStr("-1", "参数错误，cardNo(会员卡号)不允许为空。 ");
                    // Here each validation failure is logged at Debug before returning. finally
                    // then writes this same -1 reply.
                    Global.log4.Debug("[会员积分增加]返回结果:" + MyUtil.UnicodeToGB(sRet));
                    return;
                }
                else
                {
                    sCardNo = mydIn.GetValue("cardNo").ToString();
                }

                if (!mydIn.IsSet("channel") || mydIn.GetValue("channel").ToString() == "")
                {
                    //检查查询参数是否为空
                    sRet = MyUtil.GetErrorStr("-1", "参数错误，channel(渠道号)不允许为空。 ");
                    Global.log4.Debug("[会员积分增加]返回结果:" + MyUtil.UnicodeToGB(sRet));
                    return;
                }
                else
                {
                    // Unlike the query methods, there is no default channel here. A body without
                    // channel is rejected before any back-end is chosen.
                    sChannel = mydIn.GetValue("channel").ToString();
                }

                if (!mydIn.IsSet("integral") || mydIn.GetValue("integral").ToString() == "")
                {
                    //检查查询参数是否为空
                    sRet = MyUtil.GetErrorStr("-1", "参数错误，Integral(积分值)不允许为空。 ");
                    Global.log4.Debug("[会员积分增加]返回结果:" + MyUtil.UnicodeToGB(sRet));
                    return;
                }
                else
                {
                    // integral is kept as the raw string. No numeric parse or range check is done
                    // here, so a value such as abc reaches the back-end unchanged.
                    sIntegral = mydIn.GetValue("integral").ToString();
                }

                //POSNO
                if (!mydIn.IsSet("posNo") || mydIn.GetValue("posNo").ToString() == "")
                {
                    // Optional fields fall back to fixed defaults when missing or empty: posNo
                    // 011, storeId 001, correctFlag 0, useType 21 and operUser 99997. tradeNo,
                    // cardBillNo and saleAmount default to empty strings.
                    sPosNo = "011";
                }
                else
                {
                    sPosNo = mydIn.GetValue("posNo").ToString();
                }

                //TradeNo
                if (!mydIn.IsSet("tradeNo") || mydIn.GetValue("tradeNo").ToString() == "")
                {
                    sTradeNo = "";
                }
                else
                {
                    sTradeNo = mydIn.GetValue("tradeNo").ToString();
                }

                if (!mydIn.IsSet("storeId") || mydIn.GetValue("storeId").ToString() == "")
                {
                    //暂时不检查储值参数
                    sStoreId = "001";
                }
                else
                {
                    sStoreId = mydIn.GetValue("storeId").ToString();
                }

                if (!mydIn.IsSet("cardBillNo") || mydIn.GetValue("cardBillNo").ToString() == "")
                {
                    sCardBillNo = "";
                }
                else
                {
                    sCardBillNo = mydIn.GetValue("cardBillNo").ToString();
                }

                //参数可选
                if (!mydIn.IsSet("correctFlag") || mydIn.GetValue("correctFlag").ToString() == "")
                {
                    // correctFlag stays text. Only the drarenex branch inspects it, and only for
                    // an exact match with 0.
                    sCorrectFlag = "0";
                }
                else
                {
                    sCorrectFlag = mydIn.GetValue("correctFlag").ToString();
                }

                //参数可选
                if (!mydIn.IsSet("useType") || mydIn.GetValue("useType").ToString() == "")
                {
                    sUseType = "21";
                }
                else
                {
                    sUseType = mydIn.GetValue("useType").ToString();
                }

                if (!mydIn.IsSet("operUser") || mydIn.GetValue("operUser").ToString() == "")
                {
                    sOperUser = "99997";
                }
                else
                {
                    sOperUser = mydIn.GetValue("operUser").ToString();
                }

                //tradeAmt
                if (!mydIn.IsSet("saleAmount") || mydIn.GetValue("saleAmount").ToString() == "")
                {
                    // saleAmount is stored as sTradeAmt. Whether it is empty is what steers
                    // drarenex between the sale-data path and the points-pay path.
                    sTradeAmt = "";
                }
                else
                {
                    sTradeAmt = mydIn.GetValue("saleAmount").ToString();
                }


                if (string.Compare(sChannel, "obbevan", true) == 0)
                {
                    //调用会员接口
                    WebCardApiObbevan clsWCard = new WebCardApiObbevan();

                    // obbevan gets the fullest set of fields, including useType, cardBillNo and
                    // correctFlag. All the arguments are strings, so swapping two of them still
                    // compiles. The order has to match the client signature by hand.
                    sRet = clsWCard.MemberPointAdd(sCardNo, sUseType, sStoreId, sIntegral, sTradeNo, sOperUser, sPosNo, sCardBillNo, sCorrectFlag);
                }
                else if (string.Compare(sChannel, "allabex", true) == 0)
                {
                    //调用会员接口
                    WebCardApiAllaBex clsWCard = new WebCardApiAllaBex();

                    // allabex receives only card, store, POS, trade number and points. useType,
                    // cardBillNo, correctFlag, operUser and saleAmount are not passed to it.
                    sRet = clsWCard.MemberPointAdd(sCardNo, sStoreId, sPosNo, sTradeNo, sIntegral);
                }
                else if (string.Compare(sChannel, "drarenex", true) == 0)
                {
                    //调用会员接口
                    WebCardApiDrareNex clsWCard = new WebCardApiDrareNex();

                    // There are four cases, chosen by saleAmount and correctFlag. saleAmount 100
                    // with flag 0 sends sale data. saleAmount 100 with flag 1 reverses. No
                    // saleAmount with flag 0 pays with points. No saleAmount with flag 1 reverses
                    // with an empty amount.
                    if (sTradeAmt != "")
                    {
                        // The comparison is exact and ordinal. Any flag other than the string 0,
                        // such as 00 or a padded value, takes the reversal path.
                        if (sCorrectFlag == "0")
                        {
                            sRet = clsWCard.MemeberSaleDataSend(sCardNo, sStoreId, sTradeAmt, sIntegral, sTradeNo, sOperUser, sPosNo, sCorrectFlag);
                        }
                        else
                        {
                            // The same reversal call as in the empty-amount branch, but here with
                            // the non-empty amount. So a reversal receives saleAmount whenever the
                            // caller supplied one.
                            sRet = clsWCard.MemberPointReversal(sCardNo, sStoreId, sTradeAmt, sIntegral, sTradeNo, sOperUser, sPosNo, sCorrectFlag);
                        }
                    }
                    else
                    {
                        if (sCorrectFlag == "0")
                        {
                            // Reached only when sTradeAmt is empty, so MemeberPointPay always
                            // receives an empty amount string on this path.
                            sRet = clsWCard.MemeberPointPay(sCardNo, sStoreId, sTradeAmt, sIntegral, sTradeNo, sOperUser, sPosNo, sCorrectFlag);
                        }
                        else
                        {
                            sRet = clsWCard.MemberPointReversal(sCardNo, sStoreId, sTradeAmt, sIntegral, sTradeNo, sOperUser, sPosNo, sCorrectFlag);
                        }
                    }
                }
                else
                {
                    // Channels other than obbevan, allabex and drarenex, compared
                    // case-insensitively, end here with code -2 and the channel text echoed back.
                    sRet = MyUtil.GetErrorStr("-2", "系统不支持渠道[" + sChannel + "]");
                }


                // Logged only after a back-end call or an unsupported-channel reply. Line breaks
                // are removed so each result is one log line.
                Global.log4.Debug("[会员积分增加]返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "")));
            }
            catch (Exception e)
            {
                // Catches every exception, including one from JSON parsing inside FromJsonStr and
                // any thrown by a client call, and turns it into code -1.
                sRet = MyUtil.GetErrorStr("-1", e.Message);
                Global.log4.Error("[会员积分增加]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            finally
            {
                DateTime dtEnd = DateTime.Now;

                int mSec = MyUtil.DateTimeSpan(dtBegin, dtEnd);
                // Same slow-call warning as in the other methods, still written at Debug level.
                if (mSec > 5000)
                {
                    Global.log4.Debug("警告[会员积分增加]接口耗时:" + mSec);
                }

                //输出
                HttpContext.Current.Response.ContentType = "application/json; charset=utf-8";
                HttpContext.Current.Response.CacheControl = "no-cache";
                // The reply written here is whichever value sRet last received: a validation
                // error, a back-end result, a -2, or an exception message.
                HttpContext.Current.Response.Write(MyUtil.UnicodeToGB(sRet));

                HttpContext.Current.Response.Flush();
                HttpContext.Current.Response.End();
            }
        }


        // 会员积分减少
        /// <summary>
        /// 会员积分减少
        /// </summary>
        /// <remarks></remarks>
        [WebMethod(Description = "会员积分减少")]
        public void MemberPointReduce()
        {
            string sRet;            //返回JSON
            MyData mydIn;           //积分查询对象类型

            string sCardNo;         //会员卡号
            string sChannel;        //渠道号
            string sIntegral;       //积分值
            string sStoreId;        //储值参数
            string sTradeNo;        //交易流水
            string sOperUser;       //操作人员
            string sPosNo;          //收银机号
            string sCardBillNo;     //单据流水
            string sCorrectFlag;    //冲正标识
            string sUseType;        //卡用途类别
            string sTradeAmt;
            string strServerContent;



            // Timing covers the whole request, as in MemberPointAdd.
            DateTime dtBegin = DateTime.Now;

            //系统异常
            sRet = MyUtil.GetErrorStr("SYSTEM_ERROR", "系统异常:" + "[会员积分减少]");

            try
            {
                Stream s = HttpContext.Current.Request.InputStream;
                byte[] b = new byte[s.Length];
                s.Position = 0;   //设置流的起始位置
                s.Read(b, 0, (int)s.Length);
                strServerContent = Encoding.UTF8.GetString(b);

                //记录日志
                Global.log4.Debug("[会员积分减少]入参:" + strServerContent.Replace("\n", "").Replace("\r", ""));

                //读取参数
                mydIn = new MyData();
                // Parses the same fields with the same defaults as MemberPointAdd. The differences
                // are the client methods called for obbevan and allabex, and that validation
                // failures are not logged here.
                mydIn.FromJsonStr(strServerContent);

                if (!mydIn.IsSet("cardNo") || mydIn.GetValue("cardNo").ToString() == "")
                {
                    //检查查询卡号是否为空
                    sRet = MyUtil.GetErrorStr("-1", "参数错误，cardNo(会员卡号)不允许为空。 ");
                    // Returns without logging the failure. finally still writes the -1 reply built
                    // above.
                    return;
                }
                else
                {
                    sCardNo = mydIn.GetValue("cardNo").ToString();
                }

                if (!mydIn.IsSet("channel") || mydIn.GetValue("channel").ToString() == "")
                {
                    //检查查询参数是否为空
                    sRet = MyUtil.GetErrorStr("-1", "参数错误，channel(渠道号)不允许为空。 ");
                    // channel is required and has no default here, so an empty or absent channel
                    // stops the request before any client is created.
                    return;
                }
                else
                {
                    sChannel = mydIn.GetValue("channel").ToString();
                }

                if (!mydIn.IsSet("integral") || mydIn.GetValue("integral").ToString() == "")
                {
                    //检查查询参数是否为空
                    sRet = MyUtil.GetErrorStr("-1", "参数错误，Integral(积分值)不允许为空。 ");
                    return;
                }
                else
                {
                    // No sign or numeric check is made. The points value goes to the back-end
                    // exactly as the caller sent it.
                    sIntegral = mydIn.GetValue("integral").ToString();
                }

                if (!mydIn.IsSet("posNo") || mydIn.GetValue("posNo").ToString() == "")
                {
                    // Defaults match MemberPointAdd: posNo 011, storeId 001, correctFlag 0,
                    // useType 21, operUser 99997. The other optional fields default to empty.
                    sPosNo = "011";
                }
                else
                {
                    sPosNo = mydIn.GetValue("posNo").ToString();
                }

                if (!mydIn.IsSet("tradeNo") || mydIn.GetValue("tradeNo").ToString() == "")
                {
                    sTradeNo = "";
                }
                else
                {
                    sTradeNo = mydIn.GetValue("tradeNo").ToString();
                }

                if (!mydIn.IsSet("storeId") || mydIn.GetValue("storeId").ToString() == "")
                {
                    //暂时不检查储值参数
                    sStoreId = "001";
                }
                else
                {
                    sStoreId = mydIn.GetValue("storeId").ToString();
                }

                if (!mydIn.IsSet("cardBillNo") || mydIn.GetValue("cardBillNo").ToString() == "")
                {
                    sCardBillNo = "";
                }
                else
                {
                    sCardBillNo = mydIn.GetValue("cardBillNo").ToString();
                }

                if (!mydIn.IsSet("correctFlag") || mydIn.GetValue("correctFlag").ToString() == "")
                {
                    sCorrectFlag = "0";
                }
                else
                {
                    sCorrectFlag = mydIn.GetValue("correctFlag").ToString();
                }

                if (!mydIn.IsSet("useType") || mydIn.GetValue("useType").ToString() == "")
                {
                    sUseType = "21";
                }
                else
                {
                    sUseType = mydIn.GetValue("useType").ToString();
                }

                if (!mydIn.IsSet("operUser") || mydIn.GetValue("operUser").ToString() == "")
                {
                    sOperUser = "99997";
                }
                else
                {
                    sOperUser = mydIn.GetValue("operUser").ToString();
                }

                //tradeAmt
                if (!mydIn.IsSet("saleAmount") || mydIn.GetValue("saleAmount").ToString() == "")
                {
                    // An empty saleAmount is what later selects MemeberPointPay or
                    // MemberPointReversal for drarenex, depending on correctFlag.
                    sTradeAmt = "";
                }
                else
                {
                    sTradeAmt = mydIn.GetValue("saleAmount").ToString();
                }

                if (string.Compare(sChannel, "obbevan", true) == 0)
                {
                    //调用会员接口
                    WebCardApiObbevan clsWCard = new WebCardApiObbevan();

                    // Same argument list and order as the obbevan add call. Only the client method
                    // differs.
                    sRet = clsWCard.MemberPointReduce(sCardNo, sUseType, sStoreId, sIntegral, sTradeNo, sOperUser, sPosNo, sCardBillNo, sCorrectFlag);
                }
                else if (string.Compare(sChannel, "allabex", true) == 0)
                {
                    //调用会员接口
                    WebCardApiAllaBex clsWCard = new WebCardApiAllaBex();

                    // allabex again receives just card, store, POS, trade number and points.
                    sRet = clsWCard.MemberPointReduce(sCardNo, sStoreId, sPosNo, sTradeNo, sIntegral);
                }
                else if (string.Compare(sChannel, "drarenex", true) == 0)
                {
                    //调用会员接口
                    WebCardApiDrareNex clsWCard = new WebCardApiDrareNex();

                    // This is the same four-way choice with the same arguments as in
                    // MemberPointAdd. For drarenex, an add request and a reduce request with
                    // identical bodies make the same client call.
                    if (sTradeAmt != "")
                    {
                        // The flag must equal the string 0 exactly to take the non-reversal path.
                        if (sCorrectFlag == "0")
                        {
                            sRet = clsWCard.MemeberSaleDataSend(sCardNo, sStoreId, sTradeAmt, sIntegral, sTradeNo, sOperUser, sPosNo, sCorrectFlag);
                        }
                        else
                        {
                            sRet = clsWCard.MemberPointReversal(sCardNo, sStoreId, sTradeAmt, sIntegral, sTradeNo, sOperUser, sPosNo, sCorrectFlag);
                        }
                    }
                    else
                    {
                        if (sCorrectFlag == "0")
                        {
                            sRet = clsWCard.MemeberPointPay(sCardNo, sStoreId, sTradeAmt, sIntegral, sTradeNo, sOperUser, sPosNo, sCorrectFlag);
                        }
                        else
                        {
                            sRet = clsWCard.MemberPointReversal(sCardNo, sStoreId, sTradeAmt, sIntegral, sTradeNo, sOperUser, sPosNo, sCorrectFlag);
                        }
                    }
                }
                else
                {
                    // Any other channel gets code -2, as in the add method.
                    sRet = MyUtil.GetErrorStr("-2", "系统不支持渠道[" + sChannel + "]");
                }


                // Only runs after a client call or the -2 branch. Early validation returns leave
                // no result log here.
                Global.log4.Debug("[会员积分减少]返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "")));
            }
            catch (Exception e)
            {
                // Any exception, including JSON errors from FromJsonStr, becomes code -1 carrying
                // the exception message.
                sRet = MyUtil.GetErrorStr("-1", e.Message);
                Global.log4.Error("[会员积分减少]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            finally
            {
                DateTime dtEnd = DateTime.Now;

                int mSec = MyUtil.DateTimeSpan(dtBegin, dtEnd);
                if (mSec > 5000)
                {
                    Global.log4.Debug("警告[会员积分减少]接口耗时:" + mSec);
                }

                //输出
                HttpContext.Current.Response.ContentType = "application/json; charset=utf-8";
                HttpContext.Current.Response.CacheControl = "no-cache";
                HttpContext.Current.Response.Write(MyUtil.UnicodeToGB(sRet));

                HttpContext.Current.Response.Flush();
                HttpContext.Current.Response.End();
            }
        }

        // 会员储值查询
        /// <summary>
        /// 会员储值查询
        /// </summary>
        /// <remarks></remarks>
        [WebMethod(Description = "会员储值查询")]
        public void MemberStoreQuery()
        {
            string sRet;
            MyData mydIn;
            string sInPara;         //会员查询参数
            string sInType;         //会员查询参数类型
            string sChanel;         //渠道编码
            string strServerContent;

            // Timing starts before the body is read.
            DateTime dtBegin = DateTime.Now;

            //系统异常
            sRet = MyUtil.GetErrorStr("SYSTEM_ERROR", "系统异常:" + "[会员储值查询]");

            try
            {
                // Reads the whole body as UTF-8 JSON after the rewind below.
                Stream s = HttpContext.Current.Request.InputStream;
                byte[] b = new byte[s.Length];
                s.Position = 0;   //设置流的起始位置
                s.Read(b, 0, (int)s.Length);
                strServerContent = Encoding.UTF8.GetString(b);


                //记录日志
                Global.log4.Debug("[会员储值查询]入参:" + strServerContent);

                //读取参数
                mydIn = new MyData();
                // MyData lookups below treat an empty value the same as a missing key.
                mydIn.FromJsonStr(strServerContent);

                //取出请求参数值
                if (!mydIn.IsSet("inPara") || mydIn.GetValue("inPara").ToString() == "")
                {
                    //检查查询参数是否为空
                    sRet = MyUtil.GetErrorStr("-1", "参数错误，inPara(查询参数)不允许为空。 ");
                    return;
                }
                else
                {
                    sInPara = mydIn.GetValue("inPara").ToString();
                }

                //InType不是必需的
                if (!mydIn.IsSet("inType") || mydIn.GetValue("inType").ToString() == "")
                {
                    // An empty inType is allowed only for obbevan, which is checked once the
                    // channel has been resolved.
                    sInType = "";
                }
                else
                {
                    sInType = mydIn.GetValue("inType").ToString();
                }

                //取出请求参数值， 可选的
                if (!mydIn.IsSet("channel") || mydIn.GetValue("channel").ToString() == "")
                {
                    // Defaults to obbevan when channel is absent or empty, as in MemberInfoQuery.
                    sChanel = "obbevan";
                }
                else
                {
                    sChanel = mydIn.GetValue("channel").ToString();
                }

                //sInType为空而且渠道非uxun时需要返回错误
                if (sInType.Equals("") && !sChanel.Equals("obbevan", StringComparison.OrdinalIgnoreCase))
                {
                    //检查查询渠道是否为空或者非uxun
                    sRet = MyUtil.GetErrorStr("-1", "参数错误，inType(参数类型)不允许为空。 ");
                    // Same rule as in MemberInfoQuery: an empty inType is accepted only when the
                    // channel, compared without regard to case, is obbevan.
                    return;
                }

                if (string.Compare(sChanel, "obbevan", true) == 0)
                {
                    //调用会员接口
                    WebCardApiObbevan clsWCard = new WebCardApiObbevan();

                    // The obbevan client gets only inPara. inType is not used on this branch.
                    sRet = clsWCard.MemberStoreQuery(sInPara);
                }
                else if (string.Compare(sChanel, "allaBex", true) == 0)
                {
                    //调用会员接口
                    WebCardApiAllaBex clsWCard = new WebCardApiAllaBex();

                    // allaBex gets inPara and inType. drarenex has no branch in this method, so a
                    // drarenex request with an inType passes the check above and then gets -2.
                    sRet = clsWCard.MemberStoreQuery(sInPara, sInType);
                }
                else
                {
                    // Unsupported channel: code -2 with the channel name echoed.
                    sRet = MyUtil.GetErrorStr("-2", "系统不支持渠道[" + sChanel + "]");
                }


                // Success and -2 replies are logged with line breaks stripped. Validation returns
                // are not logged here.
                Global.log4.Debug("[会员储值查询]返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "")));
            }
            catch (MyException clsE)
            {
                // MyException and general exceptions produce the same -1 reply.
                sRet = MyUtil.GetErrorStr("-1", clsE.Message);
                Global.log4.Error("[会员储值查询]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            catch (Exception e)
            {
                sRet = MyUtil.GetErrorStr("-1", e.Message);
                Global.log4.Error("[会员储值查询]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            finally
            { 
                DateTime dtEnd = DateTime.Now;

                int mSec = MyUtil.DateTimeSpan(dtBegin, dtEnd);
                if (mSec > 5000)
                {
                    Global.log4.Debug("警告[会员储值查询]接口耗时:" + mSec);
                }

                //输出
                HttpContext.Current.Response.ContentType = "application/json; charset=utf-8";
                HttpContext.Current.Response.CacheControl = "no-cache";
                HttpContext.Current.Response.Write(MyUtil.UnicodeToGB(sRet));

                HttpContext.Current.Response.Flush();
                HttpContext.Current.Response.End();
            }
        }

        // 会员储值退款
        /// <summary>
        /// 会员储值退款
        /// </summary>
        /// <remarks></remarks>
        [WebMethod(Description = "会员储值退款")]
        public void MemberStoreRefund()
        {
            string sRet;            //返回JSON
            string sItemList;
            string strServerContent;
            JObject jobDePara;
            string sChannel;


            // Timing covers parsing, validation and the back-end call.
            DateTime dtBegin = DateTime.Now;

            //系统异常
            sRet = MyUtil.GetErrorStr("SYSTEM_ERROR", "系统异常:" + "[会员储值退款]");

            try
            {
                Stream s = HttpContext.Current.Request.InputStream;
                byte[] b = new byte[s.Length];
                s.Position = 0;   //设置流的起始位置
                s.Read(b, 0, (int)s.Length);
                // The body is decoded as UTF-8 and then parsed as a JObject. Malformed JSON, or a
                // top level that is not an object, makes Parse throw and the catch reply -1.
                strServerContent = Encoding.UTF8.GetString(b);


                //记录日志
                Global.log4.Debug("[会员储值退款]入参:" + strServerContent);

                //读取参数
                //用JSon格式化出入参

                jobDePara = JObject.Parse(strServerContent);

                // itemList is read before channel is checked. If it is missing, the JObject
                // indexer yields null, ToString throws a NullReferenceException, and the reply is
                // -1 with that message rather than a field error. An object or array itemList
                // becomes indented JSON text.
                sItemList = jobDePara["itemList"].ToString();

                //处理参数Channel
                if (!MyUtil.CheckJsonKey(jobDePara, "channel"))
                {
                    // CheckJsonKey decides the missing-channel case. No default channel is applied
                    // in the JObject-based methods.
                    sRet = MyUtil.GetErrorStr("-1", "参数错误，channel(渠道号)不允许为空。 ");
                    return;
                }
                else
                {
                    // ToString on a string token returns its bare value without quotes, so the
                    // comparisons below see obbevan rather than "obbevan".
                    sChannel = jobDePara["channel"].ToString();
                }


                if (string.Compare(sChannel, "obbevan", true) == 0)
                {
                    //调用会员接口
                    WebCardApiObbevan clsWCard = new WebCardApiObbevan();

                    // Only the itemList JSON is forwarded. Other top-level fields apart from
                    // channel are not passed to either client.
                    sRet = clsWCard.MemberStoreRefund(sItemList);
                }
                else if (string.Compare(sChannel, "allabex", true) == 0)
                {
                    //调用会员接口
                    WebCardApiAllaBex clsWCard = new WebCardApiAllaBex();

                    // allabex is matched case-insensitively like the other channel tests, and
                    // receives the same itemList text.
                    sRet = clsWCard.MemberStoreRefund(sItemList);
                }
                else
                {
                    // Any other channel gets code -2.
                    sRet = MyUtil.GetErrorStr("-2", "系统不支持渠道[" + sChannel + "]");
                }

                // Logged after the client call or the -2 reply, with line breaks stripped.
                Global.log4.Debug("[会员储值退款]调用返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "")));
            }
            catch (MyException clsE)
            {
                // Both exception clauses produce the same -1 reply.
                sRet = MyUtil.GetErrorStr("-1", clsE.Message);
                Global.log4.Error("[会员储值退款]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            catch (Exception e)
            {
                sRet = MyUtil.GetErrorStr("-1", e.Message);
                Global.log4.Error("[会员储值退款]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            finally
            {
                DateTime dtEnd = DateTime.Now;

                int mSec = MyUtil.DateTimeSpan(dtBegin, dtEnd);
                if (mSec > 5000)
                {
                    Global.log4.Debug("警告[会员储值退款]接口耗时:" + mSec);
                }

                //输出
                HttpContext.Current.Response.ContentType = "application/json; charset=utf-8";
                HttpContext.Current.Response.CacheControl = "no-cache";
                HttpContext.Current.Response.Write(MyUtil.UnicodeToGB(sRet));

                HttpContext.Current.Response.Flush();
                HttpContext.Current.Response.End();
            }
        }

        // 会员储值消费
        /// <summary>
        /// 会员储值消费
        /// </summary>
        /// <remarks></remarks>
        [WebMethod(Description = "会员储值消费")]
        public void MemberStorePay()
        {
            string sRet;            //返回JSON
            string sItemList;
            string strServerContent;
            JObject jobDePara;
            string sChannel;


            // Timing starts before reading the body.
            DateTime dtBegin = DateTime.Now;

            //系统异常
            sRet = MyUtil.GetErrorStr("SYSTEM_ERROR", "系统异常:" + "[会员储值消费]");

            try
            {
                Stream s = HttpContext.Current.Request.InputStream;
                byte[] b = new byte[s.Length];
                s.Position = 0;   //设置流的起始位置
                s.Read(b, 0, (int)s.Length);
                // Decoded as UTF-8 for the JObject parse below. Invalid JSON leads to a -1 reply
                // from the catch.
                strServerContent = Encoding.UTF8.GetString(b);


                //记录日志
                Global.log4.Debug("[会员储值消费]入参:" + strServerContent);

                //读取参数
                //用JSon格式化出入参

                jobDePara = JObject.Parse(strServerContent);

                // Read before the channel check, so a body without itemList fails with an
                // exception message instead of a field error.
                sItemList = jobDePara["itemList"].ToString();

                //处理参数Channel
                if (!MyUtil.CheckJsonKey(jobDePara, "channel"))
                {
                    sRet = MyUtil.GetErrorStr("-1", "参数错误，channel(渠道号)不允许为空。 ");
                    return;
                }
                else
                {
                    // The bare string value of channel, without quotes, is used for the
                    // case-insensitive comparisons.
                    sChannel = jobDePara["channel"].ToString();
                }

                if (string.Compare(sChannel, "obbevan", true) == 0)
                {
                    //调用会员接口
                    WebCardApiObbevan clsWCard = new WebCardApiObbevan();

                    // Result logging happens inside each branch here, not once after the if chain.
                    sRet = clsWCard.MemberStorePay(sItemList);
                    Global.log4.Debug("[会员储值消费]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "")));
                }
                else if (string.Compare(sChannel, "allaBex", true) == 0)
                {
                    //调用会员接口
                    WebCardApiAllaBex clsWCard = new WebCardApiAllaBex();

                    // allaBex gets the same itemList text as obbevan.
                    sRet = clsWCard.MemberStorePay(sItemList);
                    Global.log4.Debug("[会员储值消费]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "")));
                }
                else
                {
                    // An unsupported channel gets -2. Its log line does not strip line breaks.
                    sRet = MyUtil.GetErrorStr("-2", "系统不支持渠道[" + sChannel + "]");
                    Global.log4.Debug("[会员储值消费]调用返回结果:" + MyUtil.UnicodeToGB(sRet));
                }
            }
            catch (MyException clsE)
            {
                // Same -1 handling for MyException and for any other exception.
                sRet = MyUtil.GetErrorStr("-1", clsE.Message);
                Global.log4.Error("[会员储值消费]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            catch (Exception e)
            {
                sRet = MyUtil.GetErrorStr("-1", e.Message);
                Global.log4.Error("[会员储值消费]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            finally
            {
                DateTime dtEnd = DateTime.Now;

                int mSec = MyUtil.DateTimeSpan(dtBegin, dtEnd);
                if (mSec > 5000)
                {
                    Global.log4.Debug("警告[会员储值消费]接口耗时:" + mSec);
                }

                //输出
                HttpContext.Current.Response.ContentType = "application/json; charset=utf-8";
                HttpContext.Current.Response.CacheControl = "no-cache";
                HttpContext.Current.Response.Write(MyUtil.UnicodeToGB(sRet));

                HttpContext.Current.Response.Flush();
                HttpContext.Current.Response.End();
            }
        }

        // 会员储值充值
        /// <summary>
        /// 会员储值充值
        /// </summary>
        /// <remarks></remarks>
        [WebMethod(Description = "会员储值消费")]
        public void MemberStoreRecharge()
        {
            string sRet;            //返回JSON
            string sItemList;
            string strServerContent;
            JObject jobDePara;
            string sChannel;


            // Timing starts before the body is read.
            DateTime dtBegin = DateTime.Now;

            //系统异常
            sRet = MyUtil.GetErrorStr("SYSTEM_ERROR", "系统异常:" + "[会员储值消费]");

            try
            {
                Stream s = HttpContext.Current.Request.InputStream;
                byte[] b = new byte[s.Length];
                s.Position = 0;   //设置流的起始位置
                s.Read(b, 0, (int)s.Length);
                // Decoded as UTF-8 and parsed as a JObject below. A parse failure becomes -1.
                strServerContent = Encoding.UTF8.GetString(b);


                //记录日志
                Global.log4.Debug("[会员储值充值]入参:" + strServerContent);

                //读取参数
                //用JSon格式化出入参

                jobDePara = JObject.Parse(strServerContent);

                // As in the other itemList methods, a missing itemList throws before channel is
                // examined.
                sItemList = jobDePara["itemList"].ToString();

                //处理参数Channel
                if (!MyUtil.CheckJsonKey(jobDePara, "channel"))
                {
                    sRet = MyUtil.GetErrorStr("-1", "参数错误，channel(渠道号)不允许为空。 ");
                    return;
                }
                else
                {
                    // channel has no default. CheckJsonKey above must pass first.
                    sChannel = jobDePara["channel"].ToString();
                }

                // Only allaBex calls a method named for recharge. For obbevan the request goes
                // through the same client call as the obbevan branch of MemberStoreRefund, so both
                // endpoints behave alike for that channel.
                if (string.Compare(sChannel, "obbevan", true) == 0)
                {
                    //调用会员接口
                    WebCardApiObbevan clsWCard = new WebCardApiObbevan();

                    //充值与退款一样增加储值余额
                    sRet = clsWCard.MemberStoreRefund(sItemList);
                    Global.log4.Debug("[会员储值充值]调用返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "")));
                }
                else if (string.Compare(sChannel, "allaBex", true) == 0)
                {
                    //调用会员接口
                    WebCardApiAllaBex clsWCard = new WebCardApiAllaBex();

                    // allaBex recharge receives only the itemList JSON text.
                    sRet = clsWCard.MemberStoreRecharge(sItemList);
                    Global.log4.Debug("[会员储值充值]调用返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "")));
                }
                else
                {
                    // Unsupported channel: code -2.
                    sRet = MyUtil.GetErrorStr("-2", "系统不支持渠道[" + sChannel + "]");
                    Global.log4.Debug("[会员储零]调用返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "")));
                }
            }
            catch (MyException clsE)
            {
                // MyException and other exceptions both give code -1 and are logged under the 储值充值
                // label.
                sRet = MyUtil.GetErrorStr("-1", clsE.Message);
                Global.log4.Error("[会员储值充值]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            catch (Exception e)
            {
                sRet = MyUtil.GetErrorStr("-1", e.Message);
                Global.log4.Error("[会员储值充值]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            finally
            {
                DateTime dtEnd = DateTime.Now;

                int mSec = MyUtil.DateTimeSpan(dtBegin, dtEnd);
                if (mSec > 5000)
                {
                    Global.log4.Debug("警告[会员储值充值]接口耗时:" + mSec);
                }

                //输出
                HttpContext.Current.Response.ContentType = "application/json; charset=utf-8";
                HttpContext.Current.Response.CacheControl = "no-cache";
                HttpContext.Current.Response.Write(MyUtil.UnicodeToGB(sRet));

                HttpContext.Current.Response.Flush();
                HttpContext.Current.Response.End();
            }
        }


        // 会员卡记录流水号
        /// <summary>
        /// 会员卡记录流水号
        /// </summary>
        /// <remarks></remarks>
        [WebMethod(Description = "会员卡记录流水号")]
        public void GetMemberCardBillNo()
        {
            string sRet;            //返回JSON
            MyData myDIn;

            string sParam;          //参数
            string strServerContent;
            string sChannel;        //渠道编码


            // Timing covers the whole call.
            DateTime dtBegin = DateTime.Now;

            //系统异常
            sRet = MyUtil.GetErrorStr("SYSTEM_ERROR", "系统异常:" + "[会员卡记录流水号]");

            try
            {
                Stream s = HttpContext.Current.Request.InputStream;
                byte[] b = new byte[s.Length];
                s.Position = 0;   //设置流的起始位置
                s.Read(b, 0, (int)s.Length);
                // The body is expected to be JSON and is decoded as UTF-8.
                strServerContent = Encoding.UTF8.GetString(b);


                //记录日志
                Global.log4.Debug("[会员卡记录流水号]入参:" + strServerContent);

                //读取参数
                myDIn = new MyData();
                // Fields are looked up through MyData. An empty value counts as missing.
                myDIn.FromJsonStr(strServerContent);

                //取出请求参数值
                if (!myDIn.IsSet("channel") || myDIn.GetValue("channel").ToString() == "")
                {
                    // channel is checked first and has no default, so a body lacking both channel
                    // and param reports channel.
                    sRet = MyUtil.GetErrorStr("-1", "参数错误，channel(渠道号)不允许为空。 ");
                    return;
                }
                else
                {
                    sChannel = myDIn.GetValue("channel").ToString();
                }

                if (!myDIn.IsSet("param") || myDIn.GetValue("param").ToString() == "")
                {
                    //检查查询参数是否为空
                    sRet = MyUtil.GetErrorStr("-1", "参数错误，param(店码+销售日期+POS机号)不允许为空。 ");
                    return;
                }
                else
                {
                    // param is forwarded as one opaque string. It is not split or checked against
                    // the layout named in the error text.
                    sParam = myDIn.GetValue("param").ToString();
                }


                // Only obbevan is supported by this method. Every other channel gets -2.
                if (string.Compare(sChannel, "obbevan", true) == 0)
                {
                    //调用会员接口
                    WebCardApiObbevan clsWCard = new WebCardApiObbevan();

                    sRet = clsWCard.MemberCardBillNo(sParam);
                }
                else
                {
                    sRet = MyUtil.GetErrorStr("-2", "系统不支持渠道[" + sChannel + "]");
                }

                // This success log also doubles percent signs, as the error logs do.
                Global.log4.Debug("[会员卡记录流水号]调用返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            catch (MyException clsE)
            {
                // Exceptions of either kind give code -1 with their message.
                sRet = MyUtil.GetErrorStr("-1", clsE.Message);
                Global.log4.Error("[会员卡记录流水号]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            catch (Exception e)
            {
                sRet = MyUtil.GetErrorStr("-1", e.Message);
                Global.log4.Error("[会员卡记录流水号]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            finally
            {
                DateTime dtEnd = DateTime.Now;

                int mSec = MyUtil.DateTimeSpan(dtBegin, dtEnd);
                if (mSec > 5000)
                {
                    Global.log4.Debug("警告[会员卡记录流水号]接口耗时:" + mSec);
                }

                //输出
                HttpContext.Current.Response.ContentType = "application/json; charset=utf-8";
                HttpContext.Current.Response.CacheControl = "no-cache";
                HttpContext.Current.Response.Write(MyUtil.UnicodeToGB(sRet));

                HttpContext.Current.Response.Flush();
                HttpContext.Current.Response.End();
            }
        }

        // 储值卡当天消费金额
        /// <summary>
        /// 储值卡当天消费金额
        /// </summary>
        /// <remarks></remarks>
        [WebMethod(Description = "储值卡当天消费金额")]
        public void MemberTodayMagCardCost()
        {
            string sRet;
            MyData mydIn;
            string sCardNo;         //储值卡号
            string sChanel;         //渠道编码
            string strServerContent;
            
            // Timing starts before reading the body.
            DateTime dtBegin = DateTime.Now;

            //系统异常
            sRet = MyUtil.GetErrorStr("SYSTEM_ERROR", "系统异常:" + "[储值卡当天消费金额]");

            try
            {
                Stream s = HttpContext.Current.Request.InputStream;
                byte[] b = new byte[s.Length];
                s.Position = 0;   //设置流的起始位置
                s.Read(b, 0, (int)s.Length);
                strServerContent = Encoding.UTF8.GetString(b);


                //记录日志
                Global.log4.Debug("[储值卡当天消费金额]入参:" + strServerContent);

                //读取参数
                mydIn = new MyData();
                // MyData lookups treat an empty value as absent.
                mydIn.FromJsonStr(strServerContent);

                //取出请求参数值
                if (!mydIn.IsSet("channel") || mydIn.GetValue("channel").ToString() == "")
                {
                    // channel is required here and checked before cardNo.
                    sRet = MyUtil.GetErrorStr("-1", "参数错误，channel(渠道号)不允许为空。 ");
                    return;
                }
                else
                {
                    sChanel = mydIn.GetValue("channel").ToString();
                }

                //取出请求参数值
                if (!mydIn.IsSet("cardNo") || mydIn.GetValue("cardNo").ToString() == "")
                {
                    //检查查询参数是否为空
                    sRet = MyUtil.GetErrorStr("-1", "参数错误，cardNo(储值卡号码)不允许为空。 ");
                    // A missing cardNo stops the request with -1 before any client is created.
                    return;
                }
                else
                {
                    sCardNo = mydIn.GetValue("cardNo").ToString();
                }

                // Only obbevan is handled, and any other channel returns -2.
                if (string.Compare(sChanel, "obbevan", true) == 0)
                {
                    //调用会员接口
                    WebCardApiObbevan clsWCard = new WebCardApiObbevan();

                    // The card number is the only value passed to the client. A successful result
                    // is not logged before finally writes it.
                    sRet = clsWCard.MemberTodayMagCardCost(sCardNo);
                }
                else
                {
                    sRet = MyUtil.GetErrorStr("-2", "系统不支持渠道[" + sChanel + "]");
                }
            }
            catch (MyException clsE)
            {
                // Exceptions of either kind become -1 and are logged at Error level.
                sRet = MyUtil.GetErrorStr("-1", clsE.Message);
                Global.log4.Error("[储值卡当天消费金额]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            catch (Exception e)
            {
                sRet = MyUtil.GetErrorStr("-1", e.Message);
                Global.log4.Error("[储值卡当天消费金额]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            finally
            {
                DateTime dtEnd = DateTime.Now;

                int mSec = MyUtil.DateTimeSpan(dtBegin, dtEnd);
                if (mSec > 5000)
                {
                    Global.log4.Debug("警告[储值卡当天消费金额]接口耗时:" + mSec);
                }

                //输出
                HttpContext.Current.Response.ContentType = "application/json; charset=utf-8";
                HttpContext.Current.Response.CacheControl = "no-cache";
                HttpContext.Current.Response.Write(MyUtil.UnicodeToGB(sRet));

                HttpContext.Current.Response.Flush();
                HttpContext.Current.Response.End();
            }
        }


        /// <summary>
        /// 会员券列表
        /// </summary>
        /// <remarks></remarks>
        [WebMethod(Description = "会员券列表")]
        public void GetCouponList()
        {
            string sRet;
            MyData mydIn;
            string sCardNo;         //会员查询参数
            string sChanel;         //渠道编码
            string strServerContent;

            // Timing starts before the body is read.
            DateTime dtBegin = DateTime.Now;

            //系统异常
            sRet = MyUtil.GetErrorStr("SYSTEM_ERROR", "系统异常:" + "[会员券列表]");

            try
            {
                Stream s = HttpContext.Current.Request.InputStream;
                byte[] b = new byte[s.Length];
                s.Position = 0;   //设置流的起始位置
                s.Read(b, 0, (int)s.Length);
                strServerContent = Encoding.UTF8.GetString(b);


                //记录日志
                Global.log4.Debug("[会员券列表]入参:" + strServerContent);

                //读取参数
                mydIn = new MyData();
                // MyData lookups treat an empty value as missing.
                mydIn.FromJsonStr(strServerContent);

                //取出请求参数值
                if (!mydIn.IsSet("channel") || mydIn.GetValue("channel").ToString() == "")
                {
                    // Error texts in this method start with [会员券列表], so the reply itself names the
                    // endpoint.
                    sRet = MyUtil.GetErrorStr("-1", "[会员券列表]" + "参数错误，channel(渠道号)不允许为空。 ");
                    return;
                }
                else
                {
                    sChanel = mydIn.GetValue("channel").ToString();
                }

                //取出请求参数值
                if (!mydIn.IsSet("cardNo") || mydIn.GetValue("cardNo").ToString() == "")
                {
                    //检查查询参数是否为空
                    sRet = MyUtil.GetErrorStr("-1", "[会员券列表]" + "参数错误，cardNo(会员号码)不允许为空。 ");
                    // cardNo is required. Nothing is called when it is absent.
                    return;
                }
                else
                {
                    sCardNo = mydIn.GetValue("cardNo").ToString();
                }

                // Only allaBex is supported here. obbevan and drarenex both get -2.
                if (string.Compare(sChanel, "allaBex", true) == 0)
                {
                    //调用会员接口
                    WebCardApiAllaBex clsWCard = new WebCardApiAllaBex();

                    // The client receives only the card number.
                    sRet = clsWCard.CouponInfoList(sCardNo);
                }
                else
                {
                    sRet = MyUtil.GetErrorStr("-2", "[会员券列表]系统不支持渠道[" + sChanel + "]");
                }

                // Logged after the client call or the -2 reply.
                Global.log4.Debug("[会员券列表]调用返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "")));
            }
            catch (MyException clsE)
            {
                sRet = MyUtil.GetErrorStr("-1", clsE.Message);
                Global.log4.Error("[会员券列表]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            catch (Exception e)
            {
                sRet = MyUtil.GetErrorStr("-1", e.Message);
                Global.log4.Error("[会员券列表]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            finally
            {
                DateTime dtEnd = DateTime.Now;

                int mSec = MyUtil.DateTimeSpan(dtBegin, dtEnd);
                if (mSec > 5000)
                {
                    Global.log4.Debug("警告[会员券列表]接口耗时:" + mSec);
                }

                //输出
                HttpContext.Current.Response.ContentType = "application/json; charset=utf-8";
                HttpContext.Current.Response.CacheControl = "no-cache";
                HttpContext.Current.Response.Write(MyUtil.UnicodeToGB(sRet));

                HttpContext.Current.Response.Flush();
                HttpContext.Current.Response.End();
            }
        }

        // 查询券信息
        /// <summary>
        /// 查询券信息
        /// </summary>
        /// <remarks></remarks>
        [WebMethod(Description = "查询券信息")]
        public void CouponInfoQuery()
        {
            string sRet;
            MyData mydIn;
            string sCouponNo;       //券号
            string sChanel;         //渠道编码
            string sPayType;
            string strServerContent;

            // Timing starts before the body is read.
            DateTime dtBegin = DateTime.Now;

            //系统异常
            sRet = MyUtil.GetErrorStr("SYSTEM_ERROR", "系统异常:" + "[查询券信息]");
            // Set before the try so sPayType has a defined empty value when the field is absent.
            // payType is optional and never causes an error.
            sPayType = "";
            try
            {
                Stream s = HttpContext.Current.Request.InputStream;
                byte[] b = new byte[s.Length];
                s.Position = 0;   //设置流的起始位置
                s.Read(b, 0, (int)s.Length);
                strServerContent = Encoding.UTF8.GetString(b);


                //记录日志
                Global.log4.Debug("[查询券信息]入参:" + strServerContent.Replace("\n", "").Replace("\r", ""));

                //读取参数
                mydIn = new MyData();
                // MyData lookups below treat an empty value as missing for the required fields.
                mydIn.FromJsonStr(strServerContent);

                //取出请求参数值
                if (!mydIn.IsSet("channel") || mydIn.GetValue("channel").ToString() == "")
                {
                    // channel is checked first and has no default.
                    sRet = MyUtil.GetErrorStr("-1", "参数错误，channel(渠道号)不允许为空。 ");
                    return;
                }
                else
                {
                    sChanel = mydIn.GetValue("channel").ToString();
                }

                // Only presence is checked. A payType key with an empty value behaves the same as
                // no key.
                if (mydIn.IsSet("payType"))
                {
                    sPayType = mydIn.GetValue("payType").ToString();
                }

                //取出请求参数值
                if (!mydIn.IsSet("couponNo") || mydIn.GetValue("couponNo").ToString() == "")
                {
                    //检查查询参数是否为空
                    sRet = MyUtil.GetErrorStr("-1", "参数错误，couponNo(券号码)不允许为空。 ");
                    // couponNo is required and is checked after payType has been read.
                    return;
                }
                else
                {
                    sCouponNo = mydIn.GetValue("couponNo").ToString();
                }

                // For obbevan, payType picks between two lookups. Exactly 28 calls
                // MemberCouponInfoQuery, and any other value, including empty, calls
                // CouponInfoQuery. Example: payType 28 with couponNo C1 uses the former, while
                // payType 5 or no payType uses the latter.
                if (string.Compare(sChanel, "obbevan", true) == 0)
                {
                    //调用会员接口
                    WebCardApiObbevan clsWCard = new WebCardApiObbevan();

                    //只有券的站内分享是28
                    if (sPayType.CompareTo("28") == 0)
                    {
                        sRet = clsWCard.MemberCouponInfoQuery(sCouponNo);
                    }
                    else
                    {
                        sRet = clsWCard.CouponInfoQuery(sCouponNo);
                    }
                }
                else if (string.Compare(sChanel, "allaBex", true) == 0)
                {
                    //调用会员接口
                    WebCardApiAllaBex clsWCard = new WebCardApiAllaBex();

                    // allaBex ignores payType and always calls CouponInfoQuery.
                    sRet = clsWCard.CouponInfoQuery(sCouponNo);
                }
                else
                {
                    // Unsupported channel: code -2.
                    sRet = MyUtil.GetErrorStr("-2", "系统不支持渠道[" + sChanel + "]");
                }

                // Logged after any client call or the -2 reply.
                Global.log4.Debug("[查询券信息]调用返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "")));
            }
            catch (MyException clsE)
            {
                // MyException and general exceptions both give -1.
                sRet = MyUtil.GetErrorStr("-1", clsE.Message);
                Global.log4.Error("[查询券信息]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            catch (Exception e)
            {
                sRet = MyUtil.GetErrorStr("-1", e.Message);
                Global.log4.Error("[查询券信息]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            finally
            {
                DateTime dtEnd = DateTime.Now;

                int mSec = MyUtil.DateTimeSpan(dtBegin, dtEnd);
                if (mSec > 5000)
                {
                    Global.log4.Debug("警告[查询券信息]接口耗时:" + mSec);
                }

                //输出
                HttpContext.Current.Response.ContentType = "application/json; charset=utf-8";
                HttpContext.Current.Response.CacheControl = "no-cache";
                HttpContext.Current.Response.Write(MyUtil.UnicodeToGB(sRet));

                HttpContext.Current.Response.Flush();
                HttpContext.Current.Response.End();
            }
        }

        //券核销
        /// <summary>
        /// （券核销）
        /// </summary>
        /// <remarks>由于券存在部分核销的可能，所以核销申请与核销确认分开</remarks>
        [WebMethod(Description = "券核销")]
        public void CouponVerification()
        {
            string sRet;
            string sJsonCard;
            string strServerContent;
            JObject jobDePara;
            string sChannel;


            // Timing starts before the body is read.
            DateTime dtBegin = DateTime.Now;

            //系统异常
            sRet = MyUtil.GetErrorStr("SYSTEM_ERROR", "系统异常:" + "[券核销]");

            try
            {
                Stream s = HttpContext.Current.Request.InputStream;
                byte[] b = new byte[s.Length];
                s.Position = 0;   //设置流的起始位置
                s.Read(b, 0, (int)s.Length);
                // Decoded as UTF-8 and parsed as a JObject. Parse errors become -1.
                strServerContent = Encoding.UTF8.GetString(b);


                //记录日志
                Global.log4.Debug("[券核销]入参:" + strServerContent.Replace("\n", "").Replace("\r", ""));

                //读取参数
                //用JSon格式化出入参

                jobDePara = JObject.Parse(strServerContent);

                // itemList is taken before channel is checked. A missing itemList produces a -1
                // reply carrying a null-reference message.
                sJsonCard = jobDePara["itemList"].ToString();

                //处理参数Channel
                if (!MyUtil.CheckJsonKey(jobDePara, "channel"))
                {
                    sRet = MyUtil.GetErrorStr("-1", "参数错误，channel(渠道号)不允许为空。 ");
                    return;
                }
                else
                {
                    // The bare string value of channel is compared case-insensitively below.
                    sChannel = jobDePara["channel"].ToString();
                }

                if (string.Compare(sChannel, "obbevan", true) == 0)
                {
                    //调用会员接口
                    WebCardApiObbevan clsWCard = new WebCardApiObbevan();

                    // The obbevan client receives the itemList JSON text as it is.
                    sRet = clsWCard.CouponVerification(sJsonCard);
                }
                else if (string.Compare(sChannel, "allabex", true) == 0)
                {
                    //调用会员接口
                    WebCardApiAllaBex clsWCard = new WebCardApiAllaBex();

                    // The allabex client method here is spelled with a lower-case c, unlike the
                    // obbevan one. A rename on either side must be matched in this call.
                    sRet = clsWCard.couponVerification(sJsonCard);
                }
                else
                {
                    // Unsupported channel: code -2.
                    sRet = MyUtil.GetErrorStr("-2", "系统不支持渠道[" + sChannel + "]");
                }

                // Logged after the client call or the -2 reply.
                Global.log4.Debug("[券核销]调用返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "")));
            }
            catch (MyException clsE)
            {
                // Both exception clauses give -1 with the exception message.
                sRet = MyUtil.GetErrorStr("-1", clsE.Message);
                Global.log4.Error("[券核销]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            catch (Exception e)
            {
                sRet = MyUtil.GetErrorStr("-1", e.Message);
                Global.log4.Error("[券核销]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            finally
            {
                DateTime dtEnd = DateTime.Now;

                int mSec = MyUtil.DateTimeSpan(dtBegin, dtEnd);
                if (mSec > 5000)
                {
                    Global.log4.Debug("警告[券核销]接口耗时:" + mSec);
                }

                //输出
                HttpContext.Current.Response.ContentType = "application/json; charset=utf-8";
                HttpContext.Current.Response.CacheControl = "no-cache";
                HttpContext.Current.Response.Write(MyUtil.UnicodeToGB(sRet));

                HttpContext.Current.Response.Flush();
                HttpContext.Current.Response.End();
            }
        }

        //现金券生成
        /// <summary>
        /// （现金券生成）
        /// </summary>
        /// <remarks></remarks>
        [WebMethod(Description = "现金券生成")]
        public void CashCouponsGenerate()
        {
            string sRet;
            string sJsonCard;
            string strServerContent;
            JObject jobDePara;
            string sChannel;


            // Timing starts before the body is read.
            DateTime dtBegin = DateTime.Now;

            //系统异常
            sRet = MyUtil.GetErrorStr("SYSTEM_ERROR", "系统异常:" + "[现金券生成]");

            try
            {
                Stream s = HttpContext.Current.Request.InputStream;
                byte[] b = new byte[s.Length];
                s.Position = 0;   //设置流的起始位置
                s.Read(b, 0, (int)s.Length);
                strServerContent = Encoding.UTF8.GetString(b);


                //记录日志
                Global.log4.Debug("[现金券生成]入参:" + strServerContent.Replace("\n", "").Replace("\r", ""));

                //读取参数
                //用JSon格式化出入参

                jobDePara = JObject.Parse(strServerContent);

                // A missing itemList throws here, before the channel check, and the reply is -1.
                sJsonCard = jobDePara["itemList"].ToString();

                //处理参数Channel
                if (!MyUtil.CheckJsonKey(jobDePara, "channel"))
                {
                    sRet = MyUtil.GetErrorStr("-1", "参数错误，channel(渠道号)不允许为空。 ");
                    return;
                }
                else
                {
                    // channel must pass CheckJsonKey. There is no default.
                    sChannel = jobDePara["channel"].ToString();
                }

                // Only obbevan is supported for generating cash coupons.
                if (string.Compare(sChannel, "obbevan", true) == 0)
                {
                    //调用会员接口
                    WebCardApiObbevan clsWCard = new WebCardApiObbevan();

                    // The obbevan client receives the itemList JSON text unchanged.
                    sRet = clsWCard.CashCouponsGenerate(sJsonCard);
                }
                else
                {
                    sRet = MyUtil.GetErrorStr("-2", "系统不支持渠道[" + sChannel + "]");
                }

                // Logged after the client call or the -2 reply.
                Global.log4.Debug("[现金券生成]调用返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "")));
            }
            catch (MyException clsE)
            {
                // The error and slow-call log lines in this method use the [校验类支付核销] label.
                // Failures here appear in the log under that label, not under [现金券生成].
                sRet = MyUtil.GetErrorStr("-1", clsE.Message);
                Global.log4.Error("[校验类支付核销]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            catch (Exception e)
            {
                sRet = MyUtil.GetErrorStr("-1", e.Message);
                Global.log4.Error("[校验类支付核销]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            finally
            {
                DateTime dtEnd = DateTime.Now;

                int mSec = MyUtil.DateTimeSpan(dtBegin, dtEnd);
                if (mSec > 5000)
                {
                    Global.log4.Debug("警告[校验类支付核销]接口耗时:" + mSec);
                }

                //输出
                HttpContext.Current.Response.ContentType = "application/json; charset=utf-8";
                HttpContext.Current.Response.CacheControl = "no-cache";
                HttpContext.Current.Response.Write(MyUtil.UnicodeToGB(sRet));

                HttpContext.Current.Response.Flush();
                HttpContext.Current.Response.End();
            }
        }

        //校验类支付
        /// <summary>
        /// （校验类支付核销）
        /// </summary>
        /// <remarks></remarks>
        [WebMethod(Description = "校验类支付核销")]
        public void CheckPayVerification()
        {
            string sRet;
            string strJsonCard;
            string strServerContent;
            JObject jobDePara;
            string sChannel;


            // Timing starts before the body is read.
            DateTime dtBegin = DateTime.Now;

            //系统异常
            sRet = MyUtil.GetErrorStr("SYSTEM_ERROR", "系统异常:" + "[校验类支付核销]");

            try
            {
                Stream s = HttpContext.Current.Request.InputStream;
                byte[] b = new byte[s.Length];
                s.Position = 0;   //设置流的起始位置
                s.Read(b, 0, (int)s.Length);
                strServerContent = Encoding.UTF8.GetString(b);


                //记录日志
                Global.log4.Debug("[校验类支付核销]入参:" + strServerContent.Replace("\n", "").Replace("\r", ""));

                //读取参数
                //用JSon格式化出入参

                jobDePara = JObject.Parse(strServerContent);

                // itemList is read before channel, so its absence gives a -1 exception reply.
                strJsonCard = jobDePara["itemList"].ToString();

                //处理参数Channel
                if (!MyUtil.CheckJsonKey(jobDePara, "channel"))
                {
                    sRet = MyUtil.GetErrorStr("-1", "参数错误，channel(渠道号)不允许为空。 ");
                    return;
                }
                else
                {
                    // channel must pass CheckJsonKey. There is no default.
                    sChannel = jobDePara["channel"].ToString();
                }

                // Only obbevan is supported, and every other channel gets -2.
                if (string.Compare(sChannel, "obbevan", true) == 0)
                {
                    //调用会员接口
                    WebCardApiObbevan clsWCard = new WebCardApiObbevan();

                    // The client receives only the itemList JSON text.
                    sRet = clsWCard.CheckPayVerification(strJsonCard);
                }
                else
                {
                    sRet = MyUtil.GetErrorStr("-2", "系统不支持渠道[" + sChannel + "]");
                }

                Global.log4.Debug("[校验类支付核销]调用返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "")));
            }
            catch (MyException clsE)
            {
                // MyException and general exceptions produce the same -1 reply.
                sRet = MyUtil.GetErrorStr("-1", clsE.Message);
                Global.log4.Error("[校验类支付核销]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            catch (Exception e)
            {
                sRet = MyUtil.GetErrorStr("-1", e.Message);
                Global.log4.Error("[校验类支付核销]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            finally
            {
                DateTime dtEnd = DateTime.Now;

                int mSec = MyUtil.DateTimeSpan(dtBegin, dtEnd);
                if (mSec > 5000)
                {
                    Global.log4.Debug("警告[校验类支付核销]接口耗时:" + mSec);
                }

                //输出
                HttpContext.Current.Response.ContentType = "application/json; charset=utf-8";
                HttpContext.Current.Response.CacheControl = "no-cache";
                HttpContext.Current.Response.Write(MyUtil.UnicodeToGB(sRet));

                HttpContext.Current.Response.Flush();
                HttpContext.Current.Response.End();
            }
        }

        //会员操作记录
        /// <summary>
        /// （会员操作记录）
        /// </summary>
        /// <remarks></remarks>
        [WebMethod(Description = "会员操作记录")]
        public void MemberSaleRecorde()
        {
            string sRet;        //返回
            string sCardNo;     //会员卡号
            string sChannel;        //渠道号
            string sOperAmt;    //操作值
            string sOperKind;       //操作类型
            string sStoreId;        //储值参数
            string sTradeNo;        //交易流水
            string sOperUser;       //操作人员
            string sUseType;        //卡用途类别
            string strServerContent;
            MyData mydIn;

            // Timing covers reading, validation and the client call.
            DateTime dtBegin = DateTime.Now;

            //系统异常
            sRet = MyUtil.GetErrorStr("SYSTEM_ERROR", "系统异常:" + "[会员操作记录]");

            try
            {
                Stream s = HttpContext.Current.Request.InputStream;
                byte[] b = new byte[s.Length];
                s.Position = 0;   //设置流的起始位置
                s.Read(b, 0, (int)s.Length);
                strServerContent = Encoding.UTF8.GetString(b);


                //记录日志
                Global.log4.Debug("[会员操作记录]入参:" + strServerContent);

                //读取参数
                mydIn = new MyData();
                // Four fields are required, checked in the order cardNo, channel, operAmt,
                // operKind. The first one missing decides the error.
                mydIn.FromJsonStr(strServerContent);

                if (!mydIn.IsSet("cardNo") || mydIn.GetValue("cardNo").ToString() == "")
                {
                    //检查查询卡号是否为空
                    sRet = MyUtil.GetErrorStr("-1", "[会员操作记录]参数错误，cardNo(会员卡号)不允许为空。 ");
                    return;
                }
                else
                {
                    sCardNo = mydIn.GetValue("cardNo").ToString();
                }

                if (!mydIn.IsSet("channel") || mydIn.GetValue("channel").ToString() == "")
                {
                    //检查查询参数是否为空
                    sRet = MyUtil.GetErrorStr("-1", "[会员操作记录]参数错误，channel(渠道号)不允许为空。 ");
                    return;
                }
                else
                {
                    sChannel = mydIn.GetValue("channel").ToString();
                }

                if (!mydIn.IsSet("operAmt") || mydIn.GetValue("operAmt").ToString() == "")
                {
                    //检查查询参数是否为空
                    sRet = MyUtil.GetErrorStr("-1", "[会员操作记录]参数错误，operAmt(操作值)不允许为空。 ");
                    return;
                }
                else
                {
                    // operAmt is passed on as raw text, without any numeric check.
                    sOperAmt = mydIn.GetValue("operAmt").ToString();
                }

                if (!mydIn.IsSet("operKind") || mydIn.GetValue("operKind").ToString() == "")
                {
                    //检查查询参数是否为空
                    sRet = MyUtil.GetErrorStr("-1", "[会员操作记录]参数错误，operKind(操作类型)不允许为空。 ");
                    return;
                }
                else
                {
                    // operKind is forwarded as given. This code does not restrict its values.
                    sOperKind = mydIn.GetValue("operKind").ToString();
                }

                if (!mydIn.IsSet("tradeNo") || mydIn.GetValue("tradeNo").ToString() == "")
                {
                    // Optional fields default as follows: tradeNo empty, storeId 001, useType 21,
                    // operUser 99997.
                    sTradeNo = "";
                }
                else
                {
                    sTradeNo = mydIn.GetValue("tradeNo").ToString();
                }

                if (!mydIn.IsSet("storeId") || mydIn.GetValue("storeId").ToString() == "")
                {
                    //暂时不检查储值参数
                    sStoreId = "001";
                }
                else
                {
                    sStoreId = mydIn.GetValue("storeId").ToString();
                }

                if (!mydIn.IsSet("useType") || mydIn.GetValue("useType").ToString() == "")
                {
                    sUseType = "21";
                }
                else
                {
                    sUseType = mydIn.GetValue("useType").ToString();
                }
                
                if (!mydIn.IsSet("operUser") || mydIn.GetValue("operUser").ToString() == "")
                {
                    sOperUser = "99997";
                }
                else
                {
                    sOperUser = mydIn.GetValue("operUser").ToString();
                }

                // Only obbevan is supported here.
                if (string.Compare(sChannel, "obbevan", true) == 0)
                {
                    //调用会员接口
                    WebCardApiObbevan clsWCard = new WebCardApiObbevan();

                    // The seven string arguments must follow the client's parameter order, since a
                    // swap would still compile.
                    sRet = clsWCard.MemberOperRecord(sCardNo, sUseType, sOperKind, sStoreId, sOperAmt, sTradeNo, sOperUser);
                }
                else
                {
                    sRet = MyUtil.GetErrorStr("-2", "[会员操作记录]系统不支持渠道[" + sChannel + "]");
                }

                // The success log writes sRet without UnicodeToGB or line-break stripping, so a
                // multi-line reply spans several log lines.
                Global.log4.Debug("[会员操作记录]返回结果:" + sRet);
            }
            catch (Exception e)
            {
                // There is only a general handler here, so MyException also becomes -1 with its
                // message.
                sRet = MyUtil.GetErrorStr("-1", e.Message);
                Global.log4.Error("[会员操作记录]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            finally
            {
                DateTime dtEnd = DateTime.Now;

                int mSec = MyUtil.DateTimeSpan(dtBegin, dtEnd);
                if (mSec > 5000)
                {
                    Global.log4.Debug("警告[会员操作记录]接口耗时:" + mSec);
                }

                //输出
                HttpContext.Current.Response.ContentType = "application/json; charset=utf-8";
                HttpContext.Current.Response.CacheControl = "no-cache";
                HttpContext.Current.Response.Write(MyUtil.UnicodeToGB(sRet));

                HttpContext.Current.Response.Flush();
                HttpContext.Current.Response.End();
            }
        }

        /// <summary>
        /// （礼品卡信息查询）
        /// </summary>
        /// <remarks></remarks>
        [WebMethod(Description = "礼品卡信息查询")]
        public void GiftCardQuery()
        {
            string sRet;
            MyData mydIn;
            string sCardNo;         //礼品卡号
            string sChanel;         //渠道编码
            string strServerContent;

            // Timing starts before the body is read.
            DateTime dtBegin = DateTime.Now;

            //系统异常
            sRet = MyUtil.GetErrorStr("SYSTEM_ERROR", "系统异常:" + "[礼品卡信息查询]");

            try
            {
                Stream s = HttpContext.Current.Request.InputStream;
                byte[] b = new byte[s.Length];
                s.Position = 0;   //设置流的起始位置
                s.Read(b, 0, (int)s.Length);
                strServerContent = Encoding.UTF8.GetString(b);


                //记录日志
                Global.log4.Debug("[礼品卡信息查询]入参:" + strServerContent.Replace("\n", "").Replace("\r", ""));

                //读取参数
                mydIn = new MyData();
                // MyData lookups treat an empty value as missing.
                mydIn.FromJsonStr(strServerContent);

                //取出请求参数值
                if (!mydIn.IsSet("channel") || mydIn.GetValue("channel").ToString() == "")
                {
                    // channel is checked before cardNo, and the error text carries the endpoint
                    // label.
                    sRet = MyUtil.GetErrorStr("-1", "[礼品卡信息查询]" + "参数错误，channel(渠道号)不允许为空。 ");
                    return;
                }
                else
                {
                    sChanel = mydIn.GetValue("channel").ToString();
                }

                //取出请求参数值
                if (!mydIn.IsSet("cardNo") || mydIn.GetValue("cardNo").ToString() == "")
                {
                    //检查查询参数是否为空
                    sRet = MyUtil.GetErrorStr("-1", "[礼品卡信息查询]" + "参数错误，cardNo(礼品卡号码)不允许为空。 ");
                    // cardNo is required. Nothing is called when it is absent.
                    return;
                }
                else
                {
                    sCardNo = mydIn.GetValue("cardNo").ToString();
                }

                // Only allaBex supports gift card lookup.
                if (string.Compare(sChanel, "allaBex", true) == 0)
                {
                    //调用会员接口
                    WebCardApiAllaBex clsWCard = new WebCardApiAllaBex();

                    // The client receives only the card number.
                    sRet = clsWCard.GiftCardQuery(sCardNo);
                }
                else
                {
                    sRet = MyUtil.GetErrorStr("-2", "系统不支持渠道[" + sChanel + "]");
                }

                // Log lines from here on reuse the [查询券信息] label of CouponInfoQuery, so gift card
                // lookups are found under that label.
                Global.log4.Debug("[查询券信息]调用返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "")));
            }
            catch (MyException clsE)
            {
                sRet = MyUtil.GetErrorStr("-1", clsE.Message);
                Global.log4.Error("[查询券信息]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            catch (Exception e)
            {
                sRet = MyUtil.GetErrorStr("-1", e.Message);
                Global.log4.Error("[查询券信息]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            finally
            {
                DateTime dtEnd = DateTime.Now;

                int mSec = MyUtil.DateTimeSpan(dtBegin, dtEnd);
                if (mSec > 5000)
                {
                    Global.log4.Debug("警告[查询券信息]接口耗时:" + mSec);
                }

                //输出
                HttpContext.Current.Response.ContentType = "application/json; charset=utf-8";
                HttpContext.Current.Response.CacheControl = "no-cache";
                HttpContext.Current.Response.Write(MyUtil.UnicodeToGB(sRet));

                HttpContext.Current.Response.Flush();
                HttpContext.Current.Response.End();
            }
        }
        

        // 礼品卡支付
        /// <summary>
        /// 礼品卡支付
        /// </summary>
        /// <remarks></remarks>
        [WebMethod(Description = "礼品卡支付")]
        public void GiftCardPay()
        {
            string sRet;            //返回JSON
            string strServerContent;
            JObject jobDePara;
            string sChannel;


            // Timing starts before the body is read.
            DateTime dtBegin = DateTime.Now;

            //系统异常
            sRet = MyUtil.GetErrorStr("SYSTEM_ERROR", "系统异常:" + "[礼品卡支付]");

            try
            {
                Stream s = HttpContext.Current.Request.InputStream;
                byte[] b = new byte[s.Length];
                s.Position = 0;   //设置流的起始位置
                s.Read(b, 0, (int)s.Length);
                // Decoded as UTF-8. The text is kept whole, because it is forwarded as it is
                // below.
                strServerContent = Encoding.UTF8.GetString(b);


                //记录日志
                Global.log4.Debug("[礼品卡支付]入参:" + strServerContent.Replace("\n", "").Replace("\r", ""));

                //读取参数
                //用JSon格式化出入参

                jobDePara = JObject.Parse(strServerContent);

                //处理参数Channel
                if (!MyUtil.CheckJsonKey(jobDePara, "channel"))
                {
                    // No itemList is extracted here. The body only needs to parse as a JSON object
                    // and carry a channel key.
                    sRet = MyUtil.GetErrorStr("-1", "[礼品卡支付]" + "参数错误，channel(渠道号)不允许为空。 ");
                    return;
                }
                else
                {
                    sChannel = jobDePara["channel"].ToString();
                }
                
                // Only allaBex is supported, and any other channel returns -2.
                if (string.Compare(sChannel, "allaBex", true) == 0)
                {
                    //调用会员接口
                    WebCardApiAllaBex clsWCard = new WebCardApiAllaBex();

                    // The entire request text, channel included, goes to GiftCardPay. The client
                    // class is left to read whatever fields it needs from it.
                    sRet = clsWCard.GiftCardPay(strServerContent);
                }
                else
                {
                    sRet = MyUtil.GetErrorStr("-2", "[礼品卡支付]系统不支持渠道[" + sChannel + "]");
                }

                // The success log strips line breaks but skips UnicodeToGB.
                Global.log4.Debug("[礼品卡支付返回结果:" + sRet.Replace("\n", "").Replace("\r", ""));
            }
            catch (MyException clsE)
            {
                // MyException and general exceptions produce the same -1 reply.
                sRet = MyUtil.GetErrorStr("-1", clsE.Message);
                Global.log4.Error("[礼品卡支付]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            catch (Exception e)
            {
                sRet = MyUtil.GetErrorStr("-1", e.Message);
                Global.log4.Error("[礼品卡支付]--返回结果:" + MyUtil.UnicodeToGB(sRet.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
            }
            finally
            {
                DateTime dtEnd = DateTime.Now;

                int mSec = MyUtil.DateTimeSpan(dtBegin, dtEnd);
                if (mSec > 5000)
                {
                    Global.log4.Debug("警告[礼品卡支付]接口耗时:" + mSec);
                }

                //输出
                HttpContext.Current.Response.ContentType = "application/json; charset=utf-8";
                HttpContext.Current.Response.CacheControl = "no-cache";
                HttpContext.Current.Response.Write(MyUtil.UnicodeToGB(sRet));

                HttpContext.Current.Response.Flush();
                // Ends the request after the flush, as every method here does, so nothing further
                // is written to the reply.
                HttpContext.Current.Response.End();
            }
        }
    }
}
