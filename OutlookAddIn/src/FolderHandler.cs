/*
 * Manages an Outlook folder of post items for messages. AddAnItem creates a post item tagged with
 * a GUID and moves it into the folder, skipping GUIDs already present. It records the item's
 * EntryIDs so that the folder's ItemAdd event later ignores it. Items added by anyone else pass
 * through ItemAddStaticHandler to the subclass's ItemAddHandler, with Reply, Reply All and Forward
 * disabled. Subclasses also supply OnTimer for periodic work. Helpers split a phone number from
 * the conversation topic and message text from the body.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OutlookAddIn
{
    using Office = Microsoft.Office.Core;
    using Outlook = Microsoft.Office.Interop.Outlook;
    using System.Windows.Forms;
    using Microsoft.Office.Tools.Outlook;

    public abstract partial class FolderHandler
    {
        /// <summary>
        /// Name of the text user property that holds an item's GUID; FindItemByGuid matches items
        /// by this property.
        /// </summary>
        private const string ZuluQueueItemID = "ZuluQueueItemID";

        protected Outlook.Folder _Folder;
        protected Outlook.Items _FolderItems;
        protected Outlook.Application _Application;

        /// <summary>
        /// EntryIDs of items this handler created, recorded both before and after the move, so that
        /// its own items are not treated as new.
        /// </summary>
        protected List<string> _AddedItems;

        /// <summary>
        /// Fetches the logger on each access, always under the FolderHandler type rather than the
        /// subclass.
        /// </summary>
        protected log4net.ILog _Log
        {
            get { return log4net.LogManager.GetLogger(typeof(FolderHandler)); }
        }

        public abstract void OnTimer();

        protected abstract void ItemAddHandler(object item);

        /// <summary>
        /// Returns null when the GUID is already in the folder or when any step throws; otherwise
        /// returns the moved item.
        /// </summary>
        public Outlook.PostItem AddAnItem(string fromNumber, string subject, string body, System.Guid guid)
        {
            try
            {
                // FindItemByGuid scans every item in the folder, so each add costs time in
                // proportion to the folder's size.
                if (this.FindItemByGuid(_Folder, guid) != null)
                    return null;

                Outlook.PostItem newItem = (Outlook.PostItem)_Application.CreateItem(Outlook.OlItemType.olPostItem);

                newItem.Subject = subject;
                newItem.Body = body;

                // Embed GUID
                Outlook.UserProperty userProperty = newItem.UserProperties.Add(ZuluQueueItemID,
                  Outlook.OlUserPropertyType.olText, Type.Missing, Type.Missing);
                userProperty.Value = guid.ToString();

                // Passes false because the Save below also stores the disabled actions.
                SetupItemActions(newItem, false);

                newItem.Save();
                // The saved item's EntryID is recorded before the move, since the move yields a
                // different item object in the folder.
                _AddedItems.Add(newItem.EntryID);

                Outlook.PostItem resultItem = newItem.Move(_Folder) as Outlook.PostItem;
                _AddedItems.Add(resultItem.EntryID);
                
                return resultItem;
            }
            catch (Exception e)
            {
                _Log.ErrorFormat("Error add post item: {0}", e.Message);
                return null;
            }
        }

        protected string ExtractPhoneFromConv(Outlook.PostItem postItem)
        {
            // What follows the colon, e.g. "SMS:123" gives "123"; with no colon the whole topic is
            // returned.
            int idx = postItem.ConversationTopic.IndexOf(':');
            if (idx > -1)
                return postItem.ConversationTopic.Substring(idx + 1);
            else
                return postItem.ConversationTopic;
        }
        /// <summary>
        /// Keeps only the text before the first "From:", so "Hi From: Ann" gives "Hi "; with no
        /// marker the whole body is returned.
        /// </summary>
        protected string ExtractTextFromBody(Outlook.PostItem postItem)
        {
            int idx = postItem.Body.IndexOf("From:");
            if (idx > -1)
                return postItem.Body.Substring(0, idx);
            else
                return postItem.Body;
        }

        /// <summary>
        /// Ignores items that are not post items or whose EntryID this handler recorded, so its own
        /// AddAnItem calls don't come back as incoming work. Any exception is logged and not
        /// rethrown.
        /// </summary>
        protected static void ItemAddStaticHandler(object item, FolderHandler handler)
        {
            handler._Log.Debug("ItemAdd static handler called");
            try
            {
                if (item is Outlook.PostItem && !handler._AddedItems.Contains((item as Outlook.PostItem).EntryID))
                {
                    // Passes true because the item already exists and must be saved again to keep
                    // its disabled actions.
                    FolderHandler.SetupItemActions(item as Outlook.PostItem, true);
                    handler.ItemAddHandler(item);
                }
            }
            catch(Exception e)
            {
                handler._Log.ErrorFormat("Folder handler exception: {0}", e.Message);
            }
        }

        /// <summary>
        /// Finds an Inbox subfolder whose name matches case-insensitively, or creates it; returns
        /// null if Outlook throws.
        /// </summary>
        private Outlook.Folder AddFolder(string folderName)
        {
            try
            {
                Outlook.Folder parentFolder = _Application.Session.GetDefaultFolder
                  (Outlook.OlDefaultFolders.olFolderInbox) as Outlook.Folder;
                Outlook.Folder retVal = GetFolder(parentFolder, folderName);
                if (retVal == null)
                    retVal = parentFolder.Folders.Add(folderName, Type.Missing) as Outlook.Folder;
                return retVal;
            }
            catch (Exception e)
            {
                _Log.ErrorFormat("Error add {0} folder: {1}", folderName, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Compares the stored GUID text case-insensitively and returns the first match or null;
        /// items without the property are skipped.
        /// </summary>
        private Outlook.PostItem FindItemByGuid(Outlook.Folder folder, System.Guid guid)
        {
            foreach (object folderItem in folder.Items)
            {
                Outlook.PostItem item = folderItem as Outlook.PostItem;
                if (item != null)
                {
                    Outlook.UserProperty userProperty = item.UserProperties[ZuluQueueItemID];
                    if (userProperty != null)
                    {
                        var value = userProperty.Value.ToString();
                        if (!String.IsNullOrEmpty(value) && String.Compare(value, guid.ToString(), true) == 0)
                        {
                            return item;
                        }
                    }
                }
            }
            return null;
        }

        private Outlook.Folder GetFolder(Outlook.Folder parentFolder, string folderName)
        {
            foreach (Outlook.Folder folder in parentFolder.Folders)
            {
                if (String.Compare(folder.Name, folderName, true) == 0)
                    return folder;
            }
            return null;
        }

        /// <summary>
        /// Disables the reply and forward actions, so the item can't be answered through normal
        /// mail commands.
        /// </summary>
        private static void SetupItemActions(Outlook.PostItem item, bool save)
        {
            SetupItemAction(item, "Reply");
            SetupItemAction(item, "Reply All");
            SetupItemAction(item, "Forward");
            if (save)
                item.Save();
        }
        private static void SetupItemAction(Outlook.PostItem item, string actionName)
        {
            // Each action is looked up by its display name and changed only if it exists on the
            // item.
            if (item.Actions[actionName] != null)
                item.Actions[actionName].Enabled = false;
        }

        /// <summary>
        /// Instance hook for the folder's ItemAdd event; it passes itself to the shared static
        /// handler.
        /// </summary>
        private void FolderItems_ItemAdd(object item)
        {
            ItemAddStaticHandler(item, this);
        }
    }
}
