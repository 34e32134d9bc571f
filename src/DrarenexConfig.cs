/*
 * Loads the member-service connection settings through AppSettingEx.ReadSetting when constructed
 * and normalizes the timeout. GetPosLicense reads a license setting for a given POS number on
 * demand, and falls back to a shared key when the POS-specific value reads as empty.
 */
using System;
using System.Web;
using System.Web.Configuration;

namespace ZenriVel
{
    /// <summary>
    /// 配置文件基类
    /// 每一个版本产品都有自己专属的setting,在setting内可以设置所有较为固定的参数；
    /// </summary>
    public class DrarenexConfig
    {
        public String memberUrl;
        public String Terminal;
        public String storeId;
        public Int32 timeOut;
        public DrarenexConfig()
        {
            memberUrl = AppSettingEx.ReadSetting("TC_Url");
            storeId = AppSettingEx.ReadSetting("TC_StoreId");
            Terminal = AppSettingEx.ReadSetting("TC_Terminal");
            String timeOutStr = AppSettingEx.ReadSetting("TC_timeOut");
            if (timeOutStr == null || timeOutStr == "")
            {
                timeOut = 30;
            }
            else
            {
                try
                {
                    timeOut = int.Parse(timeOutStr);
                    // A parsed value outside 10..120 becomes 60, and so does text that fails to
                    // parse. Only a missing or empty setting gets 30. For example "5" gives 60,
                    // "abc" gives 60 and "" gives 30.
                    if (timeOut < 10 || timeOut > 120)
                    {
                        timeOut = 60;
                    }
                }
                catch (Exception)
                {

                    timeOut = 60;
                }

            }
        }
        public String GetPosLicense(String posNo)
        {
            string license = AppSettingEx.ReadSetting("TC_Lic_" + posNo);
            if (license == "")
            {
                license = AppSettingEx.ReadSetting("TC_LIc_000");
            }
            return license;
        }
        public static String PROXY_URL = "127.0.0.1"; //代理IP
    }
}
