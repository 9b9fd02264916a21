/*
 * Carries the IAsyncResult of a finished asynchronous operation to event handlers; the result can
 * also be replaced after construction.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System;

namespace BidWhist
{
    #region OperationCompletedEventArgs
    class OperationCompletedEventArgs : EventArgs
    {
        private IAsyncResult asyncResult;
        public IAsyncResult AsyncResult
        {
            get { return asyncResult; }
            set { asyncResult = value; }
        }
        public OperationCompletedEventArgs(IAsyncResult asyncResult)
        { this.asyncResult = asyncResult; }
    }
    #endregion
}
