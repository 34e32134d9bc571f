/*
 * Defines the fixed-width messages exchanged with the member service. Request structs become
 * space-padded text through string.Format alignment and are encoded as UTF-8. Response structs cut
 * a received byte array at fixed offsets. Names and messages are decoded as gb2312 and the other
 * fields as UTF-8. Each response starts with a 4-character length, a 2-character transaction type
 * and a 1-character status, and ends with a 4-character check code. ErrorResponse also works the
 * other way, so a local failure can be handed back as bytes shaped like a service reply.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace ZenriVel
{
    public class DrarenexStruct
    {
        // 通讯验证失败、数据发送失败、没有接受数据定义返回结构
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct ErrorResponse
        {
            public string Length;      // 接收到包的长度
            public string RequstType; // 交易类型
            public string Result;        // 状态标志
            public string ErrMes;         // 返回消息     
            public string ValidNO;        // 校验码

            public ErrorResponse(string msg)
            {
                Length = "";
                RequstType = "";
                Result = "";
                ErrMes = msg;
                ValidNO = "";
            }

            /// <summary>
            /// Layout: length at 0-3, type at 4-5, status at 6, message at 7-106 (100 gb2312 bytes)
            /// and check code at 107-110, 111 bytes in all. Skip and Take never throw on short
            /// input, so missing fields come out as shorter or empty strings.
            /// </summary>
            public void BytesToStruct(byte[] bData)
            {
                // 2、response
                Length = Encoding.UTF8.GetString(bData.Take(4).ToArray());
                RequstType = Encoding.UTF8.GetString(bData.Skip(4).Take(2).ToArray());
                Result = Encoding.UTF8.GetString(bData.Skip(6).Take(1).ToArray());
                ErrMes = Encoding.GetEncoding("gb2312").GetString(bData.Skip(7).Take(100).ToArray());
                ValidNO = Encoding.UTF8.GetString(bData.Skip(107).Take(4).ToArray());
            }

            /// <summary>
            /// ErrMes must be non-null because PadRight is called on it. The other fields may be
            /// null; string.Format writes null as empty, and the alignment turns it into spaces.
            /// When every value fits its width, the output mirrors the 111-byte layout that
            /// BytesToStruct reads.
            /// </summary>
            public byte[] StructToBytes()
            {
                // 1、request（消息与BytesToStruct一致，按gb2312字节补足100位）
                byte[] mes = Encoding.GetEncoding("gb2312").GetBytes(ErrMes.PadRight(100)).Take(100).ToArray();
                // Alignment widths are minimums. A Length longer than 4, a RequstType longer than
                // 2 or a Result longer than 1 is not cut and shifts every later byte. Result is
                // right-aligned.
                string sendStr = string.Format("{0,-4}{1,-2}{2,1}", Length, RequstType, Result);
                return Encoding.UTF8.GetBytes(sendStr).Concat(mes).Concat(Encoding.UTF8.GetBytes(string.Format("{0,-4}", ValidNO))).ToArray();
            }


        }
        
        // 小票积分查询结构定义
        // 请求结构
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct MqRequest
        {
            public string RequstType; //交易类型
            public string License; // 会员系统授权许可
            public string BranCode; //门店号
            public string posNo; //POS机号
            public string CardNOECP; //卡号密文
            public string OtherNO; //其他卡号密文
            public string Password; //附加卡号
            public string Operator; //操作员ID
            public string ValidNO; //校验码

            /// <summary>
            /// The type is set and every other field starts empty, so StructToString still emits
            /// the full padded width when callers fill only some fields.
            /// </summary>
            public MqRequest(string rq)
            {
                RequstType = rq;
                License = "";
                BranCode = "";
                posNo = "";
                CardNOECP = "";
                OtherNO = "";
                Password = "";
                Operator = "";
                ValidNO = "";
            }


            public string StructToString()
            {
                // Fields are left-aligned and padded to 2, 18, 20, 10, 40, 20, 20, 10 and 4
                // characters, 144 in all. StructToBytes uses the same format string.
                return string.Format("{0,-2}{1,-18}{2,-20}{3,-10}{4,-40}{5,-20}{6,-20}{7,-10}{8,-4}",
                RequstType, License, BranCode, posNo, CardNOECP, OtherNO, Password, Operator, ValidNO);

            }

            public Byte[] StructToBytes()
            {
                string sendStr = string.Format("{0,-2}{1,-18}{2,-20}{3,-10}{4,-40}{5,-20}{6,-20}{7,-10}{8,-4}",
                RequstType, License, BranCode, posNo, CardNOECP, OtherNO, Password, Operator, ValidNO);
                // UTF-8 encodes any non-ASCII character as several bytes, so the byte count goes
                // past 144 whenever a field holds such text.
                return Encoding.UTF8.GetBytes(sendStr);
            }
        }

        // 响应结构
        // 成功业务应答报文
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct MqResponse
        {
            public string Length;      // 接收到包的长度
            public string RequstType; // 交易类型
            public string Result;        // 状态标志
            public string Point;         // 当前积分
            public string CompanyPoint; // 总公司积分
            public string BranchPoint;    // 门店积分     
            public string UsePoint;         // 使用的总公司积分
            public string UseBranchPoint; // 使用的门店积分
            public string AMT;    // 抵金额
            public string ValidDate; // 积分有效期至
            public string CardNo;  // 卡号
            public string MemberName; // 会员名称
            public string Grade;// 会员等级             
            public string BranchGrade; // 门店等级
            public string Remark; // 备注   
            public string ValidNO;        // 校验码

            /// <summary>
            /// Offsets: length at 0, type at 4, status at 6, six 13-byte point and amount fields
            /// from 7 to 84, validity date at 85-92, card number at 93-112, four 20-byte gb2312
            /// text fields at 113-192 and check code at 193-196. A full reply is 197 bytes, and the
            /// fields keep their padding spaces.
            /// </summary>
            public void BytesToStruct(byte[] bData)
            {
                Length = Encoding.UTF8.GetString(bData.Take(4).ToArray());
                RequstType = Encoding.UTF8.GetString(bData.Skip(4).Take(2).ToArray());
                Result = Encoding.UTF8.GetString(bData.Skip(6).Take(1).ToArray());
                Point = Encoding.UTF8.GetString(bData.Skip(7).Take(13).ToArray());
                CompanyPoint = Encoding.UTF8.GetString(bData.Skip(20).Take(13).ToArray());
                BranchPoint = Encoding.UTF8.GetString(bData.Skip(33).Take(13).ToArray());
                UsePoint = Encoding.UTF8.GetString(bData.Skip(46).Take(13).ToArray());
                UseBranchPoint = Encoding.UTF8.GetString(bData.Skip(59).Take(13).ToArray());
                AMT = Encoding.UTF8.GetString(bData.Skip(72).Take(13).ToArray());
                ValidDate = Encoding.UTF8.GetString(bData.Skip(85).Take(8).ToArray());
                CardNo = Encoding.UTF8.GetString(bData.Skip(93).Take(20).ToArray());
                MemberName = Encoding.GetEncoding("gb2312").GetString(bData.Skip(113).Take(20).ToArray());
                Grade = Encoding.GetEncoding("gb2312").GetString(bData.Skip(133).Take(20).ToArray());
                BranchGrade = Encoding.GetEncoding("gb2312").GetString(bData.Skip(153).Take(20).ToArray());
                Remark = Encoding.GetEncoding("gb2312").GetString(bData.Skip(173).Take(20).ToArray());
                ValidNO = Encoding.UTF8.GetString(bData.Skip(193).Take(4).ToArray());
            }
        }


        // 获取Mq交易ID 结构定义
        // 请求结构
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct MiRequest
        {
            public string RequstType;
            public string License;
            public string BranCode;
            public string posNo;
            public string Operator;
            public string ValidNO;

            public MiRequest(string rq)
            {
                RequstType = rq;
                License = "";
                BranCode = "";
                posNo = "";
                Operator = "";
                ValidNO = "";
            }

            public Byte[] StructToBytes()
            {
                // Widths of 2, 18, 20, 10, 10 and 4 give a 64-character request that holds the
                // license, store, POS number and operator but no card data.
                string sendStr = string.Format("{0,-2}{1,-18}{2,-20}{3,-10}{4,-10}{5,-4}",
                RequstType, License, BranCode, posNo, Operator, ValidNO);
                return Encoding.UTF8.GetBytes(sendStr);
            }
        }

        // 响应结构
        // 成功业务应答报文
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct MiResponse
        {
            public string Length;      // 接收到包的长度
            public string RequstType; // 交易类型
            public string Result;        // 状态标志
            public string TranID;     // 交易ID
            public string ValidNO;        // 校验码

            public void BytesToStruct(byte[] bData)
            {
                // Unlike the Skip/Take parsers, this one decodes first and then cuts by character
                // position. A reply shorter than 43 characters therefore makes Substring throw
                // ArgumentOutOfRangeException. Only TranID is trimmed of padding.
                string resp = Encoding.UTF8.GetString(bData);
                Length = resp.Substring(0, 4);
                RequstType = resp.Substring(4, 2);
                Result = resp.Substring(6, 1);
                TranID = resp.Substring(7, 32).Trim();
                ValidNO = resp.Substring(39, 4);
            }
        }

        // 提交交易流水信息（集中式销售）
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SaleRequest
        {
            public string RequstType;
            public string License; // 会员系统授权许可
            public string TranID;   // 交易ID
            public string Itemcount;  // 商品行数
            public string Paycount; // 支付方式行数
            public string BranCode; //门店号
            public string posNo; //POS机号
            public string BillNO; //销货单号
            public string TranDate; //交易时间 格式yyyymmddhhddss
            public string CardNOECP; //卡号密文
            public string Password; //附加卡号
            public string Operator; //操作员ID
            public string IDNO; //身份证号
            public string CardNo; //卡号明文
            public string Return; //返回小票
            public string ValidNO; //校验码
            public SaleRequest(string requestType)
            {
                RequstType = requestType;
                License = "";
                TranID = "";
                Itemcount = "";
                Paycount = "";
                BranCode = "";
                posNo = "";
                BillNO = "";
                TranDate = "";
                CardNOECP = "";
                Password = "";
                Operator = "";
                IDNO = "";
                CardNo = "";
                Return = "";
                ValidNO = "";
            }

            public byte[] StructToBytes()
            {
                // The widths add up to 227 characters. Itemcount, Paycount, Return and ValidNO
                // have positive alignment and are right-aligned, so Itemcount "3" becomes "   3".
                // All other fields are left-aligned. TranDate must be 14 characters long to keep
                // the later fields in place.
                string sendStr = string.Format("{0,-2}{1,-18}{2,-32}{3,4}{4,4}{5,-20}{6,-10}{7,-8}{8,-14}{9,-40}{10,-20}{11,-10}{12,-20}{13,-20}{14,1}{15,4}",
                RequstType, License, TranID, Itemcount, Paycount, BranCode, posNo, BillNO, TranDate, CardNOECP, Password, Operator, IDNO, CardNo, Return, ValidNO);

                return System.Text.Encoding.UTF8.GetBytes(sendStr);
            }
            /// <summary>
            /// Returns the same text that StructToBytes encodes, so the two format strings have to
            /// stay identical.
            /// </summary>
            public string StructToString()
            {
                string sendStr = string.Format("{0,-2}{1,-18}{2,-32}{3,4}{4,4}{5,-20}{6,-10}{7,-8}{8,-14}{9,-40}{10,-20}{11,-10}{12,-20}{13,-20}{14,1}{15,4}",
                RequstType, License, TranID, Itemcount, Paycount, BranCode, posNo, BillNO, TranDate, CardNOECP, Password, Operator, IDNO, CardNo, Return, ValidNO);

                return sendStr;
            }

        }

        // 销售项信息
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SaleItemRequest
        {
            public string ItemCode;   // 商品代码
            public string Qty;   // 商品数量
            public string Amt;   // 商品原价金额
            public string NetAmt;   // 实际销售金额
            public string ShoppeNO; // 专柜
            public string SNO;      // 序号
            public string DeptCode;     // 部类
            public string AreaCode;     // 大区
            public string VendCode;     // 供応商
            public string BrandCode;     // 品牌
            public string Property;     //货品性质
            public SaleItemRequest(string itemCode)
            {
                ItemCode = itemCode;
                Qty = "";
                Amt = "";
                NetAmt = "";
                ShoppeNO = "";
                SNO = "";
                DeptCode = "";
                AreaCode = "";
                VendCode = "";
                BrandCode = "";
                Property = "";
            }

            public string StructToString()
            {
                // Each item line is 159 characters wide (20, 10, 13, 13, 10, 3, 20, 20, 20, 20,
                // 10) and every field is left-aligned. Unlike the counts in SaleRequest, the
                // quantity and amounts are padded on the right.
                string sendStr = string.Format("{0,-20}{1,-10}{2,-13}{3,-13}{4,-10}{5,-3}{6,-20}{7,-20}{8,-20}{9,-20}{10,-10}",
                ItemCode, Qty, Amt, NetAmt, ShoppeNO, SNO, DeptCode, AreaCode, VendCode, BrandCode, Property);
                return sendStr;
            }
        }

        // 支付信息
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct SalePayRequest
        {
            public string PMType;   // 支付方式
            public string Amt;   // 各支付方式支付金额
            public string AddPoint;   // 是否增减积分
            public string SNO;   // 序号
            /// <summary>
            /// AddPoint is fixed at "1". The sno value is written as plain decimal digits, so 2
            /// becomes "2" and StructToString pads it to "2  ". A number above 999 overflows the
            /// 3-character slot.
            /// </summary>
            public SalePayRequest(string pm, string amt, int sno)
            {
                PMType = pm;
                Amt = amt;
                AddPoint = "1";
                SNO = String.Format("{0:D}", sno);
            }

            public string StructToString()
            {
                // Each pay line is 21 characters: type 4, amount 13, flag 1 and sequence 3.
                string sendStr = string.Format("{0,-4}{1,-13}{2,-1}{3,-3}",
                PMType, Amt, AddPoint, SNO);
                return sendStr;
            }
        }
        // 成功业务应答报文
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SaleResponse
        {
            public string Length;      // 接收到包的长度
            public string RequstType; // 交易类型
            public string Result;        // 状态标志
            public string TranID;     // 交易ID
            public string Itemcount;  // 商品行数
            public string Paycount; // 支付方式行数
            public string CurPoint; // 本次积分
            public string ResPoint; // 卡剩余积分
            public string Return; //返回小票
            public string ValidNO;        // 校验码

            public void BytesToStruct(byte[] bData)
            {
                // Only the first 78 bytes are decoded. They cover the length through the check
                // code, at character offsets 0, 4, 6, 7, 39, 43, 47, 60, 73 and 74. A shorter
                // reply makes Substring throw. Unlike in MiResponse, TranID keeps its padding.
                byte[] total = bData.Take(78).ToArray();
                string resp = Encoding.UTF8.GetString(total);
                Length = resp.Substring(0, 4);
                RequstType = resp.Substring(4, 2);
                Result = resp.Substring(6, 1);
                TranID = resp.Substring(7, 32);
                Itemcount = resp.Substring(39, 4);
                Paycount = resp.Substring(43, 4);
                CurPoint = resp.Substring(47, 13);
                ResPoint = resp.Substring(60, 13);
                Return = resp.Substring(73, 1);
                ValidNO = resp.Substring(74, 4);
            }
        }
    }
}
