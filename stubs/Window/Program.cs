// 替身: MainWindow 的替代 (WPF 在此不运行). 只做窗口启动时做的事: 创建 MainWindowViewModel, 执行 OnLoad, 运行调度器;
// 并代替操作员客户端 (经 WCF 调用 RT 的操作): 标准输入每行一个操作, 操作名后跟以空格分开的参数 (整数按 int, 其余按文本), 用 OP.DoOperation 执行.
using System;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Aitex.Core.RT.OperationCenter;

namespace briteDor.Window
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            var viewModel = new MainWindowViewModel();
            viewModel.OnLoad.Execute(null);
            new Thread(RunOperations) { IsBackground = true }.Start();
            Dispatcher.Run();
        }

        /// <summary>逐行执行操作, 打印操作名与结果 (True/False) 或异常信息</summary>
        static void RunOperations()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                var args = words.Skip(1).Select(w => int.TryParse(w, out int n) ? (object)n : w).ToArray();
                try
                {
                    Console.WriteLine($"{words[0]} {OP.DoOperation(words[0], args)}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"{words[0]} {ex.Message}");
                }
            }
        }
    }
}
