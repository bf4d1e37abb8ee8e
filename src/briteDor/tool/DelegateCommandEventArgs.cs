using System;

namespace briteDor.tool
{
    /// <summary>
    /// Event Args with extra parameter that you can pass to the command.
    /// </summary>
    public class DelegateCommandEventArgs : EventArgs
    {
        #region Private Variables

        /// <summary>
        /// Set only by the constructor and exposed without a setter, so the parameter cannot change
        /// after creation.
        /// </summary>
        private object parameter;

        #endregion

        #region Public Properties
        /// <summary>
        /// Parameter that you want to pass as an argument to the command
        /// </summary>
        public object Parameter
        {
            get { return this.parameter; }
        }

        #endregion

        #region Constructor
        /// <summary>
        /// Constructor that receives the parameter as an argument.
        /// </summary>
        /// <param name="parameter"></param>
        public DelegateCommandEventArgs(object parameter)
        {
            this.parameter = parameter;
        }
        #endregion

    }

}
