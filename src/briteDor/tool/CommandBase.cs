/*
 * Wraps either a parameterless or a one-argument action as a WPF ICommand, with an optional guard.
 * Each constructor fills exactly one of the two action fields, and Execute chooses between them
 * based on whether a non-null parameter arrives.
 */
using System;
using System.Windows.Input;

namespace briteDor.tool
{
    public class CommandBase : ICommand
    {
        readonly Action<object> _commandpara;
        readonly Action _command;
        readonly Func<bool> _canExecute;
        /// <summary>
        /// 构建Action指令，无参函数
        /// </summary>
        /// <param name="command">绑定指令</param>
        /// <param name="canExecute">是否可执行，可空</param>
        public CommandBase(Action command, Func<bool> canExecute = null)
        {
            // A null action is rejected up front, so every instance holds exactly one callable
            // action.
            if (command == null)
            {
                throw new ArgumentNullException();
            }
            _canExecute = canExecute;
            _command = command;
            
        }
        /// <summary>
        /// 构建Action指令，有参函数
        /// </summary>
        /// <param name="commandpara">绑定指令</param>
        /// <param name="canExecute">是否可执行，可空</param>
        public CommandBase(Action<object> commandpara, Func<bool> canExecute = null)
        {
            if (commandpara == null)
            {
                throw new ArgumentNullException();
            }
            _canExecute = canExecute;
            _commandpara = commandpara;
        }

        public bool CanExecute(object parameter)
        {
            // Without a guard the command is always executable, and the parameter is never
            // consulted.
            return _canExecute == null || _canExecute();
        }
        public event EventHandler CanExecuteChanged
        {
            // Forwarding to CommandManager.RequerySuggested lets WPF re-check CanExecute whenever
            // it suggests a requery.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            // Example: a command built with an Action<object> and executed with null falls through
            // to the else branch and receives null, while a command built with a parameterless
            // action ignores any parameter it is given.
            if (!(parameter is null) && _commandpara != null)
            {
                _commandpara(parameter);
            }
            else
            {
                if (_command != null)
                {
                    _command();
                }
                else if (_commandpara != null)
                {
                    _commandpara(null);
                }
            }
        }
    }
}
