/*
 * Two DataGrid column styles that take over cell painting and do nothing on Edit.
 * ResizeDataGridTextBoxColumn draws wrapped text and, while AutoAdjustHeight is on, grows the row
 * to fit by reading and setting the Height property of the grid's internal row objects through
 * reflection. IconDataGridColumn draws an image chosen per row by a caller-supplied delegate and
 * falls back to the base text painting when that fails.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using System.Collections;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
    /// <summary>
    /// dg and arHeights are set only inside Paint, which refreshes both on every call because fInit
    /// is a local that starts false; until the first cell is painted dg stays null.
    /// </summary>
    public class ResizeDataGridTextBoxColumn : DataGridTextBoxColumn
    {
        private StringFormat mDrawTxt = new StringFormat();
        private bool mbAdjustHeight = true;
        private DataGrid dg = null;
        private ArrayList arHeights = null;

        /// <summary>
        /// Calls the grid's non-public DataGridRows getter by reflection and keeps only entries
        /// whose type name ends with DataGridRelationshipRow; Paint indexes this list by rowNum, so
        /// it relies on the filtered list lining up with the row numbers.
        /// </summary>
        private void GetHeightList()
        {
            MethodInfo method = dg.GetType().GetMethod("get_DataGridRows", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.FlattenHierarchy);
            Array rows = (Array)method.Invoke(dg, null);
            arHeights = new ArrayList();
            foreach (object o in rows)
            {
                if (o.ToString().EndsWith("DataGridRelationshipRow"))
                {
                    arHeights.Add(o);
                }
            }
        }

        /// <summary>
        /// Empty, so the column shows no edit text box when the grid asks it to edit a cell.
        /// </summary>
        protected override void Edit(CurrencyManager source, int rowNum, System.Drawing.Rectangle bounds, bool readOnly, string instantText, bool cellIsVisible)
        {
        }

        protected override void Paint(Graphics g, System.Drawing.Rectangle bounds, CurrencyManager source, int rowNum, System.Drawing.Brush backBrush, System.Drawing.Brush foreBrush, bool alignToRight)
        {
            bool fInit = false;
            if (fInit == false)
            {
                dg = this.DataGridTableStyle.DataGrid;
                GetHeightList();
            }

            g.FillRectangle(backBrush, bounds);
            string strValue = this.GetColumnValueAtRow(source, rowNum).ToString();
            System.Drawing.RectangleF bndsF = new System.Drawing.RectangleF(bounds.X, bounds.Y, bounds.Width, bounds.Height);
            bndsF.Inflate(0, -1);

            // Calculate the height for this string.
            SizeF sz = g.MeasureString(strValue, this.TextBox.Font, this.Width, mDrawTxt);
            // MeasureString with the column width as layout width wraps the text, so sz.Height
            // covers every line; a measured 27.6 becomes 27 + 4 = 31 pixels.
            int nHeight = (int)sz.Height + 4;

            if (mbAdjustHeight)
            {
                try
                {
                    PropertyInfo propInfo = arHeights[rowNum].GetType().GetProperty("Height");
                    int nCurHeight = (int)propInfo.GetValue(arHeights[rowNum], null);
                    if (nHeight > nCurHeight)
                        propInfo.SetValue(arHeights[rowNum], nHeight, null);
                }
                catch (Exception)
                {
                    // A stale list, for example one built before rows were added so rowNum is past
                    // its end, is rebuilt and the lookup tried once more; a second failure is
                    // ignored and the row keeps its height, which is only ever raised, never
                    // lowered.
                    GetHeightList();
                    try
                    {
                        PropertyInfo propInfo = arHeights[rowNum].GetType().GetProperty("Height");
                        int nCurHeight = (int)propInfo.GetValue(arHeights[rowNum], null);
                        if (nHeight > nCurHeight)
                            propInfo.SetValue(arHeights[rowNum], nHeight, null);
                    }
                    catch (Exception)
                    {
                    }
                }

            }
            g.DrawString(strValue, this.TextBox.Font, foreBrush, bndsF, mDrawTxt);
            fInit = true;
        }

        public bool AutoAdjustHeight
        {
            get
            {
                return mbAdjustHeight;
            }
            // Setting the flag repaints the grid; turning it off stops further growth but does not
            // shrink rows. Before the first Paint dg is null and the failed Invalidate is
            // swallowed.
            set
            {
                mbAdjustHeight = value;
                try
                {
                    dg.Invalidate();
                }
                catch (Exception)
                {
                }
            }
        }
    }

    public class IconDataGridColumn : DataGridTextBoxColumn
    {
        private ImageList imageList1;
        private delegateGetIconIndexForRow lookupDelegate;

        public IconDataGridColumn(ImageList imageList, delegateGetIconIndexForRow delegateLookup)
        {
            imageList1 = imageList;
            lookupDelegate = delegateLookup;
        }

        protected override void Edit(CurrencyManager source, int rowNum, System.Drawing.Rectangle bounds, bool readOnly, string instantText, bool cellIsVisible)
        {
        }

        /// <summary>
        /// Clears the cell and draws the image at its own size from the cell's top-left corner. Any
        /// exception, such as an index the image list lacks or a null delegate, falls back to the
        /// base column's text painting.
        /// </summary>
        protected override void Paint(Graphics g, System.Drawing.Rectangle bounds, CurrencyManager source, int rowNum, System.Drawing.Brush backBrush, System.Drawing.Brush foreBrush, bool alignToRight)
        {
            try
            {
                Image img = imageList1.Images[lookupDelegate(rowNum)];
                Rectangle betterBounds = new Rectangle(bounds.X, bounds.Y, img.Size.Width, img.Size.Height);
                g.FillRectangle(backBrush, bounds);
                g.DrawImage(img, betterBounds);
            }
            catch (Exception)
            {
                base.Paint(g, bounds, source, rowNum, backBrush, foreBrush, alignToRight);
            }
        }
    }
}
