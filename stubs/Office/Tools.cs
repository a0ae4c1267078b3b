// Stand-in for the Office core and VSTO types the add-in names (Microsoft.Office.Core,
// Microsoft.Office.Tools.Outlook, Microsoft.Office.Tools.Ribbon): the members it calls, and the
// load and unload that the example host calls as Outlook would. Not VSTO.
using System;
using System.Collections.Generic;

namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI
    {
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    public interface RibbonFactory
    {
    }

    public class RibbonCollectionBase
    {
        protected RibbonCollectionBase(RibbonFactory factory) { }

        protected T GetRibbonContextCollection<T>(object context) where T : RibbonCollectionBase
        {
            return null;
        }
    }
}

namespace Microsoft.Office.Tools.Outlook
{
    public interface Factory
    {
        Microsoft.Office.Tools.Ribbon.RibbonFactory GetRibbonFactory();
    }

    public interface IFormRegion
    {
    }

    public class FormRegionCollectionBase : System.Collections.ObjectModel.ReadOnlyCollection<IFormRegion>
    {
        public FormRegionCollectionBase(IList<IFormRegion> list) : base(list) { }
    }

    /// <summary>
    /// Base of an Outlook add-in's ThisAddIn: Outlook loads it with its Application, raises
    /// Startup, asks it for its ribbon object, and raises Shutdown when it closes.
    /// </summary>
    public abstract class OutlookAddInBase
    {
        public Microsoft.Office.Interop.Outlook.Application Application { get; private set; }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        protected virtual Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return null;
        }

        /// <summary>
        /// What Outlook does when it loads the add-in; returns the add-in's ribbon object.
        /// </summary>
        public Microsoft.Office.Core.IRibbonExtensibility Load(Microsoft.Office.Interop.Outlook.Application application)
        {
            Application = application;
            if (Startup != null)
                Startup(this, EventArgs.Empty);
            return CreateRibbonExtensibilityObject();
        }

        public void Unload()
        {
            if (Shutdown != null)
                Shutdown(this, EventArgs.Empty);
        }
    }
}
