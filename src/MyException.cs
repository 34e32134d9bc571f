using System;

namespace ZenriVel
{
    /// <summary>
    /// 业务异常
    /// </summary>
    public class MyException : Exception
    {
        public MyException(string msg) : base(msg)
        {
        }
    }
}
