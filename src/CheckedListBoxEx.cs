/*
 * A CheckedListBox whose items can be marked disabled through a parallel list of
 * CheckedListBoxItem entries, matched to Items by index. Disabled entries are drawn in gray, their
 * check state cannot change, and a tooltip explains why when the pointer is over the selected
 * disabled entry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BrakeCheckConnected
{
    public class CheckedListBoxEx:CheckedListBox
    {

        /// <summary>
        /// Must hold one entry for each index in Items, in the same order, because OnItemCheck and
        /// the tooltip index into it directly. Drawing falls back to the plain look only while the
        /// list is empty.
        /// </summary>
        List<CheckedListBoxItem> checkedListBoxItems = new List<CheckedListBoxItem>();
        ToolTip toolTip1 = new ToolTip();
        /// <summary>
        /// Index of the item the tooltip was last set for, where -1 forces a refresh.
        /// </summary>
        private int toolTipIndex = 0;

        public List<CheckedListBoxItem> CheckedListBoxItems { get => checkedListBoxItems; }

        /// <summary>
        /// Only the foreground color changes for a disabled item, and the base class draws the text
        /// and check box with the substituted arguments.
        /// </summary>
        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            CheckedListBoxItem Item = null;
            if (e.Index >= 0 && e.Index < Items.Count)
            {
                if (checkedListBoxItems.Count > 0)
                    Item = checkedListBoxItems[e.Index];
            }
            var _e = e;
            if (Item != null && (!Item.Enabled))
                _e = new DrawItemEventArgs(
                    e.Graphics,
                    e.Font,
                    e.Bounds,
                    e.Index,
                    e.State,
                    Color.Gray,
                    e.BackColor
                    );

           
            base.OnDrawItem(_e);
        }

        protected override void OnItemCheck(ItemCheckEventArgs e)
        {
            // Resetting NewValue to CurrentValue cancels the toggle for a disabled item before the
            // base class raises ItemCheck.
            var item = checkedListBoxItems[e.Index];
            if (item != null && !item.Enabled)
                e.NewValue = e.CurrentValue;
            base.OnItemCheck(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // Resetting the index makes the tooltip be recalculated after a click, since a click
            // can change the selection.
            toolTipIndex = -1;
            showCheckBoxToolTip(e);
            base.OnMouseClick(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            showCheckBoxToolTip(e);
            base.OnMouseMove(e);
        }

        void showCheckBoxToolTip(MouseEventArgs e)
        {
            // Work is done only when the pointer has moved to a different item, and the index is
            // then taken from the current cursor position. The disabled message appears only over
            // the selected item, and anywhere else the tooltip text is cleared.
            if (toolTipIndex != this.IndexFromPoint(e.Location))
            {
                toolTipIndex = this.IndexFromPoint(PointToClient(MousePosition));
                if (toolTipIndex > -1 && toolTipIndex == this.SelectedIndex)
                {
                    var item = checkedListBoxItems[toolTipIndex];
                    if (item != null)
                    {
                        if (!item.Enabled)
                        {
                            toolTip1.SetToolTip(this, "This result is too old to select.");
                        }
                        else
                        {
                            toolTip1.SetToolTip(this, "");

                        }
                    }
                }
                else
                {
                    toolTip1.SetToolTip(this, "");
                }
            }
        }
    }

    public class CheckedListBoxItem
    {
        public string Text { get; set; }
        public bool Enabled { get; set; }

        public CheckedListBoxItem(string Text, bool Enabled)
        {
            this.Text = Text;
            this.Enabled = Enabled;
        }
        /// <summary>
        /// The list box displays each object's ToString, so Items shows this text.
        /// </summary>
        public override string ToString()
        {
            return Text;
        }
    }
}
