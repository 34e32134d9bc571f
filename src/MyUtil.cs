using System;
using System.Web;
using System.Text;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using LitJson;
using Newtonsoft.Json;
using System.Security.Cryptography;

namespace ZenriVel
{
    public static class MyUtil
    {
        #region 字符编码转换
        /// <summary>
        /// unicode字符转换为GB字符
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string UnicodeToGB(string text)
        {
            MatchCollection mc = Regex.Matches(text, "\\\\u([\\w]{4})");
            if (mc != null && mc.Count > 0)
            {
                foreach (Match m in mc)
                {
                    string code = m.Value.Substring(2);
                    byte[] bytes = new byte[2];
                    int high = Convert.ToInt32(code.Substring(0, 2), 16);
                    int low = Convert.ToInt32(code.Substring(2), 16);
                    bytes[0] = (byte)low;
                    bytes[1] = (byte)high;
                    // Replace swaps every occurrence at once, so later matches of the same escape
                    // find nothing left to replace.
                    text = text.Replace(m.Value, Encoding.Unicode.GetString(bytes));
                }
            }
            return text;
        }
        #endregion

        public static string GenerateNonceStr()
        {
            // The 32 hex digits of a new GUID, without hyphens.
            return Guid.NewGuid().ToString().Replace("-", "");
        }


        public static string GetTimeStamp(int nType)
        {
            // The reference point is the Unix epoch shifted by eight hours with no time zone, so
            // the result equals a Unix timestamp only when the local clock is at UTC+8. An nType
            // of 1 gives whole seconds and any other value gives milliseconds, rounded by
            // Convert.ToInt64.
            TimeSpan ts = DateTime.Now - new DateTime(1970, 1, 1, 8, 0, 0, 0);
            if (nType == 1)
            {
                return Convert.ToInt64(ts.TotalSeconds).ToString();
            }
            else
            {
                return Convert.ToInt64(ts.TotalMilliseconds).ToString();
            }
        }

        /// <summary>
        /// 获取当前日期yyyyMMdd
        /// </summary>
        /// <returns></returns>
        public static string GetCurrentDate()
        {
            return DateTime.Now.ToString("yyyyMMdd");
        }

        public static string GetCurrentDateTime()
        {
            return DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
        }

        public static string GetCurrentDateTime1()
        {
            return DateTime.Now.ToString("yyyyMMddHHmmss");
        }

        public static string Stamp2Time(string stamp)
        {
            DateTime dt_1970 = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));

            long lTime;
            // A 13-digit stamp is read as milliseconds, and appending four zeros turns it into
            // 100-nanosecond ticks. Any other length is read as seconds and gets seven zeros, so
            // "1000" becomes 10,000,000,000 ticks, which is 1000 seconds. Non-digit input makes
            // long.Parse throw.
            if (stamp.Length == 13)
            {
                lTime = long.Parse(stamp + "0000");
            }
            else
            {
                lTime = long.Parse(stamp + "0000000");
            }
            TimeSpan toNow = new TimeSpan(lTime);
            return dt_1970.Add(toNow).ToString("yyyy/MM/dd HH:mm:ss");
        }



        public static int DateTimeSpan(DateTime dtStart, DateTime dtEnd)
        {
            TimeSpan tTime = dtEnd - dtStart;
            // Milliseconds, rounded up. The result is negative when dtEnd is earlier, and spans
            // longer than int.MaxValue milliseconds, about 24.8 days, do not fit.
            return (int)Math.Ceiling(tTime.TotalMilliseconds);
        }



        /// <summary>
        /// Builds a JSON object with "code" and "message" keys. The overload below lets the caller
        /// choose both key names.
        /// </summary>
        public static string GetErrorStr(string err_code, string err_errmsg)
        {
            // "{\"code\":\"-100\",\"message\":\"数据库操作失败\"}";
            JsonData jdwebData = new JsonData();
            jdwebData["code"] = err_code;
            jdwebData["message"] = err_errmsg;
            return jdwebData.ToJson();
        }

        public static string GetErrorStr(string err_key, string err_code, string msg_key, string msg_text)
        {
            // "{\"code\":\"E00005\",\"msg\":\"用户已存在\"}";
            JsonData jdwebData = new JsonData();
            jdwebData[err_key] = err_code;
            jdwebData[msg_key] = msg_text;
            return jdwebData.ToJson();
        }

        /// <summary>
        /// Produces {"code":"0","message":"","data":[{"code":"0"}]} as indented JSON, with one
        /// placeholder row in data.
        /// </summary>
        public static string SetResultJoson()
        {
            // 设置规定返回格式
            // 数据占位符Data，此处只做占位符声明
            Newtonsoft.Json.Linq.JObject jmRoot = new Newtonsoft.Json.Linq.JObject();
            jmRoot.Add("code", "0");
            jmRoot.Add("message", "");
            JArray jArray = new JArray();
            JObject jData = new JObject();
            jData["code"] = "0";
            jArray.Add(jData);
            jmRoot.Add("data", jArray);
            return jmRoot.ToString();
        }

        public static string SetResultJoson(string code, string message, string data)
        {
            // data is stored as a JSON string, so JSON passed in ends up escaped inside quotes.
            // The JArray overload below nests it as real JSON instead.
            JsonData jdData = new JsonData();
            jdData["code"] = code;
            jdData["message"] = message;
            jdData["data"] = data;
            return jdData.ToJson();
        }


        public static string SetResultJoson(string code, string message, Newtonsoft.Json.Linq.JArray jdata)
        {
            // 设置规定返回格式
            // 数据占位符Data，此处只做占位符声明
            Newtonsoft.Json.Linq.JObject jmRoot = new Newtonsoft.Json.Linq.JObject();
            jmRoot.Add("code", code);
            jmRoot.Add("message", message);
            jmRoot.Add("data", jdata);
            return jmRoot.ToString();
        }

        /// <summary>
        /// 检查jobject,某节点数据是否存在
        /// </summary>
        /// <param name="jo"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static Boolean CheckJsonKey(Newtonsoft.Json.Linq.JObject jo, String key)
        {
            // 检查数据合法性
            if (jo.Property(key) == null || jo.Property(key).Value.ToString() == "")
            {
                //返回数据为必填项
                return false;
            }
            // Reached only when the property exists and the text of its value is non-empty; a
            // missing key and an empty string both return false.
            return true;
        }

        /// <summary>
        /// 日期比较，前者大返回-1，相等返回0，前者小返回1
        /// </summary>
        /// <param name="date1">"2011/5/1 1:32:49"</param>
        /// <param name="date2"></param>
        /// <returns></returns>
        public static int CompareDate(string date1, string date2)
        {
            var s1 = Convert.ToDateTime(date1);//前者
            var s2 = Convert.ToDateTime(date2);//后者
            // The sign is inverted relative to DateTime.Compare: -1 when date1 is later and 1 when
            // it is earlier. Parsing uses the current culture and throws FormatException on text
            // it cannot read.
            var result = DateTime.Compare(s1, s2);//前者和后者对比

            if (result > 0)//前者大于后者
            {
                return -1;
            }
            else if (result == 0)//前者和后者相等
            {
                return 0;
            }
            else//前者小于后者
            {
                return 1;
            }
        }

        /// <summary>
        /// 结构转字节数组
        /// </summary>
        /// <param name="structure"></param>
        /// <returns></returns>
        public static byte[] StructToBytes(Object structure)
        {
            //获取对象大小
            int size = Marshal.SizeOf(structure);
            //构建一个结构对象并返回实例对象的地址开头的整数
            IntPtr pStr = Marshal.AllocHGlobal(size);
            // The unmanaged block is freed in finally, so it is released even if StructureToPtr or
            // Copy throws. fDeleteOld is false because the block is new and holds no earlier
            // structure.
            try
            {
                //将指定结构对象转换成指定类型对象
                Marshal.StructureToPtr(structure, pStr, false); //Pass true to delete old data, else data may locked.
                byte[] bData = new byte[size];
                //从 存储块复制到数组或内存对象的开始
                Marshal.Copy(pStr, bData, 0, size);

                //返回缓冲区
                return bData;
            }
            finally
            {
                //释放由Marshal.AllocHGlobal 分配的非托管内存
                Marshal.FreeHGlobal(pStr);
            }
        }

        /// <summary>
        /// 字节数组转结构
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="strcutType"></param>
        /// <returns></returns>
        public static Object BytesToStruct(byte[] bytes, System.Type strcutType)
        {
            int size = Marshal.SizeOf(strcutType);
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                // bytes must hold at least the marshaled size of strcutType, or Marshal.Copy
                // throws. Any extra bytes are ignored.
                Marshal.Copy(bytes, 0, buffer, size);
                return Marshal.PtrToStructure(buffer, strcutType);

            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        public static void SaveDrarenexTranRecord(String cardBillNo, String tranId, string tranDate)
        {
            // b2c 不需要 转售增加交易记录
        }
    }
}
