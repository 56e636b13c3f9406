using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using MelvaTix.WordAddIn.Document;
using MelvaTix.WordAddIn.Engine;

namespace MelvaTix.WordAddIn.UI
{
    /// <summary>
    /// Hands a drop, or a run of Insert Model file selections, over to the add-in.
    /// <para>
    /// <see cref="Paths"/> is every supported model received, one or many.
    /// </para>
    /// </summary>
    public class ModelsDroppedEventArgs : EventArgs
    {
        /// <summary>
        /// Never empty when raised from the pane: both the drop and the dialog raise only when at
        /// least one supported path remains.
        /// </summary>
        public IList<string> Paths { get; private set; }

        public ModelsDroppedEventArgs(IList<string> paths)
        {
            Paths = paths;
        }
    }

    /// <summary>
    /// One row of the pane's block list - a block's model and, separately, what state it is in.
    /// </summary>
    public class BlockRow
    {
        public string Id { get; set; }
        public string ModelName { get; set; }
        public BlockCondition Condition { get; set; }
        public string Detail { get; set; }
        /// <summary>
        /// An orphan row is shown but carries no id, so every command that needs a selection stays
        /// disabled for it.
        /// </summary>
        public bool IsOrphan { get; set; }
    }

    /// <summary>Which block a pane command is aimed at; null where it is aimed at none.</summary>
    public class BlockCommandEventArgs : EventArgs
    {
        public string BlockId { get; private set; }

        public BlockCommandEventArgs(string blockId)
        {
            BlockId = blockId;
        }
    }

    /// <summary>
    /// The docked pane itself.
    /// <para>
    /// What it cannot do is edit on the document's behalf: commands raise events and the host
    /// does the work.
    /// </para>
    /// </summary>
    public class CalculationsPane : UserControl
    {
        private readonly ListView blockList;
        private readonly Panel logoHeader;
        private readonly Panel dropZone;
        private readonly Label dropLabel;
        private readonly Label statusLabel;
        private readonly ToolStripButton updateButton;
        private readonly ToolStripButton editButton;
        private readonly ToolStripButton deleteButton;
        private readonly ToolStripButton unlinkButton;
        private readonly ToolStripButton moveUpButton;
        private readonly ToolStripButton moveDownButton;

        private const int IconSize = 24;

        // Mono's Windows Forms has no Control.DeviceDpi; the screen's DPI stands in for it.
        private new int DeviceDpi { get { using (Graphics screen = Graphics.FromHwnd(IntPtr.Zero)) { return (int)screen.DpiX; } } }

        public event EventHandler<ModelsDroppedEventArgs> ModelsDropped;

        public event EventHandler<BlockCommandEventArgs> UpdateRequested;
        public event EventHandler<BlockCommandEventArgs> UpdateAllRequested;
        public event EventHandler<BlockCommandEventArgs> EditRequested;
        public event EventHandler<BlockCommandEventArgs> DeleteRequested;
        public event EventHandler<BlockCommandEventArgs> UnlinkRequested;
        public event EventHandler<BlockCommandEventArgs> MoveUpRequested;
        public event EventHandler<BlockCommandEventArgs> MoveDownRequested;

        private const int LogoHeight = 28;
        private const int LogoHeaderHeight = 52;
        private const int DropZoneHeight = 110;
        private const int ModelColumnWidth = 150;
        private const int NarrowestWidth = 300;

        public int PreferredWidth
        {
            get
            {
                int listWidth = 0;
                foreach (ColumnHeader column in blockList.Columns) { listWidth += column.Width; }

                int chrome = SystemInformation.VerticalScrollBarWidth + SystemInformation.Border3DSize.Width * 2;
                // The pane asks for room for every column plus a vertical scroll bar and both 3D
                // borders, and never less than 300 pixels.
                return Math.Max(NarrowestWidth, listWidth + chrome);
            }
        }

        private static int WidestOf(Font font, params string[] words)
        {
            int widest = 0;
            foreach (string word in words) { widest = Math.Max(widest, TextRenderer.MeasureText(word, font).Width); }
            // Padding keeps a name from butting up against the column edge.
            return widest + TextRenderer.MeasureText(" ", font).Width;
        }

        private readonly IList<Image> images = new List<Image>();
        private readonly Image logo;
        private readonly Font dropFont;

        public CalculationsPane()
        {
            // Sizes are scaled by the screen's DPI, so icons and strips keep their proportions on
            // high-DPI screens.
            int iconSize = PaneTheme.Scale(DeviceDpi, IconSize);
            // Every image passed through Track is disposed with the pane.
            logo = Track(PaneTheme.LogoImage(PaneTheme.Scale(DeviceDpi, LogoHeight), PaneTheme.Logo));

            ToolStrip toolbar = new ToolStrip
            {
                GripStyle = ToolStripGripStyle.Hidden,
                Renderer = new PaneTheme.ToolbarRenderer(),
                ImageScalingSize = new Size(iconSize, iconSize),
                BackColor = PaneTheme.Background,
                Padding = new Padding(4, 4, 4, 4),
                AutoSize = true
            };
            AddCommandButton(toolbar, "insert", iconSize, Strings.InsertButton, Strings.InsertToolTip, OnInsertClicked);
            editButton = AddCommandButton(toolbar, "edit", iconSize, Strings.EditButton, Strings.EditToolTip,
                (s, e) => Raise(EditRequested, SelectedBlockId));
            deleteButton = AddCommandButton(toolbar, "delete", iconSize, Strings.DeleteButton, Strings.DeleteToolTip,
                (s, e) => Raise(DeleteRequested, SelectedBlockId));
            unlinkButton = AddCommandButton(toolbar, "unlink", iconSize, Strings.UnlinkButton, Strings.UnlinkToolTip,
                (s, e) => Raise(UnlinkRequested, SelectedBlockId));
            updateButton = AddCommandButton(toolbar, "update", iconSize, Strings.UpdateButton, Strings.UpdateToolTip,
                (s, e) => Raise(UpdateRequested, SelectedBlockId));
            AddCommandButton(toolbar, "updateall", iconSize, Strings.UpdateAllButton, Strings.UpdateAllToolTip,
                (s, e) => Raise(UpdateAllRequested, null));
            moveUpButton = AddCommandButton(toolbar, "moveup", iconSize, Strings.MoveUpButton, Strings.ReorderingUnavailableToolTip,
                (s, e) => Raise(MoveUpRequested, SelectedBlockId));
            moveDownButton = AddCommandButton(toolbar, "movedown", iconSize, Strings.MoveDownButton, Strings.ReorderingUnavailableToolTip,
                (s, e) => Raise(MoveDownRequested, SelectedBlockId));
            // Without icons the eight buttons' texts outgrow a narrow pane, so they wrap onto more rows.
            toolbar.LayoutStyle = ToolStripLayoutStyle.Flow;

            blockList = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                ShowItemToolTips = true
            };
            blockList.Columns.Add(Strings.ModelColumn, ModelColumnWidth);
            // Sized to the widest state word so no state text is cut off in any language Strings
            // supplies.
            blockList.Columns.Add(Strings.StateColumn, WidestOf(blockList.Font, Strings.StateColumn, Strings.StateCurrent, Strings.StateOutOfDate, Strings.StateMissing, Strings.StateUnreadable, Strings.StateOrphaned));
            blockList.SelectedIndexChanged += (s, e) => UpdateCommandAvailability();
            blockList.MouseDoubleClick += OnBlockListMouseDoubleClick;
            blockList.KeyDown += OnBlockListKeyDown;

            // Held in a field because a Font created here must be disposed with the pane.
            dropFont = new Font(Font.FontFamily, Font.SizeInPoints + 1.5f);
            dropLabel = new Label
            {
                Dock = DockStyle.Fill,
                Text = Strings.DropZoneHint,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = PaneTheme.DropText,
                Font = dropFont
            };

            // The drop target: a rounded, dashed border with a line of text inside it asking for
            // models to be dropped.
            dropZone = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = PaneTheme.Scale(DeviceDpi, DropZoneHeight),
                AllowDrop = true,
                BackColor = PaneTheme.Surface,
                Padding = new Padding(PaneTheme.Scale(DeviceDpi, 12))
            };
            dropZone.Controls.Add(dropLabel);
            dropZone.Paint += OnDropZonePaint;
            dropZone.DragEnter += OnDragEnter;
            dropZone.DragLeave += OnDragLeave;
            dropZone.DragDrop += OnDragDrop;

            // The label covers the whole panel, so drops have to be taken at it too or they fall
            // through to the panel and the user is told to aim at an area they cannot be over.
            dropLabel.AllowDrop = true;
            dropLabel.DragEnter += OnDragEnter;
            dropLabel.DragLeave += OnDragLeave;
            dropLabel.DragDrop += OnDragDrop;

            statusLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = PaneTheme.Scale(DeviceDpi, 20),
                Padding = new Padding(6, 3, 6, 0),
                ForeColor = SystemColors.GrayText,
                BackColor = PaneTheme.Background,
                AutoEllipsis = true,
                Text = ""
            };

            // The logo rides above the toolbar rather than inside it, so it is never part of what
            // a crowded toolbar collapses. Painted by hand so it is centred in its strip.
            logoHeader = new Panel
            {
                Dock = DockStyle.Top,
                Height = PaneTheme.Scale(DeviceDpi, LogoHeaderHeight),
                BackColor = PaneTheme.Background
            };
            logoHeader.Paint += OnLogoHeaderPaint;

            BackColor = PaneTheme.Background;
            Controls.Add(blockList);
            // Added after the list so it docks to the bottom before the list fills the space left
            // over.
            Controls.Add(dropZone);
            Controls.Add(statusLabel);
            Controls.Add(toolbar);
            Controls.Add(logoHeader);
            // Docking runs from the last control added to the first, so the block list, added
            // first, takes what is left once the logo, toolbar and footers have claimed their strips.
            Dock = DockStyle.Fill;

            // Starts with no selection, so the selection-bound buttons begin disabled.
            UpdateCommandAvailability();
        }

        private Image Track(Image image)
        {
            if (image != null) { images.Add(image); }
            return image;
        }

        private void OnLogoHeaderPaint(object sender, PaintEventArgs e)
        {
            if (logo != null)
            {
                // Halving the spare room centres the logo; Math.Max keeps it pinned to the corner
                // when the strip is narrower than the logo.
                int x = (logoHeader.Width - logo.Width) / 2;
                int y = (logoHeader.Height - logo.Height) / 2;
                e.Graphics.DrawImage(logo, Math.Max(0, x), Math.Max(0, y), logo.Width, logo.Height);
            }
            using (Pen divider = new Pen(PaneTheme.Divider))
            {
                // One pixel up from the bottom, because a line drawn at Height falls outside the
                // client area.
                int edge = logoHeader.Height - 1;
                e.Graphics.DrawLine(divider, 0, edge, logoHeader.Width, edge);
            }
        }

        private ToolStripButton AddCommandButton(ToolStrip toolbar, string icon, int size, string text, string toolTip, EventHandler onClick)
        {
            // Icon only where an icon exists, text otherwise; the icon swaps to its highlighted
            // copy under the pointer.
            ToolStripButton button = new ToolStripButton(text)
            {
                ToolTipText = toolTip,
                AutoToolTip = false,
                ImageScaling = ToolStripItemImageScaling.None
            };

            Image resting = Track(PaneTheme.IconImage(icon, size, PaneTheme.Icon));
            // Both images are made up front and kept, so hovering only swaps references and
            // creates nothing.
            Image lit = Track(PaneTheme.IconImage(icon, size, PaneTheme.IconHighlight));
            // With no resting icon the button shows text, and no hover swap is wired.
            if (resting == null)
            {
                button.DisplayStyle = ToolStripItemDisplayStyle.Text;
            }
            else
            {
                button.DisplayStyle = ToolStripItemDisplayStyle.Image;
                button.Image = resting;
                if (lit != null)
                {
                    button.MouseEnter += (s, e) => { button.Image = lit; };
                    button.MouseLeave += (s, e) => { button.Image = resting; };
                }
            }

            button.Click += onClick;
            toolbar.Items.Add(button);
            return button;
        }

        /// <summary>
        /// The drop target's rounded, dashed border.
        /// </summary>
        private void OnDropZonePaint(object sender, PaintEventArgs e)
        {
            Rectangle rect = dropZone.ClientRectangle;
            int inset = PaneTheme.Scale(DeviceDpi, 6);
            // The inset stops the antialiased border from being clipped at the panel edge.
            rect.Inflate(-inset, -inset);
            if (rect.Width <= 0 || rect.Height <= 0) { return; }
            // Shrinking by one pixel keeps the right and bottom edges of the path inside the
            // rectangle.
            rect.Width -= 1;
            rect.Height -= 1;

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = PaneTheme.RoundedRectangle(rect, PaneTheme.Scale(DeviceDpi, 10)))
            using (Pen border = new Pen(PaneTheme.DropBorder, PaneTheme.Scale(DeviceDpi, 2))
            {
                DashStyle = DashStyle.Dash
            })
            {
                e.Graphics.DrawPath(border, path);
            }
        }

        /// <summary>The file paths in a drag's payload that are models we can calculate.</summary>
        private static IList<string> SupportedPathsFrom(IDataObject data)
        {
            if (data == null || !data.GetDataPresent(DataFormats.FileDrop))
            {
                return new List<string>();
            }

            object dropped = data.GetData(DataFormats.FileDrop);
            // A FileDrop payload that is not a string array is treated as empty rather than
            // failing.
            string[] paths = dropped as string[];
            if (paths == null) { return new List<string>(); }

            return paths.Where(path => EngineLocator.IsSupportedModel(path)).ToList();
        }

        private void OnDragEnter(object sender, DragEventArgs e)
        {
            // The zone lights up only for drags carrying at least one supported model; other drags
            // show no-drop.
            bool accepting = SupportedPathsFrom(e.Data).Count > 0;
            e.Effect = accepting ? DragDropEffects.Copy : DragDropEffects.None;

            if (accepting)
            {
                dropZone.BackColor = PaneTheme.DropHoverFill;
                dropLabel.ForeColor = PaneTheme.DropHoverText;
            }
        }

        private void OnDragLeave(object sender, EventArgs e)
        {
            ResetDropZone();
        }

        private void OnDragDrop(object sender, DragEventArgs e)
        {
            // Reset first, since a drop brings no DragLeave and the hover colours would otherwise
            // stay.
            ResetDropZone();

            IList<string> models = SupportedPathsFrom(e.Data);
            // A drop with nothing supported in it is ignored without raising an event.
            if (models.Count == 0) { return; }

            RaiseModelsDropped(models);
        }

        private void ResetDropZone()
        {
            dropZone.BackColor = PaneTheme.Surface;
            dropLabel.ForeColor = PaneTheme.DropText;
        }

        /// <summary>
        /// Asks for models by a file dialog - the same outcome as dragging them in. Anything not
        /// supported is simply left out.
        /// </summary>
        private void OnInsertClicked(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog
            {
                Title = Strings.InsertDialogTitle,
                Multiselect = true,
                Filter = Strings.InsertDialogFilter
            })
            {
                if (dialog.ShowDialog() != DialogResult.OK) { return; }

                IList<string> models = dialog.FileNames
                    .Where(path => EngineLocator.IsSupportedModel(path))
                    .ToList();

                if (models.Count > 0) { RaiseModelsDropped(models); }
            }
        }

        private void RaiseModelsDropped(IList<string> paths)
        {
            // Copied to a local so a handler removed between the null check and the call cannot
            // cause a null call.
            var handler = ModelsDropped;
            if (handler != null) { handler(this, new ModelsDroppedEventArgs(paths)); }
        }

        private void Raise(EventHandler<BlockCommandEventArgs> handler, string blockId)
        {
            if (handler != null) { handler(this, new BlockCommandEventArgs(blockId)); }
        }

        private void OnBlockListMouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) { return; }
            ListViewHitTestInfo hit = blockList.HitTest(e.Location);
            if (hit == null || hit.Item == null) { return; }
            ActivateSelectedBlock();
        }

        private void OnBlockListKeyDown(object sender, KeyEventArgs e)
        {
            // Only Return activates; handled and suppressed so the key does not also reach the
            // list's default processing.
            if (e.KeyCode != Keys.Return) { return; }
            e.Handled = true;
            e.SuppressKeyPress = true;
            ActivateSelectedBlock();
        }

        /// <summary>
        /// Edit is the action from a row; it goes through the same event Edit on the toolbar
        /// raises, so the host does the work.
        /// </summary>
        private void ActivateSelectedBlock()
        {
            // Aimed at no block while Edit is disabled or the row is an orphan, matching what the
            // toolbar allows.
            if (!editButton.Enabled || SelectedBlockId == null) { return; }
            Raise(EditRequested, SelectedBlockId);
        }

        public string SelectedBlockId
        {
            get
            {
                if (blockList.SelectedItems.Count == 0) { return null; }
                // Returns null for an orphan row, since its Tag was left null.
                return blockList.SelectedItems[0].Tag as string;
            }
        }

        private void UpdateCommandAvailability()
        {
            bool haveSelection = SelectedBlockId != null;
            updateButton.Enabled = haveSelection;
            editButton.Enabled = haveSelection;
            deleteButton.Enabled = haveSelection;
            unlinkButton.Enabled = haveSelection;
            moveUpButton.Enabled = haveSelection;
            moveDownButton.Enabled = haveSelection;
            moveUpButton.ToolTipText = haveSelection ? Strings.MoveUpButton : Strings.ReorderingUnavailableToolTip;
            moveDownButton.ToolTipText = haveSelection ? Strings.MoveDownButton : Strings.ReorderingUnavailableToolTip;
        }

        /// <summary>Replaces the listed blocks with the given rows.</summary>
        public void ShowBlocks(IEnumerable<BlockRow> rows)
        {
            // New rows clear any document-wide message, so a caller showing both must show the
            // status after the rows.
            statusLabel.Text = "";
            // BeginUpdate stops a repaint per row; finally makes sure EndUpdate always runs even
            // if a row throws.
            blockList.BeginUpdate();
            try
            {
                blockList.Items.Clear();
                foreach (BlockRow row in rows)
                {
                    ListViewItem item = new ListViewItem(row.ModelName ?? "");
                    // An orphan gets no id, so no command can be aimed at it.
                    item.Tag = row.IsOrphan ? null : row.Id;
                    item.SubItems.Add(StateText(row.Condition));
                    item.ToolTipText = row.Detail;
                    item.ForeColor = StateColour(row.Condition);
                    blockList.Items.Add(item);
                }
            }
            finally
            {
                blockList.EndUpdate();
            }
            // Clearing the items drops the selection, so the buttons are recomputed afterwards.
            UpdateCommandAvailability();
        }

        /// <summary>
        /// A sentence about the document as a whole, shown above the block list. Per-block wording
        /// belongs in the rows themselves.
        /// </summary>
        public void ShowStatus(string message)
        {
            statusLabel.Text = message ?? "";
        }

        private static string StateText(BlockCondition condition)
        {
            switch (condition)
            {
                case BlockCondition.Current: return Strings.StateCurrent;
                case BlockCondition.Stale: return Strings.StateOutOfDate;
                case BlockCondition.MissingModel: return Strings.StateMissing;
                case BlockCondition.BrokenBlock: return Strings.StateUnreadable;
                case BlockCondition.Orphaned: return Strings.StateOrphaned;
                // An unrecognised state shows an empty state cell rather than throwing.
                default: return "";
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Images and the drop font belong to the pane, not to the controls using them, so
                // they are freed here.
                PaneTheme.DisposeAll(images);
                images.Clear();
                if (dropFont != null) { dropFont.Dispose(); }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Colour carries the state too, so the list still reads at a glance. Missing, unreadable
        /// and orphaned are red, stale is orange and anything else the ordinary text colour.
        /// </summary>
        private static Color StateColour(BlockCondition condition)
        {
            switch (condition)
            {
                case BlockCondition.Stale: return Color.FromArgb(0xB0, 0x60, 0x00);
                case BlockCondition.MissingModel:
                case BlockCondition.BrokenBlock:
                case BlockCondition.Orphaned: return Color.FromArgb(0xA8, 0x00, 0x00);
                default: return SystemColors.WindowText;
            }
        }
    }
}
