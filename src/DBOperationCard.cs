using System;

namespace ZenriVel
{
    /// <summary>
    /// 数据库操作（会员卡库）
    /// </summary>
    public class DBOperationCard : DBOperation
    {
        public DBOperationCard() : base("DB_CardConnStr")
        {
        }
    }
}
