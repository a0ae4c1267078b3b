using System.Collections.Generic;

namespace OutlookAddIn
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    public abstract partial class FolderHandler
    {
        /// <summary>
        /// Finds or creates the folder under the Inbox and listens for items added to it.
        /// </summary>
        protected FolderHandler(string folderName, Outlook.Application application)
        {
            _Application = application;
            _AddedItems = new List<string>();
            _Folder = AddFolder(folderName);
            _FolderItems = _Folder.Items;
            _FolderItems.ItemAdd += FolderItems_ItemAdd;
        }
    }
}
