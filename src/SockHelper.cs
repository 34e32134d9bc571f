/*
 * Sends one request over a new TCP connection and returns the raw reply bytes. Connect and send
 * failures do not throw. They return an ErrorResponse encoded like a service reply, with type "ER"
 * and status "9", so callers can parse both cases the same way. Reading stops when the peer
 * closes, when the 4-digit length header is satisfied, or after ten reads.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ZenriVel
{
    public class SockHelper
    {
        public static byte[] TcSocketrequest(string url, string port, byte[] requestData)
        {
            DrarenexStruct.ErrorResponse result = new DrarenexStruct.ErrorResponse();

            Socket socketSender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // url must be a literal IPv4 address and port must be numeric. A host name or a bad
            // port throws here, before any of the try blocks.
            IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Parse(url), Convert.ToInt32(port));

            try
            {
                socketSender.Connect(ipEndPoint);
            }
            catch (Exception e)
            {
                result.RequstType = "ER";
                result.Result = "9";         // 判断为连接服务端失败
                // 107 is the byte count after the 4-character length field: type 2 + status 1 +
                // message 100 + check code 4.
                result.Length = "107";
                result.ValidNO = "1234";
                result.ErrMes = e.Message.Length > 100 ? e.Message.Substring(0, 100) : e.Message;

                socketSender.Close();
                return result.StructToBytes();
            }

            // 连接服务端成功，发送请求数据结构体
            try
            {
                socketSender.Send(requestData, requestData.Length, SocketFlags.None);
            }
            catch (Exception e)
            {
                result.RequstType = "ER";
                result.Result = "9";         // 判断为连接服务端失败
                result.Length = "107";
                result.ValidNO = "1234";
                result.ErrMes = e.Message.Length > 100 ? e.Message.Substring(0, 100) : e.Message;

                socketSender.Close();
                return result.StructToBytes();
            }

            // 发送请求数据结构体成功的事件
            // 接收响应信息
            byte[] cByte = new byte[1024 * 10];
            byte[] recvBytes = new byte[1024];
            int bytes = 0;  //单次接收数据的数量
            int astrLen = 0;  //接收数据的数量
            int n = 0;  //记录接收次数判断
            int pkgLen = 0;  //报文头4位长度（不含这4位）

            // 条件 1：服务器没有返回数据
            // 条件 2：一次接收数据多于规定的长度1024byte,接收10次，结束
            // 条件 3：已收到报文头长度所示的完整报文
            try
            {
                // At most ten receives of up to 1024 bytes each fit exactly in the 10240-byte
                // cByte, so Array.Copy cannot run past its end. With a header of "0107", the loop
                // ends once 111 bytes have arrived. A Receive exception reaches the caller after
                // finally closes the socket.
                do
                {
                    bytes = socketSender.Receive(recvBytes, recvBytes.Length, SocketFlags.None);

                    if (bytes <= 0)       // 服务器没有返回数据 
                        break;

                    //将每次接收的数据拷贝到cByte数组里
                    Array.Copy(recvBytes, 0, cByte, astrLen, bytes);
                    //记录数据的大小
                    astrLen += bytes;
                }
                while (n++ < 9 && !(astrLen >= 4 && int.TryParse(Encoding.ASCII.GetString(cByte, 0, 4), out pkgLen) && astrLen >= pkgLen + 4));
            }
            finally
            {
                //关闭连接
                socketSender.Close();
            }

            // 返回收到的数据
            return cByte.Take(astrLen).ToArray();
        }
    }
}
