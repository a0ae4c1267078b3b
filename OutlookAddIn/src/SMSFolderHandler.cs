using System;
using System.Collections.Generic;
using System.Linq;

namespace OutlookAddIn
{
    using Office = Microsoft.Office.Core;
    using Outlook = Microsoft.Office.Interop.Outlook;

    /// <summary>
    /// Sends SMS messages from post items dropped into a watched folder. New items are queued by
    /// the ItemAdd handler and sent on the next timer tick when the engine can send SMS. The phone
    /// number comes from the conversation topic and the text from the body.
    /// </summary>
    public class SMSFolderHandler : FolderHandler
    {
        private AddInEngine _AddInEngine;
        Queue<Outlook.PostItem> _SendQueue = new Queue<Outlook.PostItem>();

        public SMSFolderHandler(string folderName, Outlook.Application application, AddInEngine addInEngine)
            : base(folderName, application)
        {
            _AddInEngine = addInEngine;
        }

        public override void OnTimer()
        {
            SendItems();
        }

        protected override void ItemAddHandler(object item)
        {
            Outlook.PostItem postItem = item as Outlook.PostItem;
            if (postItem != null)
            {
                _SendQueue.Enqueue(postItem);
                _AddInEngine.Log.Debug("Enqueue outgoing sms");
            }
        }
        protected void SendItems()
        {
            try
            {
                // Each dequeued item is removed whether or not it is sent, so items seen while SMS
                // is unavailable are not retried.
                while (_SendQueue.Count() > 0)
                {
                    Outlook.PostItem postItem = _SendQueue.Dequeue();
                    _AddInEngine.Log.Debug("Dequeue outgoing sms done");
                    if (!_AddedItems.Contains(postItem.EntryID) && _AddInEngine.CanOutgoingSms)
                    {
                        _AddInEngine.Log.Debug("Sending outgoing sms done");
                        _AddInEngine.OutgoingSms(ExtractPhoneFromConv(postItem), ExtractTextFromBody(postItem));
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // Nothing to handle
            }
        }
    }
}
