/*
 * Exercises design time: property editors listing tables, columns, lookups and data sources;
 * control designers rendering data and following changes to source, table and column; and the
 * rules behind these in column filtering, table listing and binding removal. Controls are sited in
 * a DesignHost and bound either directly through IDBWebDataLink or through host.SetProperty, which
 * lets the designers see change events. The example's Customers.xml is found by walking up from
 * the test assembly, and expected column lists are read from it separately so the asserts follow
 * its schema. DesignTimeRuleTests builds its own small DataSet with one column of each type the
 * filters tell apart.
 */
using System;
using System.Collections;
using System.ComponentModel.Design;
using System.Data;
using System.IO;
using System.Linq;
using System.Web.UI;
using Elrevia.Data.Web.Stubs;
using Xunit;

namespace Elrevia.Data.Web.Tests
{
    // Design time through the stand-in host in stubs/DesignHost.cs. Windows Forms needs a display
    // here: run under xvfb-run. One collection, so that the list boxes are made on one thread at
    // a time.
    [CollectionDefinition("design time")]
    public class DesignTimeCollection { }

    [Collection("design time")]
    public class DesignTimeTests
    {
        /// <summary>
        /// Resolved once per run, so every test uses the same path.
        /// </summary>
        internal static readonly string XmlPath = FindXml();

        static string FindXml()
        {
            // CodeBase is a file URI; LocalPath turns it into a directory path where the search
            // starts.
            string dir = Path.GetDirectoryName(new Uri(typeof(DesignTimeTests).Assembly.CodeBase).LocalPath);
            // Walks up one directory at a time; once the root is passed, dir is null and the throw
            // below fires.
            while (dir != null && !File.Exists(Path.Combine(dir, "example", "Customers.xml")))
                dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir ?? throw new InvalidOperationException("example/Customers.xml not found"), "example", "Customers.xml");
        }

        // The data source as the IDE holds it: sited, with XMLFileName and no page.
        internal static DBWebDataSource Source(DesignHost host)
        {
            var src = new DBWebDataSource();
            host.Add(src, "DBWebDataSource1");
            // After this, the tests read DataSource as a DataSet loaded from this file.
            src.XMLFileName = XmlPath;
            return src;
        }

        /// <summary>
        /// Sites the control and binds it directly through the link interfaces, which raises no
        /// designer change events; a null column leaves ColumnName unset for table-only cases.
        /// </summary>
        static T Bound<T>(DesignHost host, T control, string id, DBWebDataSource src, string table, string column)
            where T : System.Web.UI.WebControls.WebControl
        {
            control.ID = id;
            host.Add(control, id);
            // The cast throws for a control that does not implement IDBWebDataLink.
            var link = (IDBWebDataLink)control;
            link.DBDataSource = src;
            link.TableName = table;
            if (column != null)
                ((IDBWebColumnLink)control).ColumnName = column;
            return control;
        }

        // The example's columns whose type passes, read apart from the data source.
        static string[] Columns(string table, params Type[] types)
        {
            var ds = new DataSet();
            // ReadSchema keeps the column types from the file's inline schema, and the type
            // filters depend on them.
            ds.ReadXml(XmlPath, XmlReadMode.ReadSchema);
            return ds.Tables[table].Columns.Cast<DataColumn>().Where(c => types.Contains(c.DataType))
                .Select(c => c.ColumnName).ToArray();
        }

        /// <summary>
        /// Types the plain column editor keeps; binary, char array, TimeSpan and Object columns
        /// never appear in its list.
        /// </summary>
        static readonly Type[] Listed = { typeof(int), typeof(string), typeof(bool), typeof(DateTime), typeof(double) };

        [Fact]
        public void PropertyEditorsListTablesColumnsLookupsAndDataSources()
        {
            using (var host = new DesignHost())
            {
                var src = Source(host);
                var tb = Bound(host, new DBWebTextBox(), "TextBox1", src, null, null);

                // Table editor on a fresh control: the first table is a change.
                object v = host.Edit(tb, "TableName", "Customers");
                // Tables are listed in file order, and nothing is selected because the control had
                // no table yet.
                Assert.Equal(new[] { "Customers", "Orders", "Countries" }, host.ShownItems);
                Assert.Equal(-1, host.ShownSelection);
                Assert.True(host.Closed);
                // The editor raises the changing notice for the control before it returns the new
                // value.
                Assert.Contains(tb, host.Changing.Cast<object>());
                Assert.Equal("Customers", v);
                // The editor only returns the value; the test assigns it, as the property grid
                // would.
                tb.TableName = "Customers";

                // Column editor: no binary, char array, TimeSpan or Object columns.
                v = host.Edit(tb, "ColumnName", "City");
                Assert.Equal(Columns("Customers", Listed), host.ShownItems);
                Assert.Contains("Since", host.ShownItems);
                Assert.DoesNotContain("Picture", host.ShownItems);
                Assert.Equal("City", v);
                tb.ColumnName = "City";
                // Opened with no new pick, the list selects the current column and the editor
                // returns it unchanged.
                v = host.Edit(tb, "ColumnName", null);
                Assert.Equal("City", host.ShownItems[host.ShownSelection]);
                Assert.Equal("City", v);

                // A vetoed change shows nothing.
                host.VetoChanges = true;
                // When changes are vetoed, the editor returns the old value without showing a
                // list.
                Assert.Equal("City", host.Edit(tb, "ColumnName", "Name"));
                Assert.Null(host.Shown);
                host.VetoChanges = false;

                // Date, boolean, image and memo editors keep their types.
                var cal = Bound(host, new DBWebCalendar(), "Calendar1", src, "Customers", null);
                // A calendar lists only the DateTime column Since.
                Assert.Equal("Since", host.Edit(cal, "ColumnName", "Since"));
                Assert.Equal(new[] { "Since" }, host.ShownItems);
                var cb = Bound(host, new DBWebCheckBox(), "CheckBox1", src, "Customers", null);
                // The editor is passed explicitly; a check box accepts boolean and string columns.
                Assert.Equal("Active", host.Edit(new BooleanColumnPropEditor(), cb, "ColumnName", "Active"));
                Assert.Equal(Columns("Customers", typeof(bool), typeof(string)), host.ShownItems);
                var img = Bound(host, new DBWebImage(), "Image1", src, "Customers", null);
                // Image columns are binary or string; the last one in schema order is picked.
                string[] images = Columns("Customers", typeof(byte[]), typeof(string));
                Assert.Equal(images.Last(), host.Edit(img, "ColumnName", images.Last()));
                Assert.Equal(images, host.ShownItems);
                var memo = Bound(host, new DBWebMemo(), "Memo1", src, "Customers", null);
                // By default the memo takes only text blob columns, so the editor returns null and
                // shows no list.
                Assert.Null(host.Edit(memo, "ColumnName", "Notes"));
                Assert.Null(host.Shown); // text blobs only, and Customers has none
                // Widening ValidColumnType to text blobs and strings lets the memo list char array
                // and string columns.
                memo.ValidColumnType = AcceptColumnType.actTextBlobAndString;
                var memoEditor = new MemoColumnPropEditor();
                Assert.Equal("Notes", host.Edit(memoEditor, memo, "ColumnName", "Notes"));
                Assert.Equal(Columns("Customers", typeof(char[]), typeof(string)), host.ShownItems);
                // The memo's limits stay with the memo: the same editor lists a text box's columns.
                Assert.Equal("City", host.Edit(memoEditor, tb, "ColumnName", "City"));
                Assert.Equal(Columns("Customers", Listed), host.ShownItems);

                // A table with no fitting column gives no list and keeps the value.
                cal.TableName = "Orders";
                Assert.Null(host.Edit(cal, "ColumnName", "Since"));
                Assert.Null(host.Shown);

                // Lookup table and lookup columns.
                var ddl = Bound(host, new DBWebDropDownList(), "DropDownList1", src, "Customers", "CountryID");
                Assert.Equal("Countries", host.Edit(ddl, "LookupTableName", "Countries"));
                ddl.LookupTableName = "Countries";
                // DataTextField lists the lookup table's columns, not those of the bound table.
                Assert.Equal("CountryName", host.Edit(ddl, "DataTextField", "CountryName"));
                Assert.Equal(new[] { "CountryID", "CountryName" }, host.ShownItems);
                Assert.Equal("CountryID", host.Edit(ddl, "DataValueField", "CountryID"));

                // Data-source editor: the DataSet, DataTable and DataView components.
                var dataSet = new DataSet("Other");
                DataTable things = dataSet.Tables.Add("Things");
                var view = new DataView(things);
                host.Add(dataSet, "dataSet1");
                host.Add(things, "dataTable1");
                host.Add(view, "dataView1");
                v = host.Edit(src, "DataSource", "dataSet1");
                Assert.Equal(new[] { BdwResources.GetString("None"), "dataSet1", "Things", "dataView1" }, host.ShownItems);
                // The editor returns the component itself, not its name.
                Assert.Same(dataSet, v);
                var src2 = new DBWebDataSource { DataSource = view };
                host.Add(src2, "DBWebDataSource2");
                // src2 already holds the view, so index 3 is selected; picking None returns null.
                Assert.Null(host.Edit(src2, "DataSource", BdwResources.GetString("None")));
                Assert.Equal(3, host.ShownSelection);
            }
        }

        [Fact]
        public void ControlDesignersRenderDataAndFollowSourceTableAndColumn()
        {
            using (var host = new DesignHost())
            {
                var src = Source(host);
                // Added without binding, so the SetProperty calls below go through the designers'
                // change handling.
                var tb = new DBWebTextBox { ID = "TextBox1" };
                var cal = new DBWebCalendar { ID = "Calendar1" };
                var grid = new DBWebGrid { ID = "Grid1" };
                host.Add(tb, "TextBox1");
                host.Add(cal, "Calendar1");
                host.Add(grid, "Grid1");
                // DBWebGridDesigner and DBWebCalendarDesigner delegate to DBWebDesigner as
                // DBWebControlDesigner does; none of them can be made under Mono (see the stub).
                var tbd = new WebControlDesignerStandIn(host, tb);
                var cald = new WebControlDesignerStandIn(host, cal);
                var gridd = new WebControlDesignerStandIn(host, grid);

                // Bound through the property grid: the designer persists the source as a binding.
                host.SetProperty(tb, "DBDataSource", src);
                host.SetProperty(tb, "TableName", "Customers");
                host.SetProperty(tb, "ColumnName", "Name");
                Assert.Equal("DBWebDataSource1", tbd.DataBindings["DBDataSource"].Expression);
                // Design-time HTML renders the first row's value.
                Assert.Contains("value=\"Alice Archer\"", tbd.GetDesignTimeHtml());
                host.SetProperty(cal, "DBDataSource", src);
                host.SetProperty(cal, "TableName", "Customers");
                host.SetProperty(cal, "ColumnName", "Since");
                string calHtml = cald.GetDesignTimeHtml();
                // The calendar's selected date comes from the bound DateTime column, and the
                // rendered month and year follow it.
                Assert.Equal(new DateTime(2020, 3, 15), cal.SelectedDate);
                Assert.Contains(System.Globalization.DateTimeFormatInfo.CurrentInfo.GetMonthName(3), calHtml);
                Assert.Contains("2020", calHtml);
                host.SetProperty(grid, "DBDataSource", src);
                host.SetProperty(grid, "TableName", "Orders");
                // The grid's first page, its current row (0 at design time) in edit mode.
                string gridHtml = gridd.GetDesignTimeHtml();
                DataTable orders = ((DataSet)src.DataSource).Tables["Orders"];
                Assert.Contains("<td>Item</td>", gridHtml);
                // Row 0 is in edit mode, so its Item appears as an input value, while row 1
                // renders as plain cell text.
                Assert.Contains("value=\"" + orders.Rows[0]["Item"] + "\"", gridHtml);
                Assert.Contains("<td>" + orders.Rows[1]["Item"] + "</td>", gridHtml);

                // A page opened again: the binding gives the source back before rendering.
                var tb2 = new DBWebTextBox { ID = "TextBox2", TableName = "Customers", ColumnName = "City" };
                host.Add(tb2, "TextBox2");
                var tb2d = new WebControlDesignerStandIn(host, tb2);
                // Only the binding names the source here; rendering resolves it and sets
                // DBDataSource to the sited source.
                tb2d.DataBindings.Add(new DataBinding("DBDataSource", typeof(IEnumerable), "DBWebDataSource1"));
                Assert.Contains("value=\"Antwerp\"", tb2d.GetDesignTimeHtml());
                Assert.Same(src, tb2.DBDataSource);

                // Changing TableName clears the column.
                host.SetProperty(tb, "TableName", "Orders");
                Assert.Equal("Orders", tb.TableName);
                Assert.Null(tb.ColumnName);
                Assert.Same(src, tb.DBDataSource);

                // Clearing DBDataSource clears table, column and binding.
                host.SetProperty(tb, "ColumnName", "Item");
                // A null source clears table, column and the persisted binding.
                host.SetProperty(tb, "DBDataSource", null);
                Assert.Null(tb.TableName);
                Assert.Null(tb.ColumnName);
                Assert.Null(tbd.DataBindings["DBDataSource"]);

                // A change of the source's data refreshes the controls bound to it only.
                int calRefreshes = cald.Refreshes, tbRefreshes = tbd.Refreshes;
                // Setting DataSource to its own value still raises a change.
                host.SetProperty(src, "DataSource", src.DataSource);
                Assert.Equal(calRefreshes + 1, cald.Refreshes);
                Assert.Equal(tbRefreshes, tbd.Refreshes);

                // Clearing the source's XML file name drops the table of the controls on it.
                host.SetProperty(src, "XMLFileName", null);
                Assert.Null(cal.TableName);

                // Removing the data source component clears the bindings of every control on it.
                host.SetProperty(tb, "DBDataSource", src);
                host.SetProperty(tb, "TableName", "Customers");
                host.SetProperty(tb, "ColumnName", "Name");
                // Removing the component clears binding, source, table and column on every
                // control, including tb2, which was bound only through its binding.
                host.Remove(src);
                foreach (var d in new[] { tbd, cald, gridd, tb2d })
                    Assert.Null(d.DataBindings["DBDataSource"]);
                foreach (IDBWebDataLink link in new IDBWebDataLink[] { tb, cal, grid, tb2 })
                {
                    Assert.Null(link.DBDataSource);
                    Assert.Null(link.TableName);
                    if (link is IDBWebColumnLink)
                        Assert.Null(((IDBWebColumnLink)link).ColumnName);
                }
            }
        }
    }

    // Rules behind the editors and designers: the column filtering of InitColumnList, the table list, and
    // what a removed or changed component takes from a control.
    [Collection("design time")]
    public class DesignTimeRuleTests
    {
        /// <summary>
        /// xUnit creates a new instance per test, so each test gets its own host, DataSet and
        /// source.
        /// </summary>
        readonly DesignHost host = new DesignHost();
        readonly DataSet ds = new DataSet("Rules");
        readonly DataTable table;
        readonly DBWebDataSource src = new DBWebDataSource();

        /// <summary>
        /// T has one column of each type the filters tell apart; Lookup has a single string column
        /// for the lookup rules.
        /// </summary>
        public DesignTimeRuleTests()
        {
            table = ds.Tables.Add("T");
            table.Columns.Add("Id", typeof(int));
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Memo", typeof(char[]));
            table.Columns.Add("Photo", typeof(byte[]));
            table.Columns.Add("Born", typeof(DateTime));
            table.Columns.Add("Ok", typeof(bool));
            table.Columns.Add("Span", typeof(TimeSpan));
            table.Columns.Add("Any", typeof(object));
            table.Columns.Add("Price", typeof(double));
            table.Columns.Add("Initial", typeof(char));
            ds.Tables.Add("Lookup").Columns.Add("Code", typeof(string));
            // Set directly, without XMLFileName, so the source serves this in-memory DataSet.
            src.DataSource = ds;
            host.Add(src, "Source");
        }

        /// <summary>
        /// Builds a ColumnListBox over dbObject with full type-name strings to exclude and limit; a
        /// null agg means it is not an aggregate control.
        /// </summary>
        ColumnListBox List(object dbObject, string[] exclude, string[] limit, string old, out bool ok, AggType? agg = null)
        {
            var box = new ColumnListBox(host, src, dbObject, old);
            box.ExcludeList.AddRange(exclude);
            box.LimitType.AddRange(limit);
            box.IsAggregateControl = agg.HasValue;
            // GetValueOrDefault gives AggType's default value when agg is null, and
            // IsAggregateControl is then false.
            box.AggregateType = agg.GetValueOrDefault();
            ok = box.InitList(old);
            return box;
        }

        string[] Names(object dbObject, string[] exclude, string[] limit, AggType? agg = null)
        {
            bool ok;
            var box = List(dbObject, exclude, limit, null, out ok, agg);
            // InitList's result must agree with whether any item was listed.
            Assert.Equal(box.Items.Count > 0, ok);
            return box.Items.Cast<object>().Select(o => o.ToString()).ToArray();
        }

        static readonly string[] None = new string[0];
        /// <summary>
        /// Written as DataColumn.DataType full names, the form the exclude and limit lists use.
        /// </summary>
        static readonly string[] Excluded = { "System.Byte[]", "System.Char[]", "System.TimeSpan", "System.Object" };

        [Fact]
        public void DesignTimeColumnFiltering_ExclusionsLimitsOldValueAndNoFit()
        {
            // Excluding the four types leaves the rest in schema order, with char included.
            Assert.Equal(new[] { "Id", "Name", "Born", "Ok", "Price", "Initial" }, Names(table, Excluded, None));
            Assert.Equal(new[] { "Born" }, Names(table, Excluded, new[] { "System.DateTime" }));
            Assert.Equal(new[] { "Name", "Ok" }, Names(table, None, new[] { "System.Boolean", "System.String" }));
            Assert.Equal(new[] { "Name", "Photo" }, Names(table, None, new[] { "System.Byte[]", "System.String" }));
            Assert.Equal(new[] { "Name", "Memo" }, Names(new DataView(table), None, new[] { "System.Char[]", "System.String" }));
            // An excluded type stays out even when the limit list names it.
            Assert.Equal(new[] { "Name" }, Names(table, Excluded, new[] { "System.Byte[]", "System.String" }));

            bool ok;
            var box = List(table, None, new[] { "System.Boolean", "System.String" }, "Ok", out ok);
            // Ok is second of the two listed columns, Name and Ok, so its index is 1 in the
            // filtered list, not its column position 5.
            Assert.Equal(1, box.OldConnectionIndex);
            Assert.Equal(1, box.GetSelectedConnectionIndex());
            box = List(table, Excluded, None, "Photo", out ok);
            // Photo is filtered out, so the old value has no position and the index is -1.
            Assert.Equal(-1, box.OldConnectionIndex);
            Assert.Equal(-1, box.GetSelectedConnectionIndex());

            // No fitting column, or no table: false and no items.
            Assert.Empty(Names(table, None, new[] { "System.Guid" }));
            Assert.Empty(Names(table, Excluded, new[] { "System.Byte[]" }));
            // A null table gives false.
            List(null, None, None, null, out ok);
            Assert.False(ok);
        }

        [Fact]
        public void DesignTimeColumnFiltering_AggregateTypes()
        {
            // Sum and average keep only numeric columns, int and double here.
            Assert.Equal(new[] { "Id", "Price" }, Names(table, None, None, AggType.aggSum));
            Assert.Equal(new[] { "Id", "Price" }, Names(table, None, None, AggType.aggAvg));
            // Max and min add string, DateTime and char to the numbers; bool, char array, binary,
            // TimeSpan and object stay out.
            Assert.Equal(new[] { "Id", "Name", "Born", "Price", "Initial" }, Names(table, None, None, AggType.aggMax));
            Assert.Equal(new[] { "Id", "Name", "Born", "Price", "Initial" }, Names(table, None, None, AggType.aggMin));
            // Count keeps every column.
            Assert.Equal(table.Columns.Count, Names(table, None, None, AggType.aggCount).Length);
            // Lookup has only a string column, so a sum lists nothing.
            Assert.Empty(Names(ds.Tables["Lookup"], None, None, AggType.aggSum));

            // Through the column editor: an aggregate control's type steers the list.
            var agg = new DBWebAggregateControl { ID = "Agg1" };
            host.Add(agg, "Agg1");
            ((IDBWebDataLink)agg).DBDataSource = src;
            ((IDBWebDataLink)agg).TableName = "T";
            // The control's AggregateType decides which filter the column editor applies.
            agg.AggregateType = AggType.aggMax;
            Assert.Equal("Born", host.Edit(agg, "ColumnName", "Born"));
            Assert.Equal(new[] { "Id", "Name", "Born", "Price", "Initial" }, host.ShownItems);
        }

        [Fact]
        public void DesignTimeTablesAndBindingRules()
        {
            var tables = new System.Windows.Forms.ListBox();
            int old = 0;
            ((IDBDataSourceDesign)src).InitDataMemberList(null, tables, "Missing", ref old);
            Assert.Equal(new object[] { "T", "Lookup" }, tables.Items.Cast<object>().ToArray());
            Assert.Equal(-1, old);
            tables = new System.Windows.Forms.ListBox();
            ((IDBDataSourceDesign)src).InitDataMemberList(null, tables, "Lookup", ref old);
            Assert.Equal(1, old);
            Assert.Equal(1, tables.SelectedIndex);

            // With a null Page, tables are found by name alone.
            Assert.Same(table, src.CheckExpression(null, "T"));
            Assert.Null(src.CheckExpression(null, "Nope"));
            // A DataView counts as a table for the column check.
            Assert.True(src.CheckColumnName(null, new DataView(table), "Born"));
            Assert.False(src.CheckColumnName(null, table, "Nope"));

            var ddl = new DBWebDropDownList { ID = "List1" };
            host.Add(ddl, "List1");
            var link = (IDBWebLookupColumnLink)ddl;
            link.DBDataSource = src;
            link.TableName = "T";
            link.ColumnName = "Name";
            link.LookupTableName = "Lookup";
            link.DataTextField = "Code";
            // Raises a removal for one component and returns the binding scope it clears.
            Func<object, eRemoveBindingType> removed = c => src.UpdateControlForRemoved(link, new ComponentEventArgs((System.ComponentModel.IComponent)c));
            Assert.Equal(eRemoveBindingType.erbtAll, removed(src));
            // The source's own DataSet clears as much as the source itself does.
            Assert.Equal(eRemoveBindingType.erbtAll, removed(ds));
            Assert.Equal(eRemoveBindingType.erbtTablesAndColumns, removed(table));
            Assert.Equal(eRemoveBindingType.erbtColumnsOnly, removed(table.Columns["Name"]));
            // Born is in the bound table but is not the bound column, so nothing is removed.
            Assert.Equal(eRemoveBindingType.erbtNoRemovalTypeApplied, removed(table.Columns["Born"]));
            Assert.Equal(eRemoveBindingType.erbtLookupColumnsOnly, removed(ds.Tables["Lookup"]));
            // Both the lookup table and a lookup column clear only the lookup bindings.
            Assert.Equal(eRemoveBindingType.erbtLookupColumnsOnly, removed(ds.Tables["Lookup"].Columns["Code"]));
            // A DataSet outside the source clears nothing.
            Assert.Equal(eRemoveBindingType.erbtNoRemovalTypeApplied, removed(new DataSet()));

            // A change of the source's data refreshes; a table no longer there is cleared.
            var xmlFile = System.ComponentModel.TypeDescriptor.GetProperties(src)["XMLFileName"];
            var dataSource = System.ComponentModel.TypeDescriptor.GetProperties(src)["DataSource"];
            // A change to the control itself needs no refresh, and neither does an AutoRefresh
            // change on the source.
            Assert.False(src.UpdateParentControl(link, new ComponentChangedEventArgs(ddl, null, null, null)));
            Assert.False(src.UpdateParentControl(link, new ComponentChangedEventArgs(src, System.ComponentModel.TypeDescriptor.GetProperties(src)["AutoRefresh"], false, true)));
            // A change of the XML file name and a change to a table of the data both call for a
            // refresh.
            Assert.True(src.UpdateParentControl(link, new ComponentChangedEventArgs(src, xmlFile, null, "x.xml")));
            Assert.True(src.UpdateParentControl(link, new ComponentChangedEventArgs(table, null, null, null)));
            // T is still in the data, so the table name stays.
            Assert.Equal("T", link.TableName);
            // The new empty DataSet has no T, so the change refreshes and clears both table and
            // column.
            src.DataSource = new DataSet();
            Assert.True(src.UpdateParentControl(link, new ComponentChangedEventArgs(src, dataSource, ds, src.DataSource)));
            Assert.Null(link.TableName);
            Assert.Null(link.ColumnName);
        }
    }
}
