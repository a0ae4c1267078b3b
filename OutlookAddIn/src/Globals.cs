/*
 * Holds the add-in's shared singletons. ThisAddIn and Factory can each be set once, and a second
 * assignment throws NotSupportedException. The ribbon and form-region collections are built lazily
 * on first read. Ribbons depends on Factory already being set, and FormRegions depends on
 * ThisAddIn. The ribbon collection is indexed by Inspector or Explorer window to get that window's
 * ribbons. The form-region collection does the same to get that window's form regions.
 */
namespace OutlookAddIn {
    using System;
    using Office = Microsoft.Office.Core;
    using Outlook = Microsoft.Office.Interop.Outlook;
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal sealed partial class Globals {
        
        /// <summary>
        /// A private constructor keeps Globals a static-only holder.
        /// </summary>
        private Globals() {
        }
        
        internal static ThisAddIn ThisAddIn {
            get {
                return Globals._ThisAddIn;
            }
            // Write-once: the first assignment is kept and any later one throws, so the add-in
            // instance can't be swapped.
            set {
                if ((Globals._ThisAddIn == null)) {
                    Globals._ThisAddIn = value;
                }
                else {
                    throw new System.NotSupportedException();
                }
            }
        }
        
        private static Microsoft.Office.Tools.Outlook.Factory _factory;
        
        internal static Microsoft.Office.Tools.Outlook.Factory Factory {
            get {
                return Globals._factory;
            }
            // Also write-once; Ribbons reads this field, so it must be assigned before Ribbons is
            // first accessed.
            set {
                if ((Globals._factory == null)) {
                    Globals._factory = value;
                }
                else {
                    throw new System.NotSupportedException();
                }
            }
        }
        
        private static ThisRibbonCollection _ThisRibbonCollection;

        /// <summary>
        /// Created on first read from the factory's ribbon factory and reused afterwards.
        /// </summary>
        internal static ThisRibbonCollection Ribbons
        {
            get
            {
                if ((Globals._ThisRibbonCollection == null))
                {
                    Globals._ThisRibbonCollection = new ThisRibbonCollection(Globals._factory.GetRibbonFactory());
                }
                return Globals._ThisRibbonCollection;
            }
        }
        
        private static ThisFormRegionCollection _ThisFormRegionCollection;

        /// <summary>
        /// Built once from the add-in's full list of form regions.
        /// </summary>
        internal static ThisFormRegionCollection FormRegions {
            get {
                if ((Globals._ThisFormRegionCollection == null)) {
                    Globals._ThisFormRegionCollection = new ThisFormRegionCollection(ThisAddIn.GetFormRegions());
                }
                return Globals._ThisFormRegionCollection;
            }
        }
    }

    #region Ribbon Support

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal sealed class ThisRibbonCollection : Microsoft.Office.Tools.Ribbon.RibbonCollectionBase {
        
        internal ThisRibbonCollection(Microsoft.Office.Tools.Ribbon.RibbonFactory factory) : 
                base(factory) {
        }
        
        /// <summary>
        /// Returns the ribbon collection scoped to one inspector window.
        /// </summary>
        internal ThisRibbonCollection this[Outlook.Inspector inspector] {
            get {
                return this.GetRibbonContextCollection<ThisRibbonCollection>(inspector);
            }
        }
        
        internal ThisRibbonCollection this[Outlook.Explorer explorer] {
            get {
                return this.GetRibbonContextCollection<ThisRibbonCollection>(explorer);
            }
        }
    }

    #endregion

    #region Form Region Support

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal sealed class ThisFormRegionCollection : Microsoft.Office.Tools.Outlook.FormRegionCollectionBase {
        
        public ThisFormRegionCollection(System.Collections.Generic.IList<Microsoft.Office.Tools.Outlook.IFormRegion> list) : 
                base(list) {
        }
        
        /// <summary>
        /// Asks the add-in for this window's form regions and casts the result to
        /// WindowFormRegionCollection.
        /// </summary>
        internal WindowFormRegionCollection this[Outlook.Explorer explorer] {
            get {
                return ((WindowFormRegionCollection)(Globals.ThisAddIn.GetFormRegions(explorer, typeof(WindowFormRegionCollection))));
            }
        }
        
        internal WindowFormRegionCollection this[Outlook.Inspector inspector] {
            get {
                return ((WindowFormRegionCollection)(Globals.ThisAddIn.GetFormRegions(inspector, typeof(WindowFormRegionCollection))));
            }
        }
    }
    
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal sealed class WindowFormRegionCollection : Microsoft.Office.Tools.Outlook.FormRegionCollectionBase {
        
        public WindowFormRegionCollection(System.Collections.Generic.IList<Microsoft.Office.Tools.Outlook.IFormRegion> list) : 
                base(list) {
        }
    }

    #endregion
}
