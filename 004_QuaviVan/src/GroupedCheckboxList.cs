/*
 * Renders groups of checkable text items as a grid with two groups per row. Each group has a
 * select-all button, a clear-all button, a caption, and its items split between two CheckBoxLists.
 * Callers add groups with AddGroup before the child controls are built, may pass texts to
 * preselect on the first request, and read the choice back as semicolon-joined text. Each group's
 * position in lstGroups is built into its control IDs, which is how the button handlers find the
 * group again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;

namespace QuaviVan
{
    /// <summary>
    /// Caption and Items come from AddGroup; the buttons and both lists stay null until
    /// CreateChildControls fills them in.
    /// </summary>
    public class CheckGroup
    {
        public string Caption;
        public List<CheckItem> Items;
        public ImageButton btnSelectAll;
        public ImageButton btnClearAll;
        public CheckBoxList cbList;
        public CheckBoxList cbList1;
    }

    public class CheckItem
    {
        public string Caption;
        /// <summary>
        /// Initial state of the check box; it is replaced on the first request when selected texts
        /// were set.
        /// </summary>
        public bool Checked = false;
    }

    public class GroupedCheckboxList : WebControl, INamingContainer
    {
        protected Table tblMain;
        /// <summary>
        /// A group's index in this list is the number appended to its control IDs.
        /// </summary>
        List<CheckGroup> lstGroups = new List<CheckGroup>();

        private string[] mSelectedExtensions = null;

        public GroupedCheckboxList()
        {
            tblMain = new Table();
            tblMain.ID = "tblMain";
            tblMain.CellPadding = 0;
            tblMain.CellSpacing = 0;
        }

        /// <summary>
        /// Only groups added before CreateChildControls runs get controls; the caller's items list
        /// is stored by reference.
        /// </summary>
        public void AddGroup(string caption, List<CheckItem> items)
        {
            var group = new CheckGroup();
            group.Caption = caption;
            group.Items = items;
            lstGroups.Add(group);
        }

        /// <summary>
        /// Walks each group's first list and then its second, so texts come out in list order
        /// rather than item order: items a, b, c are placed as a, c and b, giving "a;c;b" when none
        /// are checked. Needs the child controls, since cbList and cbList1 are read.
        /// </summary>
        public string UnselectedItems()
        {
            string s = "";
            for (int i = 0; i < lstGroups.Count; i++)
            {
                foreach (ListItem li in lstGroups[i].cbList.Items)
                {
                    if (!li.Selected)
                    {
                        if (s != "")
                            s += ";";
                        s += li.Text;
                    }
                }
                foreach (ListItem li in lstGroups[i].cbList1.Items)
                {
                    if (!li.Selected)
                    {
                        if (s != "")
                            s += ";";
                        s += li.Text;
                    }
                }
            }
            return s;
        }

        /// <summary>
        /// Same walk as UnselectedItems but for checked texts; returns an empty string when none
        /// are checked.
        /// </summary>
        public string SelectedItems()
        {
            string s = "";
            for (int i = 0; i < lstGroups.Count; i++)
            {
                foreach (ListItem li in lstGroups[i].cbList.Items)
                {
                    if (li.Selected)
                    {
                        if (s != "")
                            s += ";";
                        s += li.Text;
                    }
                }
                foreach (ListItem li in lstGroups[i].cbList1.Items)
                {
                    if (li.Selected)
                    {
                        if (s != "")
                            s += ";";
                        s += li.Text;
                    }
                }
            }
            return s;
        }

        /// <summary>
        /// The array is applied only on the first request, inside CreateChildControls.
        /// </summary>
        public void SetSelectedExtensions(string[] extArray)
        {
            this.mSelectedExtensions = extArray;
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            this.Controls.Add(tblMain);
            TableRow row = null;
            TableRow row1 = null;

            for (int i = 0; i < lstGroups.Count; i++)
            {
                // Even indexes open a new pair of rows, one for headers and one for lists: groups
                // 0 to 2 give the rows header 0+1, lists 0+1, header 2, lists 2.
                bool isFirstInRow = (i % 2 == 0);
                if (isFirstInRow)
                {
                    row = new TableRow();
                    tblMain.Rows.Add(row);
                }
                TableCell cell = new TableCell();
                row.Cells.Add(cell);
                cell.Style.Value = "border-right-color: black; border-right-width: 1px; border-right-style: dotted;";
                Table tbl2 = new Table();
                tbl2.CellPadding = 5;
                tbl2.CellSpacing = 5;
                cell.Controls.Add(tbl2);
                TableRow row2 = new TableRow();
                tbl2.Rows.Add(row2);
                TableCell cell2 = new TableCell();
                row2.Cells.Add(cell2);

                ImageButton btn = new ImageButton();
                btn.ToolTip = "Select all";
                btn.ImageUrl = "/_layouts/15/QuaviVan/select.png";
                // The prefix "btnSelect" is 9 characters long, matching Substring(9) in
                // btnSelect_Click, so both must change together.
                btn.ID = "btnSelect" + i.ToString();
                btn.BorderStyle = BorderStyle.Groove;
                btn.BorderWidth = Unit.Pixel(1);
                btn.BorderColor = System.Drawing.Color.Gray;

                cell2.Controls.Add(btn);
                lstGroups[i].btnSelectAll = btn;
                // Handlers are attached each time the controls are built, which lets the click be
                // raised on postback.
                btn.Click += new ImageClickEventHandler(btnSelect_Click);

                cell2 = new TableCell();
                row2.Cells.Add(cell2);

                ImageButton btn1 = new ImageButton();
                btn1.ToolTip = "Clear all";
                btn1.ImageUrl = "/_layouts/15/QuaviVan/unselect.png";
                btn1.BorderStyle = BorderStyle.Groove;
                btn1.BorderWidth = Unit.Pixel(1);
                btn1.BorderColor = System.Drawing.Color.Gray;

                btn1.ID = "btnClear" + i.ToString();
                cell2.Controls.Add(btn1);
                lstGroups[i].btnClearAll = btn1;
                btn1.Click += new ImageClickEventHandler(btnClear_Click);

                cell2 = new TableCell();
                row2.Cells.Add(cell2);
                cell2.Text = lstGroups[i].Caption;

                // An odd-indexed group adds its list cell to the row1 created by the group before
                // it, keeping the pair aligned.
                if (isFirstInRow)
                {
                    row1 = new TableRow();

                    tblMain.Rows.Add(row1);
                }

                cell = new TableCell();
                cell.VerticalAlign = VerticalAlign.Top;
                row1.Cells.Add(cell);
                cell.Style.Value = "border-bottom-color: black; border-bottom-width: 1px; border-bottom-style: dotted; border-right-color: black; border-right-width: 1px; border-right-style: dotted;";
                Table tbl = new Table();
                tbl.CellSpacing = 2;
                tbl.CellPadding = 2;
                cell.Controls.Add(tbl);
                TableRow row3 = new TableRow();
                tbl.Rows.Add(row3);
                TableCell cell3 = new TableCell();
                row3.Cells.Add(cell3);
                CheckBoxList cbl = new CheckBoxList();
                cbl.ID = "cbListA" + i.ToString();
                lstGroups[i].cbList = cbl;
                cell3.Controls.Add(cbl);
                cell3 = new TableCell();
                row3.Cells.Add(cell3);
                CheckBoxList cbl1 = new CheckBoxList();
                cbl1.ID = "cbListB" + i.ToString();
                lstGroups[i].cbList1 = cbl1;
                cell3.Controls.Add(cbl1);

                // Items alternate between the two lists: even positions go to cbList and odd ones
                // to cbList1, so 5 items split 3 and 2.
                CheckBoxList clb2 = cbl;
                for (int j = 0; j < lstGroups[i].Items.Count; j++)
                {
                    CheckItem item = lstGroups[i].Items[j];
                    ListItem li = new ListItem();
                    li.Text = item.Caption;
                    li.Selected = item.Checked;
                    clb2.Items.Add(li);
                    if (clb2 == cbl)
                        clb2 = cbl1;
                    else
                        clb2 = cbl;
                }
            }
            // On the first request, each item's state becomes whether its exact, case-sensitive
            // text is in the array, overriding CheckItem.Checked; on postback this step is
            // skipped.
            if (!this.Page.IsPostBack && this.mSelectedExtensions != null)
            {
                List<string> lstSelected = this.mSelectedExtensions.ToList();
                for (int i = 0; i < lstGroups.Count; i++)
                {
                    foreach (ListItem li in lstGroups[i].cbList.Items)
                    {
                        li.Selected = lstSelected.Contains(li.Text);
                    }
                    foreach (ListItem li in lstGroups[i].cbList1.Items)
                    {
                        li.Selected = lstSelected.Contains(li.Text);
                    }
                }
            }
        }

        void btnSelect_Click(object sender, EventArgs e)
        {
            // Reads the group index after the 9-character prefix, so ID btnSelect3 gives group 3.
            int iIndex = int.Parse((sender as ImageButton).ID.Substring(9));
            foreach (ListItem li2 in lstGroups[iIndex].cbList.Items)
            {
                li2.Selected = true;
            }
            foreach (ListItem li2 in lstGroups[iIndex].cbList1.Items)
            {
                li2.Selected = true;
            }
        }

        void btnClear_Click(object sender, EventArgs e)
        {
            // Reads the index after the 8-character prefix "btnClear".
            int iIndex = int.Parse((sender as ImageButton).ID.Substring(8));
            foreach (ListItem li2 in lstGroups[iIndex].cbList.Items)
            {
                li2.Selected = false;
            }
            foreach (ListItem li2 in lstGroups[iIndex].cbList1.Items)
            {
                li2.Selected = false;
            }
        }
    }
}
