/*
 * Holds the process-wide handles an Office add-in needs: the add-in object, the Word application
 * factory and the ribbon collection. The add-in and factory can each be assigned once and then
 * only read, while the ribbon collection is built on first use from the factory, so the factory
 * must be assigned before Ribbons is first read.
 */
using System;
using Microsoft.Office.Core;
using System.Windows.Forms;
using Microsoft.Win32;
using MelvaTix.WordAddIn.Contract;
using MelvaTix.WordAddIn.Document;
using MelvaTix.WordAddIn.Engine;
using MelvaTix.WordAddIn.UI;

namespace MelvaTix.WordAddIn {
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
    internal sealed class Globals
    {

        private static ThisAddIn _ThisAddIn;
        private static global::Microsoft.Office.Tools.Word.ApplicationFactory _factory;
        private static ThisRibbonCollection _ThisRibbonCollection;

        /// <summary>
        /// Private, so the type is only a holder for its static members.
        /// </summary>
        private Globals() {
        }

        internal static ThisAddIn ThisAddIn {
            get { return _ThisAddIn; }
            // The first assignment wins; any later assignment, even of the same object, throws
            // NotSupportedException.
            set {
                if ((_ThisAddIn == null)) {
                    _ThisAddIn = value;
                }
                else
                {
                    throw new global::System.NotSupportedException();
                }
            }
        }

        internal static global::Microsoft.Office.Tools.Word.ApplicationFactory Factory {
            get { return _factory; }
            set {
                if ((_factory == null)) {
                    _factory = value;
                }
                else
                {
                    throw new global::System.NotSupportedException();
                }
            }
        }

        /// <summary>
        /// Built once and cached; reading it while the factory is still null throws a
        /// NullReferenceException.
        /// </summary>
        internal static ThisRibbonCollection Ribbons
        {
            get
            {
                if ((_ThisRibbonCollection == null)) {
                    _ThisRibbonCollection = new ThisRibbonCollection(_factory.GetRibbonFactory());
                }
                return _ThisRibbonCollection;
            }
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
    internal sealed class ThisRibbonCollection : global::Microsoft.Office.Tools.Ribbon.RibbonCollectionBase {

        /// <summary>
        /// Hands the factory to the base collection, which owns ribbon creation.
        /// </summary>
        internal ThisRibbonCollection(global::Microsoft.Office.Tools.Ribbon.RibbonFactory factory) : 
                base(factory) {
        }
    }
}
