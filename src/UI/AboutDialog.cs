using System.Windows.Forms;
using MelvaTix.WordAddIn.Engine;

namespace MelvaTix.WordAddIn.UI
{
    /// <summary>The product with its version, and each engine as ready, missing or too old.</summary>
    public class AboutDialog : Form
    {
        public AboutDialog()
        {
            Text = Strings.AboutTitle;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            FlowLayoutPanel lines = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                Padding = new Padding(12)
            };
            lines.Controls.Add(Line(Strings.AboutProduct(RibbonLabels.VersionText)));
            lines.Controls.Add(Line(Strings.AboutEnginesHeading));
            foreach (EngineAvailability engine in EngineLocator.Survey())
            {
                string name = engine.Version == null ? engine.Product : engine.Product + " " + engine.Version;
                lines.Controls.Add(Line("    " + name + ": " + StateOf(engine)));
            }

            Button close = new Button
            {
                Text = Strings.AboutClose,
                DialogResult = DialogResult.OK,
                AutoSize = true,
                Margin = new Padding(3, 12, 3, 3)
            };
            lines.Controls.Add(close);
            AcceptButton = close;
            CancelButton = close;
            Controls.Add(lines);
        }

        private static Label Line(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true
            };
        }

        private static string StateOf(EngineAvailability engine)
        {
            switch (engine.Readiness)
            {
                case EngineReadiness.Ready: return Strings.AboutEngineReady;
                case EngineReadiness.TooOld: return Strings.AboutEngineTooOld(engine.Minimum);
                default: return Strings.AboutEngineMissing;
            }
        }
    }
}
