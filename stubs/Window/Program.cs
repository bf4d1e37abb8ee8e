// 替身: MainWindow 的替代 (WPF 在此不运行). 只做窗口启动时做的事: 创建 MainWindowViewModel, 执行 OnLoad, 运行调度器.
using System;
using System.Windows.Threading;

namespace briteDor.Window
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            var viewModel = new MainWindowViewModel();
            viewModel.OnLoad.Execute(null);
            Dispatcher.Run();
        }
    }
}
