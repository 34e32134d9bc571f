using System;
using System.Web.Configuration;

namespace ZenriVel
{
    /// <summary>
    /// 读取Web.config的appSettings
    /// </summary>
    public static class AppSettingEx
    {
        /// <summary>
        /// 读取配置项，不存在时返回空串
        /// </summary>
        public static String ReadSetting(String key)
        {
            return WebConfigurationManager.AppSettings[key] ?? "";
        }
    }
}
