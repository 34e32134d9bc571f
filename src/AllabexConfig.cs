using System;

namespace ZenriVel
{
    /// <summary>
    /// allaBex会员平台配置
    /// </summary>
    public class AllabexConfig
    {
        public String memberUrl;
        public String erpVersion;
        public String OrganizationCode;
        public String Channel;
        public String Terminal;
        public Int32 timeOut;
        public AllabexConfig()
        {
            memberUrl = AppSettingEx.ReadSetting("AB_Url");
            erpVersion = AppSettingEx.ReadSetting("AB_ErpVersion");
            OrganizationCode = AppSettingEx.ReadSetting("AB_OrganizationCode");
            Channel = AppSettingEx.ReadSetting("AB_Channel");
            Terminal = AppSettingEx.ReadSetting("AB_Terminal");
            if (!int.TryParse(AppSettingEx.ReadSetting("AB_timeOut"), out timeOut))
            {
                timeOut = 30;
            }
        }
    }
}
