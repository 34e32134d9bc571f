using System;
using System.Reflection;
using System.Web;
using log4net;

namespace ZenriVel
{
    /// <summary>
    /// 应用程序入口
    /// </summary>
    public class Global : HttpApplication
    {
        public static ILog log4 = LogManager.GetLogger("MemberService");
        public static string webVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        public static MyConfig myConfig;

        protected void Application_Start(object sender, EventArgs e)
        {
            log4net.Config.XmlConfigurator.Configure();
            myConfig = new MyConfig();
            log4.Info("[会员服务]启动，版本:" + webVersion);
        }
    }
}
