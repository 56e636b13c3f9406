/*
 * Serves the add-in's ribbon to Office: the ribbon XML is read from an embedded resource, and the
 * callbacks named in it answer with pane visibility, labels, tips and an image, and open an About
 * dialog. Text lookups go to RibbonLabels, and pane state goes to the add-in object in Globals.
 * OnLoad keeps the ribbon interface Office hands over, and Invalidate uses it to make Office ask
 * the callbacks again.
 */
using System;
using Microsoft.Office.Core;
using MelvaTix.WordAddIn.Contract;
using System.Reflection;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MelvaTix.WordAddIn.UI;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Word;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Word = Microsoft.Office.Interop.Word;
using Office = Microsoft.Office.Core;

namespace MelvaTix.WordAddIn
{
    [ComVisible(true)]
    public class Ribbon : Office.IRibbonExtensibility
    {
        /// <summary>
        /// Must match the manifest resource name exactly, or GetCustomUI returns null and no ribbon
        /// is shown.
        /// </summary>
        private const string RibbonResourceName = "MelvaTix.WordAddIn.Ribbon.xml";

        /// <summary>
        /// Null until Office calls OnLoad; Invalidate does nothing before then.
        /// </summary>
        private Office.IRibbonUI ribbon;

        #region IRibbonExtensibility

        /// <summary>
        /// Hands the Office UI the ribbon definition built into this assembly, or nothing at
        /// all when the definition is not there.
        /// </summary>
        public string GetCustomUI(string ribbonID)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(RibbonResourceName))
            {
                if (stream == null) return null;
                using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
        }

        public void OnLoad(Office.IRibbonUI ribbonUI)
        {
            ribbon = ribbonUI;
        }

        #endregion

        #region Callbacks (the ids are in Ribbon.xml)

        public bool GetPaneVisible(Office.IRibbonControl control)
        {
            ThisAddIn addIn = Globals.ThisAddIn;
            // Shows the pane as hidden while the add-in object has not been set.
            return addIn != null && addIn.IsPaneVisible;
        }

        public void OnTogglePane(Office.IRibbonControl control, bool pressed)
        {
            ThisAddIn addIn = Globals.ThisAddIn;
            if (addIn != null) addIn.SetPaneVisible(pressed);
        }

        public void OnAbout(Office.IRibbonControl control)
        {
            // Any failure building or showing the dialog is swallowed so the click does not raise
            // into Office.
            try
            {
                using (AboutDialog dialog = new AboutDialog())
                {
                    dialog.ShowDialog();
                }
            }
            catch (Exception)
            {
            }
        }

        public string GetLabel(Office.IRibbonControl control)
        {
            return RibbonLabels.LabelFor(IdOf(control));
        }

        public string GetScreentip(Office.IRibbonControl control)
        {
            return RibbonLabels.ScreentipFor(IdOf(control));
        }

        public string GetSupertip(Office.IRibbonControl control)
        {
            return RibbonLabels.SupertipFor(IdOf(control));
        }

        public stdole.IPictureDisp GetImage(Office.IRibbonControl control)
        {
            try
            {
                // Only the TogglePane control gets a picture; every other id, or any failure,
                // gives null.
                if (IdOf(control) == "TogglePane") return RibbonImages.Picture("calculations");
                return null;
            }
            catch (Exception) { return null; }
        }

        private static string IdOf(Office.IRibbonControl control)
        {
            // Turns a null control, a null id or a failing COM call into "", which RibbonLabels
            // answers with "".
            try { return control == null ? "" : control.Id ?? ""; }
            catch (Exception) { return ""; }
        }

        /// <summary>Asks the Office UI to re-read this ribbon's controls.</summary>
        public void Invalidate()
        {
            if (ribbon == null) return;
            try { ribbon.Invalidate(); }
            catch (Exception) { } // The ribbon may already be gone.
        }

        #endregion
    }
}
