using System;

namespace ForwardContracts
{
    ///<summary>
    ///Информация об ошибке работы
    ///</summary>
    public class PosErrorEventArgs : EventArgs
    {
        protected Exception _exception;

        /// <summary>
        /// A null exception is not rejected, so Data may be null.
        /// </summary>
        public PosErrorEventArgs(Exception exception)
        {
            _exception = exception;
        }

        ///<summary>
        ///Информация об ошибке
        ///</summary>
        public Exception Data
        {
            get { return _exception; }
        }
    }
}
