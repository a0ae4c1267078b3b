using System.Collections.Generic;

namespace OutlookAddIn
{
    using Office = Microsoft.Office.Core;
    using Outlook = Microsoft.Office.Interop.Outlook;
    using Microsoft.Office.Tools.Outlook;

    /// <summary>
    /// The add-in as Outlook loads it: starts the engine with the Outlook application, gives
    /// Outlook the ribbon on that engine, and hands each opened mail to the engine.
    /// </summary>
    public partial class ThisAddIn : OutlookAddInBase
    {
        private AddInEngine _Engine = new AddInEngine();
        private Outlook.Inspectors _Inspectors;

        public ThisAddIn()
        {
            Startup += ThisAddIn_Startup;
            Shutdown += ThisAddIn_Shutdown;
        }

        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            _Engine.Start(Application);
            // Kept in a field so the event source stays alive.
            _Inspectors = Application.Inspectors;
            _Inspectors.NewInspector += Inspectors_NewInspector;
        }

        private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {
            _Engine.Stop();
        }

        private void Inspectors_NewInspector(Outlook.Inspector inspector)
        {
            Outlook.MailItem mail = inspector.CurrentItem as Outlook.MailItem;
            if (mail != null)
                _Engine.MailItem = mail;
        }

        protected override Office.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return new RibbonCM(_Engine);
        }

        internal IList<IFormRegion> GetFormRegions()
        {
            return new List<IFormRegion>();
        }

        internal object GetFormRegions(object window, System.Type type)
        {
            return new WindowFormRegionCollection(new List<IFormRegion>());
        }
    }
}

namespace OutlookAddIn
{
    internal sealed partial class Globals
    {
        private static ThisAddIn _ThisAddIn;
    }
}
