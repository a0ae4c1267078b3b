/*
 * Fax folder handler whose timer and item-added hooks are empty, so it only passes the folder name
 * and application to FolderHandler.
 */
using Common;
using log4net;

using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookAddIn
{
    public class FaxFolderHandler : FolderHandler
    {
        public FaxFolderHandler(string folderName, Outlook.Application application)
            : base(folderName, application)
        { 
        }

        public override void OnTimer()
        {   
        }

        protected override void ItemAddHandler(object item)
        {
        }
    }
}
