/*
 * Declares SMSManager, with one public method to create or check an SMS folder.
 */
namespace OutlookAddIn
{
    public class SMSManager
    {
        public void CreateCheckSMSFolder()
        {

        }
    }
}
