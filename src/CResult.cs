/*
 * A lookup's answer: the Result, or an ErrorMessage when there is none.
 */
using System;

namespace TWS_Context
{
    [Serializable]
    public class CResult<T>
    {
        #region Properties

        public T Result { get; set; }

        public string ErrorMessage { get; set; }

        public bool Ok
        {
            get { return string.IsNullOrEmpty(ErrorMessage); }
        }

        #endregion
    }
}
