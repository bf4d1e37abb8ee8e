using System.Windows;

[assembly: log4net.Config.XmlConfigurator(ConfigFile = "Config/log4net.config")]

namespace briteDor
{
    /// <summary>
    /// 程序入口: 启动 WPF 应用, 打开 MainWindow
    /// </summary>
    public partial class App : Application
    {
    }
}
