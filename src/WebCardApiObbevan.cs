/*
 * Turns member-card, points, stored-value and coupon requests into SQL and runs them through
 * DBOperationCard, returning strings to the caller. The lookup methods read one record with
 * GetMultiColumnRecord, parse it as a JSON object, wrap it in a one-element array and pass it to
 * MyUtil.SetResultJoson with code "0". The write methods build one statement per call, or one per
 * element of a JSON array, and return the string from ExecuteSqlWithTran unchanged. SqlText and
 * SqlNumber prepare values that are spliced into SQL text, while two paths pass negated amounts as
 * SqlParameter values instead. Each method creates and disposes its own DBOperationCard.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace ZenriVel
{   
    public class WebCardApiObbevan
    {                
        /// <summary>
        /// Doubles every single quote so the value can sit inside a '...' literal, e.g. O'Neil
        /// becomes O''Neil. A null input is returned as null and becomes an empty slot when
        /// concatenated.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// Checks that a value placed unquoted into SQL reads as a plain decimal. Null or empty
        /// input is returned as is, so the caller gets an empty argument slot rather than an
        /// exception.
        /// </summary>
        private static string SqlNumber(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            decimal number;
            // Only surrounding spaces, a sign and a decimal point are allowed. "1,000" and "1e3"
            // fail, and the invariant culture means "12,5" fails too while "12.5" passes.
            NumberStyles styles = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;
            if (!decimal.TryParse(value, styles, CultureInfo.InvariantCulture, out number))
                throw new FormatException("Invalid numeric value: " + value);
            // Returns the caller's original text, not the parsed decimal, so " -12.50 " goes into
            // the SQL with its spaces and sign.
            return value;
        }

        /// <summary>
        /// Runs psal_card_info_query with the whole input as one quoted argument. There is no
        /// try/catch, so a database error or a result that is not a JSON object propagates to the
        /// caller.
        /// </summary>
        public string MemberInfoQuery(string sparams)
        {
            string strSql= " psal_card_info_query '"+SqlText(sparams)+"'";
            Global.log4.Info("[会员查询]SQL:"+strSql);
            DBOperationCard dao = new DBOperationCard();            
            string outdatas = dao.GetMultiColumnRecord(strSql);
            Global.log4.Info("[会员查询]resutl:" + outdatas);
            dao.Dispose(); 

            JArray conlist =new JArray();
            // JObject.Parse throws unless the result string is a single JSON object; an array or
            // empty text fails here.
            JObject JO=JObject.Parse(outdatas);
            conlist.Add(JO);
            return MyUtil.SetResultJoson("0", "", conlist);
        }
        #region 会员积分-加积分
        /// <summary>
        /// Adds points through psal_save_card_reco_webservice with '7' fixed as the fifth argument.
        /// posNo is accepted but never placed in the SQL. No try/catch: a FormatException from
        /// SqlNumber or a database error reaches the caller.
        /// </summary>
        public string MemberPointAdd(string cardNo, string userType, string storeId, string Integral, string tradeNo, string operUser, string posNo, string cardBillNo, string correctFlag)
        {
            // Argument order is cardNo, userType, tradeNo, storeId, '7', Integral, operUser,
            // cardBillNo, correctFlag; the two numeric values are unquoted, so Integral "15" is
            // sent as 15.
            string strSql = "execute psal_save_card_reco_webservice '" + SqlText(cardNo) + "','" + SqlText(userType) + "','" + SqlText(tradeNo) + "','" + SqlText(storeId) + "','7'," + SqlNumber(Integral) + ",'" + SqlText(operUser) + "','" + SqlText(cardBillNo) + "'," + SqlNumber(correctFlag);

            List<string> lstSQL = new List<string>();
            lstSQL.Add(strSql);
            Global.log4.Debug("[会员加积分]SQL命令:" + strSql);


            DBOperationCard dao = new DBOperationCard();
            // The result string from ExecuteSqlWithTran is returned without parsing or wrapping,
            // unlike the lookup methods.
            string outInfos = dao.ExecuteSqlWithTran(lstSQL);
            Global.log4.Info("[会员加积分]结果:" + outInfos);
            dao.Dispose();

            return outInfos;   
        }
        #endregion
        #region 会员积分-减积分
        /// <summary>
        /// Same procedure and argument order as MemberPointAdd, but values travel as SqlParameter
        /// objects and the points value is negated before sending.
        /// </summary>
        public string MemberPointReduce(string cardNo, string userType, string storeId, string Integral, string tradeNo, string operUser, string posNo, string cardBillNo, string correctFlag)
        {
            //参数化传值，积分在此取负数
            string strSql = "execute psal_save_card_reco_webservice @cardNo,@userType,@tradeNo,@storeId,'7',@integral,@operUser,@cardBillNo,@correctFlag";
            // Integral "30" is parsed and sent as -30. An empty Integral passes SqlNumber
            // unchanged and then makes decimal.Parse throw FormatException; a null one makes it
            // throw ArgumentNullException. Both propagate because nothing here catches them.
            // correctFlag is checked but sent as a string.
            SqlParameter[] sqlParams = { new SqlParameter("@cardNo", cardNo), new SqlParameter("@userType", userType), new SqlParameter("@tradeNo", tradeNo),
                new SqlParameter("@storeId", storeId), new SqlParameter("@integral", -decimal.Parse(SqlNumber(Integral), CultureInfo.InvariantCulture)),
                new SqlParameter("@operUser", operUser), new SqlParameter("@cardBillNo", cardBillNo), new SqlParameter("@correctFlag", SqlNumber(correctFlag)) };

            List<string> lstSQL = new List<string>();
            lstSQL.Add(strSql);
            // The log shows only the placeholder names, not the values bound to them.
            Global.log4.Debug("[会员减积分]SQL命令:" + strSql);

            DBOperationCard dao = new DBOperationCard();
            // The parameter list holds one array per statement, matched to lstSQL by position.
            string outInfos = dao.ExecuteSqlWithTran(lstSQL, new List<SqlParameter[]> { sqlParams });
            Global.log4.Info("[会员减积分]结果:" + outInfos);
            dao.Dispose();

            return outInfos;            
        }
        #endregion

        #region 会员储值查询 ObbevanMemberStoreQuery
        /// <summary>
        /// Runs pandroid_get_member_info with the input as one quoted argument and returns the
        /// result in the same wrapped form as MemberInfoQuery.
        /// </summary>
        public string MemberStoreQuery(string sparams) 
        {
            string strSql = "execute pandroid_get_member_info '" + SqlText(sparams) + "'";
            // Logs the raw input, not the SQL text.
            Global.log4.Info("[会员储值查询]入参:" + sparams);
            DBOperationCard dao = new DBOperationCard();
            string outdatas = dao.GetMultiColumnRecord(strSql);
            Global.log4.Info("[会员储值查询]resutl:"+outdatas);
            dao.Dispose();

            JArray conlist =new JArray();
            JObject JO=JObject.Parse(outdatas);
            conlist.Add(JO);
            return MyUtil.SetResultJoson("0", "", conlist);
        }

 
        #endregion

        #region 会员储值退款
        /// <summary>
        /// Refunds stored value for each element of a JSON array, collecting one statement per
        /// element and sending them all in one ExecuteSqlWithTran call. Invalid JSON, a bad amount
        /// or a database error is caught and returned as an error string with code "-1".
        /// </summary>
        public string MemberStoreRefund(string sparams)
        {
            List<string> lstSQL= new List<string>();
            List<SqlParameter[]> lstParams = new List<SqlParameter[]>();

            string outInfos =MyUtil.GetErrorStr("SYSTEM_ERROR","系统异常:[会员储值充值]");
            try
            {
                string cardNo;
                string tradeNo;
                string storeId;
                string operAmt;
                string operUser;
                string correctFlag;
                string cardBillNo; 
     
                // An empty array produces an empty statement list, which is still passed to
                // ExecuteSqlWithTran.
                JArray set = JArray.Parse(sparams);
                for(int i=0;i<set.Count;i++){
                    MyData conditions = new MyData();
                conditions.FromJsonStr(set[i].ToString());

                  // Each field becomes "" when it is missing or empty, so later code can read
                  // Length without a null check.
                  if(!conditions.IsSet("cardNo") || conditions.GetValue("cardNo").ToString()=="")
                  {cardNo="";  }
                  else
                  {cardNo=conditions.GetValue("cardNo").ToString(); }       

                  if(!conditions.IsSet("tradeNo") || conditions.GetValue("tradeNo").ToString()=="")
                  {tradeNo="";  }
                  else
                  {tradeNo=conditions.GetValue("tradeNo").ToString(); }     

                  if(!conditions.IsSet("storeId") || conditions.GetValue("storeId").ToString()=="")
                  {storeId="";  }
                  else
                  {storeId=conditions.GetValue("storeId").ToString(); }       
                      
                  if(!conditions.IsSet("operAmt") || conditions.GetValue("operAmt").ToString()=="")
                  {operAmt="";  }
                  else
                  {operAmt=conditions.GetValue("operAmt").ToString(); }       

                  if(!conditions.IsSet("operUser") || conditions.GetValue("operUser").ToString()=="")
                  {operUser="";  }
                  else
                  {operUser=conditions.GetValue("operUser").ToString(); }       

                  if(!conditions.IsSet("correctFlag") || conditions.GetValue("correctFlag").ToString()=="")
                  {correctFlag="";  }
                  else
                  {correctFlag=conditions.GetValue("correctFlag").ToString(); }       

                  if(!conditions.IsSet("cardBillNo") || conditions.GetValue("cardBillNo").ToString()=="")
                  {cardBillNo="";  }
                  else
                  {cardBillNo=conditions.GetValue("cardBillNo").ToString(); }       


                string strSql;
                SqlParameter[] sqlParams = null;
 
                // With cardBillNo of two or more characters and any correctFlag, the parameterized
                // psal_save_checkpay_webservice call is used; otherwise pandroid_card_oper_reco
                // gets text arguments and the amount is negated by prefixing a minus sign inside
                // quotes, so operAmt "50" is sent as '-50'. A one-character cardBillNo, e.g. "7",
                // falls to the second branch.
                if (cardBillNo.Length > 1 && correctFlag.Length > 0)
                {
                    //参数化传值，金额在此取负数
                    strSql = " psal_save_checkpay_webservice  '4',@cardNo,@tradeNo,@storeId,'8',@operAmt,@operUser,@cardBillNo,@correctFlag";
                    // operAmt "50" is parsed and sent as -50. An empty operAmt makes decimal.Parse
                    // throw here, which the outer catch turns into an error string.
                    sqlParams = new SqlParameter[] { new SqlParameter("@cardNo", cardNo), new SqlParameter("@tradeNo", tradeNo), new SqlParameter("@storeId", storeId),
                        new SqlParameter("@operAmt", -decimal.Parse(SqlNumber(operAmt), CultureInfo.InvariantCulture)), new SqlParameter("@operUser", operUser),
                        new SqlParameter("@cardBillNo", cardBillNo), new SqlParameter("@correctFlag", SqlNumber(correctFlag)) };
                }
                else
                    strSql = " pandroid_card_oper_reco  '" + SqlText(cardNo) + "','" + SqlText(tradeNo) +"','" + SqlText(storeId) +"','8',-1,'-" + SqlText(operAmt) +"','"+ SqlText(operUser) +"'";
                           
                lstSQL.Add(strSql);
                // A null entry is added for text-only statements so that lstParams stays aligned
                // with lstSQL by index.
                lstParams.Add(sqlParams);
                }
 
              
               DBOperationCard dao = new DBOperationCard();

                // The comma-joined text is used only for logging; the list itself is what gets
                // executed.
                string strlstSQL=string.Join(",", lstSQL.ToArray());
                Global.log4.Debug("[会员储值退款]调用参数:" + strlstSQL);

                outInfos=dao.ExecuteSqlWithTran(lstSQL, lstParams); 
                dao.Dispose();

                Global.log4.Info("[会员储值退款]--返回结果:"+outInfos);
                return outInfos;
            }
            catch (Exception ex)
            {
                // The message is stripped of line breaks and has % doubled before logging; the
                // returned string keeps the original message.
                outInfos = MyUtil.GetErrorStr("-1",ex.Message);
                Global.log4.Error("[会员储值退款]--返回结果:" + MyUtil.UnicodeToGB(outInfos.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
                return outInfos;
            }
        }
        #endregion

        #region 会员储值消费 ObbevanMemberStorePay
        /// <summary>
        /// Records stored-value payments, with the same JSON-array input, field defaults and branch
        /// condition as MemberStoreRefund, but every value is spliced into SQL text and the amount
        /// keeps the sign the caller sent.
        /// </summary>
        public string MemberStorePay(string sparams) 
        {
            List<string> lstSQL= new List<string>();

            string outInfos = MyUtil.GetErrorStr("SYSTEM_ERROR", "系统异常:[会员储值消费]");
            try
            {
                string cardNo;
                string tradeNo;
                string storeId;
                string operAmt;
                string operUser;
                string correctFlag;
                string cardBillNo; 
     
                JArray set = JArray.Parse(sparams);
                for(int i=0;i<set.Count;i++){
                    MyData conditions = new MyData();
                conditions.FromJsonStr(set[i].ToString());

                  if(!conditions.IsSet("cardNo") || conditions.GetValue("cardNo").ToString()=="")
                  {cardNo="";  }
                  else
                  {cardNo=conditions.GetValue("cardNo").ToString(); }       

                  if(!conditions.IsSet("tradeNo") || conditions.GetValue("tradeNo").ToString()=="")
                  {tradeNo="";  }
                  else
                  {tradeNo=conditions.GetValue("tradeNo").ToString(); }     

                  if(!conditions.IsSet("storeId") || conditions.GetValue("storeId").ToString()=="")
                  {storeId="";  }
                  else
                  {storeId=conditions.GetValue("storeId").ToString(); }       
                      
                  if(!conditions.IsSet("operAmt") || conditions.GetValue("operAmt").ToString()=="")
                  {operAmt="";  }
                  else
                  {operAmt=conditions.GetValue("operAmt").ToString(); }       

                  if(!conditions.IsSet("operUser") || conditions.GetValue("operUser").ToString()=="")
                  {operUser="";  }
                  else
                  {operUser=conditions.GetValue("operUser").ToString(); }       

                  if(!conditions.IsSet("correctFlag") || conditions.GetValue("correctFlag").ToString()=="")
                  {correctFlag="";  }
                  else
                  {correctFlag=conditions.GetValue("correctFlag").ToString(); }       

                  if(!conditions.IsSet("cardBillNo") || conditions.GetValue("cardBillNo").ToString()=="")
                  {cardBillNo="";  }
                  else
                  {cardBillNo=conditions.GetValue("cardBillNo").ToString(); }       


                string strSql;
                // cardBillNo longer than one character plus a non-empty correctFlag selects
                // psal_save_checkpay_webservice with operAmt unquoted; otherwise
                // pandroid_card_oper_reco receives operAmt as a quoted string, e.g. '25'.
                if (cardBillNo.Length > 1 && correctFlag.Length > 0)
                    strSql = " psal_save_checkpay_webservice  '4','" + SqlText(cardNo) + "','" + SqlText(tradeNo) + "','" + SqlText(storeId) + "','8'," + SqlNumber(operAmt) + ",'" + SqlText(operUser) + "','" + SqlText(cardBillNo) + "'," + SqlNumber(correctFlag);
                else
                    strSql = " pandroid_card_oper_reco  '" + SqlText(cardNo) + "','" + SqlText(tradeNo) + "','" + SqlText(storeId) + "','8',-1,'" + SqlText(operAmt) + "','" + SqlText(operUser) + "'";
                           
                lstSQL.Add(strSql);
                }
 
               DBOperationCard dao = new DBOperationCard();

                string strlstSQL=string.Join(",", lstSQL.ToArray());
                Global.log4.Debug("[会员储值消费]调用参数:" + strlstSQL);       
                // All statements from the array go in one call, and its result string is returned
                // as is.
                outInfos=dao.ExecuteSqlWithTran(lstSQL); 
                dao.Dispose();
                Global.log4.Info("[会员储值消费]--SQL结果:"+outInfos);
                return outInfos;
            }
            catch (Exception ex)
            {
                outInfos = MyUtil.GetErrorStr("-1",ex.Message);
                Global.log4.Error("[会员储值消费]--返回结果:" + MyUtil.UnicodeToGB(outInfos.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));               
                return outInfos;
            }
        }
        #endregion

        #region 会员卡记录流水号 ObbevanMemberCardBillNo
        /// <summary>
        /// Returns the last six characters of the highest vbillno whose first 14 characters equal
        /// the input, or '0' when none match. With stored values P000041 and P000107 for a
        /// 14-character prefix P, the string maximum is P000107 and the result is 000107.
        /// </summary>
        public string MemberCardBillNo(string sparams)
        {
            string outInfos;

            try
            {
                // max() compares strings, so the numbering only orders correctly while suffixes
                // keep a fixed width. Input longer than 14 characters can never equal
                // left(vbillno,14).
                string strSql = string.Format(@" select isnull(convert(varchar(6),right(max(vbillno),6)),'0') as cardbillno from cad_bill_reco where left(vbillno,14) = '{0}' ", SqlText(sparams));
                DBOperationCard dao = new DBOperationCard();
                Global.log4.Debug("[会员卡记录流水号]调用参数:" + strSql);

                outInfos = dao.GetMultiColumnRecord(strSql); 
                // Line breaks are removed and % doubled only in the logged copy; the parsed string
                // is untouched.
                Global.log4.Debug("[会员卡记录流水号]调用返回结果:" + MyUtil.UnicodeToGB(outInfos.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));

                JArray conlist = new JArray();
                JObject JO = JObject.Parse(outInfos);
                conlist.Add(JO);
                return MyUtil.SetResultJoson("0", "", conlist);
            }
            catch (Exception ex)
            {
                outInfos = MyUtil.GetErrorStr("-1", ex.Message);
                Global.log4.Error("[会员卡记录流水号]--返回结果:" + MyUtil.UnicodeToGB(outInfos.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
                return outInfos;
            }
        }
        #endregion

        #region 会员当天消费金额 ObbevanMemberTodayMagCardCost
        /// <summary>
        /// Sums today's rows for one card where coperkind is '8', each nopramt multiplied by
        /// -idirect. Rows 30 with idirect -1 and 10 with idirect 1 give 30 - 10 = 20. With no rows
        /// the sum is NULL and '0.00' is returned.
        /// </summary>
        public string MemberTodayMagCardCost(string sparams)
        {
            string outInfos;

            try
            {
                // datediff(dd, dcreatetime, getdate()) = 0 matches rows on the database server's
                // current calendar day, not the last 24 hours.
                string strSql = string.Format("select isnull(convert(varchar(20),sum(nopramt * - idirect)), '0.00') as vvalue from cad_multi_reco where coperkind = '8' and vmulticardno = '{0}' and datediff(dd, dcreatetime, getdate()) = 0 ", SqlText(sparams));
                DBOperationCard dao = new DBOperationCard();
                Global.log4.Debug("[当天消费金额]调用参数:" + strSql);

                outInfos = dao.GetMultiColumnRecord(strSql);
                Global.log4.Debug("[当天消费金额]调用返回结果:" + MyUtil.UnicodeToGB(outInfos));

                JArray conlist = new JArray();
                JObject JO = JObject.Parse(outInfos);
                conlist.Add(JO);
                return MyUtil.SetResultJoson("0", "", conlist);
            }
            catch (Exception ex)
            {
                outInfos = MyUtil.GetErrorStr("-1", ex.Message);
                Global.log4.Error("[当天消费金额]--返回结果:" + MyUtil.UnicodeToGB(outInfos.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
                return outInfos;
            }
        }
        #endregion

        #region  查询券信息 ObbevanCouponInfoQuery
        /// <summary>
        /// Looks up one coupon in bas_replace_amt that is in a usable state and whose date window
        /// includes today, and returns it in the wrapped result form.
        /// </summary>
        public string CouponInfoQuery(string couponNo)
        {
            string outInfos;

            try
            {
                // Three states qualify: iusestatus 1 with nuseamt 0, iusestatus 4 with non-zero
                // nuseamt, or iusestatus 1 with positive nuseamt and creptype '2'. denomination is
                // negated for iusestatus 4, so ncirculation 50 becomes -50. Both datediff checks
                // are >= 0, so the start and end days themselves count.
                string strSql = string.Format("select vrecordno AS couponNo, cltrtype AS vltrtype,(ncirculation * case iusestatus when 4 then -1 else 1 END ) AS denomination,couponStatus = '1'  from bas_replace_amt  where ((iusestatus = 1 and nuseamt = 0) or (iusestatus = 4 and nuseamt != 0 ) OR ( iusestatus = 1 and nuseamt > 0 AND creptype = '2' ))     and datediff(day,dstartdate,getdate()) >= 0     and datediff(day,getdate(),denddate) >= 0     and vrecordno = '{0}' ", SqlText(couponNo));
                DBOperationCard dao = new DBOperationCard();
                Global.log4.Debug("[查询券信息]调用参数:" + strSql);

                outInfos = dao.GetMultiColumnRecord(strSql); 
                Global.log4.Debug("[查询券信息]调用返回结果:" + MyUtil.UnicodeToGB(outInfos));

                JArray conlist = new JArray();
                JObject JO = JObject.Parse(outInfos);
                conlist.Add(JO);
                return MyUtil.SetResultJoson("0", "", conlist);
            }
            catch (Exception ex)
            {
                outInfos = MyUtil.GetErrorStr("-1", ex.Message);
                Global.log4.Error("[查询券信息]--返回结果:" + MyUtil.UnicodeToGB(outInfos.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
                return outInfos;
            }
        }
        #endregion

          #region  查询会员优惠券信息 
        /// <summary>
        /// Same result shape as CouponInfoQuery but read from osm_custom_coupon, with vltrtype
        /// always empty and couponStatus fixed to '1'.
        /// </summary>
        public string MemberCouponInfoQuery(string couponNo)
        {
            string outInfos;

            try
            {
                // Only status 1, usage 1 or 2 and couponType '02' qualify; denomination is negated
                // when usage is 2, so reduamount 20 becomes -20. The date window includes both end
                // days.
                string  strSql = string.Format("select couponno AS couponNo, '' AS vltrtype,(reduamount * case when usage = 2 then -1 else 1 end ) AS denomination,couponStatus = '1'  from osm_custom_coupon  where status = 1     and (usage = 1 or usage = 2 )     and [couponType] = '02'      and datediff(day,useStartDate,getdate()) >= 0     and datediff(day,getdate(),useEndDate) >= 0     and couponno = '{0}' ", SqlText(couponNo));
                DBOperationCard dao = new DBOperationCard();
                Global.log4.Debug("[查询会员券信息]调用参数:" + strSql);

                outInfos = dao.GetMultiColumnRecord(strSql); 
                Global.log4.Debug("[查询会员券信息]调用返回结果:" + MyUtil.UnicodeToGB(outInfos));

                JArray conlist = new JArray();
                JObject JO = JObject.Parse(outInfos);
                conlist.Add(JO);
                return MyUtil.SetResultJoson("0", "", conlist);
            }
            catch (Exception ex)
            {
                outInfos = MyUtil.GetErrorStr("-1", ex.Message);
                Global.log4.Error("[查询会员券信息]--返回结果:" + MyUtil.UnicodeToGB(outInfos.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
                return outInfos;
            }
        }
        #endregion
        #region  查验券信息 ObbevanCouponVerification
        /// <summary>
        /// Writes off coupons for each element of a JSON array through
        /// psal_save_checkpay_webservice, sending all statements in one ExecuteSqlWithTran call;
        /// errors are caught and returned as a "-1" error string.
        /// </summary>
        public string CouponVerification(string sparams)
        {

            List<string> lstSQL = new List<string>();

            string operUser;
            string correctFlag;
            string cardBillNo;
   
            string couponNo;
            string tradeNo;
            string storeId;
            string operAmt;

            string outInfos;

            try
            {
     
                JArray set = JArray.Parse(sparams);
              for (int i = 0; i < set.Count; i++)
              {
                 MyData conditions = new MyData();
                 conditions.FromJsonStr(set[i].ToString());
 
                 // Only presence is checked here; a missing key becomes "".
                 couponNo = conditions.IsSet("couponNo") ? conditions.GetValue("couponNo").ToString() : "";
                 tradeNo = conditions.IsSet("tradeNo") ? conditions.GetValue("tradeNo").ToString() : "";
                 storeId = conditions.IsSet("storeId") ? conditions.GetValue("storeId").ToString() : "";
                 operAmt = conditions.IsSet("operAmt") ? conditions.GetValue("operAmt").ToString() : "";
                 operUser = conditions.IsSet("operUser") ? conditions.GetValue("operUser").ToString() : "";
                 cardBillNo = conditions.IsSet("cardBillNo") ? conditions.GetValue("cardBillNo").ToString() : "";
                 correctFlag = conditions.IsSet("correctFlag") ? conditions.GetValue("correctFlag").ToString() : "";

                 string strSql;
                 string payType = conditions.IsSet("payType") ? conditions.GetValue("payType").ToString() : "";
                 // payType "28" sends '28' as the first argument and any other value, including a
                 // missing one, sends '6'. The fifth argument is always an empty string.
                 if (payType.Equals("28"))
                 {
                     //优惠券
                     strSql = " psal_save_checkpay_webservice  '28','" + SqlText(couponNo) + "','" + SqlText(tradeNo) + "','" + SqlText(storeId) + "',''," + SqlNumber(operAmt) + ",'" + SqlText(operUser) + "','" + SqlText(cardBillNo) + "'," + SqlNumber(correctFlag);
                 } else
                 {
                     //现金券
                     strSql = " psal_save_checkpay_webservice  '6','" + SqlText(couponNo) + "','" + SqlText(tradeNo) + "','" + SqlText(storeId) + "',''," + SqlNumber(operAmt) + ",'" + SqlText(operUser) + "','" + SqlText(cardBillNo) + "'," + SqlNumber(correctFlag);
                 }
                 
                 lstSQL.Add(strSql);
                }
 
                DBOperationCard dao = new DBOperationCard();

                string strlstSQL=string.Join(",", lstSQL.ToArray());
                Global.log4.Debug("[券核销]调用参数:" + strlstSQL);

                // The result is returned without an info log, unlike the other write methods.
                outInfos=dao.ExecuteSqlWithTran(lstSQL); 
                dao.Dispose();
                return outInfos;
 
            }
            catch (Exception ex)
            {
                outInfos = MyUtil.GetErrorStr("-1", ex.Message);
                Global.log4.Error("[券核销]--返回结果:" + MyUtil.UnicodeToGB(outInfos.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
                return outInfos;
            }
        }
        #endregion

        #region  现金券生成
        /// <summary>
        /// Creates gift tickets through psal_save_gift_ticket, one statement per JSON array
        /// element, all sent in one ExecuteSqlWithTran call; errors are caught and returned as a
        /// "-1" error string.
        /// </summary>
        public string CashCouponsGenerate(string sparams)
        {

            List<string> lstSQL = new List<string>();

            string ticketNo;
            string storeId;
            string duMoney;
            string operUser;
            string tradeNo;
            string promGiftDay;
            string correctFlag;
            string cardBillNo;
            string startDate;
            string overDate;

            string outInfos;

            try
            {
     
                JArray set = JArray.Parse(sparams);
              for (int i = 0; i < set.Count; i++)
              {
                 MyData conditions = new MyData();
                 conditions.FromJsonStr(set[i].ToString());

                 ticketNo = !conditions.IsSet("ticketNo") || conditions.GetValue("ticketNo").ToString() == ""
                     ? "" : conditions.GetValue("ticketNo").ToString();

                 storeId = !conditions.IsSet("storeId") || conditions.GetValue("storeId").ToString() == ""
                     ? "" : conditions.GetValue("storeId").ToString();

                 // duMoney defaults to "0.00" when missing or empty, so the amount slot always
                 // holds a number; the other fields default to "".
                 duMoney = !conditions.IsSet("duMoney") || conditions.GetValue("duMoney").ToString() == ""
                     ? "0.00" : conditions.GetValue("duMoney").ToString();

                 operUser = !conditions.IsSet("operUser") || conditions.GetValue("operUser").ToString() == ""
                     ? "" : conditions.GetValue("operUser").ToString();

                 tradeNo = !conditions.IsSet("tradeNo") || conditions.GetValue("tradeNo").ToString() == ""
                     ? "" : conditions.GetValue("tradeNo").ToString();

                 promGiftDay = !conditions.IsSet("promGiftDay") || conditions.GetValue("promGiftDay").ToString() == ""
                     ? "" : conditions.GetValue("promGiftDay").ToString();

                 correctFlag = !conditions.IsSet("correctFlag") || conditions.GetValue("correctFlag").ToString() == ""
                     ? "" : conditions.GetValue("correctFlag").ToString();

                 cardBillNo = !conditions.IsSet("cardBillNo") || conditions.GetValue("cardBillNo").ToString() == ""
                     ? "" : conditions.GetValue("cardBillNo").ToString();

                 startDate = !conditions.IsSet("startDate") || conditions.GetValue("startDate").ToString() == ""
                     ? "" : conditions.GetValue("startDate").ToString();

                 overDate = !conditions.IsSet("overDate") || conditions.GetValue("overDate").ToString() == ""
                     ? "" : conditions.GetValue("overDate").ToString();
 
                 string strSql;
                 // An empty startDate selects the eight-argument call; otherwise startDate and
                 // overDate are appended as two quoted arguments, and overDate is sent even when
                 // it is empty.
                 if (startDate == "")
                 {
                     strSql = " psal_save_gift_ticket  '" + SqlText(ticketNo) + "','" + SqlText(storeId) +
                         "'," + SqlNumber(duMoney) + ",'" + SqlText(operUser) + "'," + SqlNumber(promGiftDay) + ",'" + SqlText(tradeNo) +
                         "','" + SqlText(cardBillNo) + "'," + SqlNumber(correctFlag);
                 }
                 else
                 {
                     strSql = " psal_save_gift_ticket  '" + SqlText(ticketNo) + "','" + SqlText(storeId) +
                       "'," + SqlNumber(duMoney) + ",'" + SqlText(operUser) + "'," + SqlNumber(promGiftDay) + ",'" + SqlText(tradeNo) +
                       "','" + SqlText(cardBillNo) + "'," + SqlNumber(correctFlag) + ",'" + SqlText(startDate) + "','" + SqlText(overDate) + "'";
                 }         

                 lstSQL.Add(strSql);
                }
 
                DBOperationCard dao = new DBOperationCard();

                string strlstSQL=string.Join(",", lstSQL.ToArray());
                Global.log4.Debug("[现金券生成]调用参数:" + strlstSQL);

                outInfos=dao.ExecuteSqlWithTran(lstSQL); 
                dao.Dispose();
                Global.log4.Info("[现金券生成]--返回结果:" + outInfos);
                return outInfos;
            }
            catch (Exception ex)
            {
                outInfos = MyUtil.GetErrorStr("-1", ex.Message);
                Global.log4.Error("[现金券生成]--返回结果:" + MyUtil.UnicodeToGB(outInfos.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
                return outInfos;
            }
        }
        #endregion

        #region  其他非会员积分转换类(转积分、详见附件字段数据描述 payType的类型不固定 作参数传给存储过程进行相应的支付类型的操作 ObbevanCheckPayVerification
        /// <summary>
        /// Runs check-type payments whose payType comes from the caller and is passed through as
        /// the first procedure argument; each JSON array element becomes one statement and all are
        /// sent in one call.
        /// </summary>
        public string CheckPayVerification(string sparams)
        {

            List<string> lstSQL = new List<string>();

            string payType;
            string payKind;
            string cardNo;
            string tradeNo;
            string storeId;
            string operAmt;
            string operIncr;
            string operUser;
            string correctFlag;
            string cardBillNo;
 

            string outInfos;

            try
            {
     
                JArray set = JArray.Parse(sparams);
              for (int i = 0; i < set.Count; i++)
              {
                 MyData conditions = new MyData();
                 conditions.FromJsonStr(set[i].ToString());
 
                 payType = !conditions.IsSet("payType") || conditions.GetValue("payType").ToString() == ""
                     ? "" : conditions.GetValue("payType").ToString();


                 payKind = !conditions.IsSet("payKind") || conditions.GetValue("payKind").ToString() == ""
                     ? "" : conditions.GetValue("payKind").ToString();

                 cardNo = !conditions.IsSet("cardNo") || conditions.GetValue("cardNo").ToString() == ""
                     ? "" : conditions.GetValue("cardNo").ToString();

                 tradeNo = !conditions.IsSet("tradeNo") || conditions.GetValue("tradeNo").ToString() == ""
                     ? "" : conditions.GetValue("tradeNo").ToString();

                 storeId = !conditions.IsSet("storeId") || conditions.GetValue("storeId").ToString() == ""
                     ? "" : conditions.GetValue("storeId").ToString();

                 // operAmt and operIncr default to "0.00", so both numeric slots hold a value even
                 // when the caller omits them.
                 operAmt = !conditions.IsSet("operAmt") || conditions.GetValue("operAmt").ToString() == ""
                     ? "0.00" : conditions.GetValue("operAmt").ToString();

                 operIncr = !conditions.IsSet("operIncr") || conditions.GetValue("operIncr").ToString() == ""
                     ? "0.00" : conditions.GetValue("operIncr").ToString();

                 operUser = !conditions.IsSet("operUser") || conditions.GetValue("operUser").ToString() == ""
                     ? "" : conditions.GetValue("operUser").ToString();

                 correctFlag = !conditions.IsSet("correctFlag") || conditions.GetValue("correctFlag").ToString() == ""
                     ? "" : conditions.GetValue("correctFlag").ToString();

                 cardBillNo = !conditions.IsSet("cardBillNo") || conditions.GetValue("cardBillNo").ToString() == ""
                     ? "" : conditions.GetValue("cardBillNo").ToString();
    

                 string strSql;

                 // payType "22" uses psal_save_checkpay22_webservice, which takes operIncr between
                 // operUser and cardBillNo; every other payType goes to
                 // psal_save_checkpay_webservice without operIncr.
                 if (payType == "22")
                 {

                     strSql = " psal_save_checkpay22_webservice '" + SqlText(payType) + "','" + SqlText(cardNo) + "','" + SqlText(tradeNo) + "','" + SqlText(storeId) + "','" + SqlText(payKind) +
                              "'," + SqlNumber(operAmt) + ",'" + SqlText(operUser) + "'," + SqlNumber(operIncr) + ",'" + SqlText(cardBillNo) + "'," + SqlNumber(correctFlag);                   
                 }
                 else
                 {
                     strSql = " psal_save_checkpay_webservice  '" + SqlText(payType) + "','" + SqlText(cardNo) + "','" + SqlText(tradeNo) + "','" + SqlText(storeId) + "','" + SqlText(payKind) +
                              "'," + SqlNumber(operAmt) + ",'" + SqlText(operUser) + "','" + SqlText(cardBillNo) + "'," + SqlNumber(correctFlag);
                 }
                 lstSQL.Add(strSql);
                }
 
                DBOperationCard dao = new DBOperationCard();

                string strlstSQL=string.Join(",", lstSQL.ToArray());
                Global.log4.Debug("[校验类支付核销]调用参数:" + strlstSQL);

                outInfos=dao.ExecuteSqlWithTran(lstSQL); 
                dao.Dispose();
                Global.log4.Info("[校验类支付核销]--返回结果:" + outInfos);
                return outInfos;
 
            }
            catch (Exception ex)
            {
                outInfos = MyUtil.GetErrorStr("-1", ex.Message);
                Global.log4.Error("[校验类支付核销]--返回结果:" + MyUtil.UnicodeToGB(outInfos.Replace("\n", "").Replace("\r", "").Replace("%", "%%")));
                return outInfos;
            }
        }
        #endregion 



        #region 会员操作记录-所有操作
        /// <summary>
        /// Writes one record through psal_save_card_reco_webservice, the same procedure as
        /// MemberPointAdd, with the caller's operKind in place of the fixed '7'. No try/catch, so
        /// errors reach the caller.
        /// </summary>
        public string MemberOperRecord(string cardNo,string userType,string operKind,string storeId,string operAmt,string tradeNo,string operUser)
        {
            // cardBillNo is always sent as an empty string and correctFlag as 0.
            string strSql = "execute psal_save_card_reco_webservice '" + SqlText(cardNo) + "','" + SqlText(userType) + "','" + SqlText(tradeNo) + "','" + SqlText(storeId) + "','" + SqlText(operKind) +"'," + SqlNumber(operAmt) + ",'" + SqlText(operUser) + "','', 0";


            List<string> lstSQL = new List<string>();
            lstSQL.Add(strSql);
            Global.log4.Debug("[会员操作记录]SQL命令:" + strSql);

            DBOperationCard dao = new DBOperationCard();
            string outInfos = dao.ExecuteSqlWithTran(lstSQL);
            Global.log4.Info("[会员操作记录]结果:" + outInfos);
            dao.Dispose();

            return outInfos;   
        }
        #endregion
    }
}
