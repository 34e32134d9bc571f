/*
 * Keeps named values in sorted key order and renders them as XML, JSON, URL-style text or display
 * text. It also builds and checks SHA1, SHA256 and MD5 signatures over those values. The sorted
 * dictionary is the only shared state. SetValue, FromXml and FromJsonStr fill it, and every
 * serializer and signer walks it in key order. The SHA signers sign text supplied by the caller,
 * or ToUrl output when none is given. MD5 always signs ToUrl output. Each signer appends a secret
 * and hashes the result.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Xml;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;

namespace ZenriVel
{
    /// <summary>
    /// MyData：管理数据的类
    /// </summary>
    /// <example>
    /// SetValue().GetValue()：设置或取出字段
    /// FromXml/ToXml：序列化/反序列化成XML
    /// FromJsonStr/ToJson：反序列化/序列化成JSON
    /// ToUrl：序列化成Url
    /// MakeSignXXX()/CheckSignXXX():用于做签名验证
    /// </example>
    /// 
    public class MyData
    {
        /// <summary>
        /// Sorted by the default string comparer, which fixes the parameter order in ToUrl and
        /// therefore in every signature. Setting a key that already exists overwrites its value
        /// instead of adding a duplicate.
        /// </summary>
        private SortedDictionary<String, Object> m_values = new SortedDictionary<String, Object>();

        #region 赋值函数

        /// <summary>
        /// 设置一个字段
        /// </summary>
        ///<param name="key">字段名</param>
        ///<param name="value">字段现</param>
        public void SetValue(String key, Object value)
        {
            m_values[key] = value;
        }

        /// <summary>
        /// 读取一个字段
        /// </summary>
        /// <param name="key">字段名</param>
        /// <returns>字段值</returns>
        public Object GetValue(String key)
        {
            // Returns null both for a missing key and for a key stored with a null value.
            Object o = null;
            m_values.TryGetValue(key, out o);
            return o;
        }


        /// <summary>
        /// 判断字段是否存在
        /// </summary>
        /// <param name="key">字段名</param>
        /// <returns>字段是否存在</returns>
        public bool IsSet(String key)
        {
            // A key stored with a null value counts as not set, the same as a missing key.
            Object o = null;
            m_values.TryGetValue(key, out o);
            if (null != o)
                return true;
            else
                return false;
        }

        #endregion

        #region 读取Dictionary的值

        /// <summary>
        /// 编码XML
        /// </summary>
        /// <returns>串行化成的XML字符串</returns>
        public String ToXml()
        {
            //数据为空时不能转化为xml格式
            if (0 == m_values.Count)
            {
                Global.log4.Error("MyData数据为空!");
                throw new MyException("MyData数据为空!");
            }

            String xml = "<xml>";

            foreach (KeyValuePair<String, Object> pair in m_values)
            {
                if (pair.Value == null)
                {
                    Global.log4.Error("MyData内部含有值为null的字段!");
                    throw new MyException("MyData内部含有值为null的字段!");
                }

                // The type test is exact. Only int and string pass, so long, bool, decimal or the
                // JToken values stored by FromJsonStr all throw MyException below.
                if (pair.Value.GetType() == typeof(int))
                {
                    xml += "<" + pair.Key + ">" + pair.Value.ToString() + "</" + pair.Key + ">";
                }
                else if (pair.Value.GetType() == typeof(String))
                {
                    // String values go inside CDATA, so markup characters in them need no
                    // escaping. Int values are written bare, and keys become element names
                    // unchanged.
                    xml += "<" + pair.Key + ">" + "<![CDATA[" + pair.Value.ToString() + "]]></" + pair.Key + ">";
                }
                else//除了string和int类型不能含有其他数据类型
                {
                    Global.log4.Error("MyData字段数据类型错误!");
                    throw new MyException("MyData字段数据类型错误!");
                }
            }
            xml += "</xml>";
            return xml;
        }

        /// <summary>
        /// 仅编码xml b2b添加
        /// </summary>
        /// <returns>串行化成的XML字符串</returns>
        public String ToXml(string sType, string nodeName)
        {
            //数据为空时不能转化为xml格式
            if (0 == m_values.Count)
            {
                Global.log4.Error("MyData数据为空!");
                throw new MyException("MyData数据为空!");
            }

            String xml = "<" + nodeName + ">";

            foreach (KeyValuePair<String, Object> pair in m_values)
            {
                if (pair.Value == null)
                {
                    Global.log4.Error("MyData内部含有值为null的字段!");
                    throw new MyException("MyData内部含有值为null的字段!");
                }


                // Only keys that start with sType and are longer than it are written. With sType
                // "item_", the key "item_code" is written, while "item_" and "order" are skipped.
                // The null check above still applies to skipped keys. If no key matches, the
                // result is an empty element such as "<node></node>".
                if ((pair.Key.Length > sType.Length) && (pair.Key.Substring(0, sType.Length) == sType))
                {
                    if (pair.Value.GetType() == typeof(int))
                    {
                        xml += "<" + pair.Key + ">" + pair.Value.ToString() + "</" + pair.Key + ">";
                    }
                    else if (pair.Value.GetType() == typeof(String))
                    {
                        // This overload escapes strings with SecurityElement.Escape instead of
                        // wrapping them in CDATA, so "a&b" becomes "a&amp;b".
                        xml += "<" + pair.Key + ">" + System.Security.SecurityElement.Escape(pair.Value.ToString()) + "</" + pair.Key + ">";
                    }
                    else//除了string和int类型不能含有其他数据类型
                    {
                        Global.log4.Error("MyData字段数据类型错误!");
                        throw new MyException("MyData字段数据类型错误!");
                    }
                }

            }
            xml = xml + "</" + nodeName + ">";
            return xml;
        }

        /// <summary>
        /// 由XML类型解析出键值对
        /// </summary>
        /// <returns>返回键值对</returns>
        public SortedDictionary<String, Object> FromXml(string xml)
        {
            if (String.IsNullOrEmpty(xml))
            {
                Global.log4.Error("将空的xml串转换为MyData不合法!");
                throw new MyException("将空的xml串转换为MyData不合法!");
            }
            // Text before the first "<xml>" is dropped. Input without that tag makes IndexOf
            // return -1, and Substring then throws ArgumentOutOfRangeException.
            string strXml = xml.Substring(xml.IndexOf("<xml>"));
            XmlDocument doc = new XmlDocument();
            // With no resolver, LoadXml does not fetch external DTDs or entities named in the
            // document.
            doc.XmlResolver = null;
            doc.LoadXml(strXml);

            XmlNode xmlNode = doc.FirstChild;//获取到根节点<xml>
            XmlNodeList nodes = xmlNode.ChildNodes;

            // Every child of the root is cast to XmlElement, so a comment or text node directly
            // under the root throws InvalidCastException. Values are stored as InnerText strings
            // and merged into the existing entries, replacing any entry with the same name.
            foreach (XmlNode xn in nodes)
            {
                XmlElement xe = (XmlElement)xn;
                m_values[xe.Name] = xe.InnerText;//获取xml的键值对到MyData内部的数据中
            }
            // Returns the live dictionary, not a copy.
            return m_values;
        }

        public SortedDictionary<String, Object> FromJsonStr(string jsonStr)
        {
            // The cast requires a JSON object at the top level. Values are stored as JToken rather
            // than string; ToUrl accepts them through ToString, but the ToXml type check rejects
            // them.
            JObject joResult = (JObject)JsonConvert.DeserializeObject(jsonStr);
            foreach (KeyValuePair<String, JToken> joProperty in joResult)
            {
                m_values[joProperty.Key] = joProperty.Value;
            }
            return m_values;
        }

        /// <summary>
        /// 格式化参数,签名过程需要使用
        /// </summary>
        /// <returns>排序的URL格式化串</returns>
        public string ToUrl()
        {
            string buff = "";
            foreach (KeyValuePair<String, Object> pair in m_values)
            {
                if (pair.Value == null)
                {
                    Global.log4.Error("MyData内部含有值为null的字段!");
                    throw new MyException("MyData内部含有值为null的字段!");
                }

                // Both the sign key and empty values are left out, so {a:"1", b:"", c:2, sign:"x"}
                // gives "a=1&c=2". A null value throws even for the sign key, because the null
                // check runs first. Values are not URL-encoded.
                if (pair.Key != "sign" && pair.Value.ToString() != "")//sign内不接收字段值为空的字段
                    buff += pair.Key + "=" + pair.Value.ToString() + "&";
            }

            //去掉最后一个&
            buff = buff.Trim('&');

            return buff;
        }


        /// <summary>
        /// 格式化参数,签名过程需要使用
        /// </summary>
        /// <returns>排序的URL格式化串</returns>
        public string MakeToUrl()
        {
            string buff = "";
            foreach (KeyValuePair<String, Object> pair in m_values)
            {
                if (pair.Value == null)
                {
                    Global.log4.Error("MyData内部含有值为null的字段!");
                    throw new MyException("MyData内部含有值为null的字段!");
                }

                // Works like ToUrl, except that sign is included when it has a value.
                if (pair.Value.ToString() != "")//sign内不接收字段值为空的字段
                    buff += pair.Key + "=" + pair.Value.ToString() + "&";
            }

            //去掉最后一个&
            buff = buff.Trim('&');

            return buff;
        }
        public string MakeToUrlByComma()
        {
            string buff = "";
            foreach (KeyValuePair<String, Object> pair in m_values)
            {
                if (pair.Value == null)
                {
                    Global.log4.Error("MyData内部含有值为null的字段!");
                    throw new MyException("MyData内部含有值为null的字段!");
                }

                // Entries are joined with ", ". The trailing separator is then removed by trimming
                // spaces and then commas from both ends, so "a=1, c=2, " becomes "a=1, c=2".
                if (pair.Value.ToString() != "")//sign内不接收字段值为空的字段
                    buff += pair.Key + "=" + pair.Value.ToString() + ", ";
            }

            //去掉最后一个空格
            buff = buff.Trim(' ');
            //去掉最后一个逗号
            buff = buff.Trim(',');
            return buff;
        }
        /// <summary>
        /// 格式化json串
        /// </summary>
        /// <returns></returns>
        public string ToJson()
        {
            // 对应页面json数据格式
            // 注意：只针对页面单层json格式使用
            return JsonConvert.SerializeObject(m_values);
        }

        /// <summary>
        /// 格式化参数,所有参数
        /// </summary>
        /// <returns>排序的格式化串</returns>
        public string ToPrintStr()
        {
            string buff = "";
            foreach (KeyValuePair<String, Object> pair in m_values)
            {
                if (pair.Value == null)
                {
                    Global.log4.Error("MyData内部含有值为null的字段!");
                    throw new MyException("MyData内部含有值为null的字段!");
                }

                // Each value is written as-is, followed by an HTML line break, with no HTML
                // encoding.
                buff += String.Format("{0}={1}<br>", pair.Key, pair.Value.ToString());
            }
            return buff;
        }
        #endregion

        #region 签名SHA1验证
        /// <summary>
        /// 签名SHA1验证 examples:SHA1(s + "&appSecret=" + appSecret)
        /// </summary>
        /// <param name="signdata">给定签名参数，为空时会根据当前值集合进行签名</param>
        /// <returns></returns>
        public String MakeSignSHA1(string signdata)
        {
            String signStr;
            // A null or empty signdata means the current values are signed through ToUrl, which
            // leaves out sign itself. Otherwise the given text is signed as it is.
            if (signdata == null || signdata == "")
            {
                //转换为URL格式
                signStr = ToUrl();
            }
            else
            {
                signStr = signdata;
            }
            //签名步骤一：在string后加入KEY
            signStr = signStr + "&appSecret=" + Global.myConfig.KEY;

            //签名步骤二：SHA1加密
            return SHA1(signStr);
        }

        /// <summary>
        /// 做签名SHA1验证
        /// </summary>
        /// <param name="sign">第三方给出的签名</param>
        /// <returns>签名是否正确</returns>
        public bool CheckSignSHA1(string signdata, string sign, out string errmsg)
        {
            // errmsg starts empty and is set only on failure, so callers can read it after a false
            // result.
            errmsg = "";
            //如果签名为空，则返回失败
            if (GetValue("sign") == null || GetValue("sign").ToString() == "")
            {
                Global.log4.Error("MyData签名存在但不合法!");
                errmsg = "MyData签名存在但不合法!";
                return false;
            }

            // The stored sign field only has to be non-empty; the comparison is made against the
            // sign argument. The comparison is case-sensitive, and MakeSignSHA1 yields lowercase
            // hex.
            if (MakeSignSHA1(signdata) == sign)
            {
                return true;
            }
            Global.log4.Error("MyData签名验证错误!");
            errmsg = "MyData签名验证错误!";
            return false;

        }



        #endregion
        /// <summary>
        /// 签名SHA256验证
        /// </summary>
        /// <param name="signdata">给定签名参数，为空时会根据当前值集合进行签名</param>
        /// <returns></returns>
        public String MakeSignSHA256(string signdata)
        {
            String signStr;
            if (signdata == null || signdata == "")
            {
                //转换为URL格式
                signStr = ToUrl();
            }
            else
            {
                signStr = signdata;
            }
            //签名步骤一：在string后加入KEY
            signStr = signStr + "&key=" + Global.myConfig.KEY;

            //签名步骤二：SHA256加密
            return SHA256(signStr);
        }

        /// <summary>
        /// 做签名SHA256验证
        /// </summary>
        /// <param name="sign">第三方给出的签名</param>
        /// <returns>签名是否正确</returns>
        public bool CheckSignSHA256(string signdata, string sign, out string errmsg)
        {
            errmsg = "";
            //如果签名为空，则返回失败
            if (GetValue("sign") == null || GetValue("sign").ToString() == "")
            {
                Global.log4.Error("MyData签名存在但不合法!");
                errmsg = "MyData签名存在但不合法!";
                return false;
            }

            // Follows the same rules as CheckSignSHA1, but MakeSignSHA256 appends "&key=" instead
            // of "&appSecret=" and yields base64url text.
            if (MakeSignSHA256(signdata) == sign)
            {
                return true;
            }
            Global.log4.Error("MyData签名验证错误!");
            errmsg = "MyData签名验证错误!";
            return false;

        }
        /// <summary>
        /// 签名MD5验证
        /// </summary>
        /// <returns></returns>
        public String MakeSignMD5(string strKey)
        {
            //转换为URL格式
            String signStr = ToUrl();
            //签名步骤一：在string后加入KEY

            signStr = signStr + "&appSecret=" + strKey;
            //签名步骤二：MD5加密
            byte[] result = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(signStr));
            // Unlike MakeSignSHA1, the secret comes from the strKey argument and the data always
            // comes from ToUrl. "X2" gives uppercase hex, 32 characters for the 16-byte digest.
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < result.Length; i++)
            {
                builder.Append(result[i].ToString("X2"));

            }
            return builder.ToString().ToUpper();
        }

        /// <summary>
        /// 做签名MD5验证
        /// </summary>
        /// <returns>签名是否正确</returns>
        public bool CheckSignMD5(string strKey)
        {
            //如果没有设置签名，则抛异常
            if (!IsSet("sign"))
            {
                Global.log4.Error("MyData签名不存在!");
                throw new MyException("MyData签名不存在!");
            }
            //如果设置了签名但是签名为空，则抛异常
            if (GetValue("sign") == null || GetValue("sign").ToString() == "")
            {
                Global.log4.Error("MyData签名存在但不合法!");
                throw new MyException("MyData签名存在但不合法!");
            }


            // Unlike the SHA checks, this compares against the stored sign field and reports every
            // failure by throwing MyException, so it only ever returns true.
            String return_sign = GetValue("sign").ToString();
            if (MakeSignMD5(strKey) == return_sign)
            {
                return true;
            }
            Global.log4.Error("MyData签名验证错误!");
            throw new MyException("MyData签名验证错误!");
        }


        /// <summary>
        /// 获取MyData全部字段
        /// </summary>
        /// <returns></returns>
        public SortedDictionary<String, Object> GetValues()
        {
            // Returns the live dictionary, so changes made through it affect every later
            // serialization and signature.
            return m_values;
        }



        #region  对应编码处理

        /** 对字符串进行SHA1编码 */
        public static string SHA1(string str)
        {
            Byte[] result;
            Byte[] clearData = Encoding.UTF8.GetBytes(str);

            /* 对源字符串clearData哈希运算后，存放到result中 */

            SHA1CryptoServiceProvider SHA1 = new SHA1CryptoServiceProvider();
            result = SHA1.ComputeHash(clearData);

            /* 将result字节数组转换为字符串 */

            StringBuilder sb = new StringBuilder();

            // Each of the 20 digest bytes becomes two lowercase hex digits, 40 characters in all.
            foreach (byte b in result)
            {
                //Byte转换为16进制表示的字符串
                sb.AppendFormat("{0:x2}", b);
            }

            return sb.ToString();
        }

        /// <summary>
        /// 对字符串进行SHA256编码 BASE64编码
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static String SHA256(string str)
        {
            Byte[] clearData = Encoding.UTF8.GetBytes(str);
            SHA256Managed Sha256 = new SHA256Managed();
            // The Base64 form of the 32-byte digest is 44 characters ending in one '='. Dropping
            // that '=' and mapping '+' to '-' and '/' to '_' gives 43 URL-safe characters.
            String result = Convert.ToBase64String(Sha256.ComputeHash(clearData)).TrimEnd('=').Replace('+', '-').Replace('/', '_');      //TrimEnd为去掉最后的=
            return result;
        }

        #endregion
    }
}
