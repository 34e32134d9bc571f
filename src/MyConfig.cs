/*
 * Holds the signing key read from the hashKey application setting at construction. If that setting
 * is missing, the ToString call throws NullReferenceException.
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
    public class MyConfig
    {
        public MyConfig()
        {
            KEY = WebConfigurationManager.AppSettings["hashKey"].ToString();
        }
        public static String PROXY_URL = "127.0.0.1"; //代理IP
        public string KEY;
    }
}
