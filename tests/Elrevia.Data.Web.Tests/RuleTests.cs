using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using Xunit;

namespace Elrevia.Data.Web.Tests
{
    // Rules that navigation, editing, insert/delete, the grid and master/detail rest on, driven
    // in-process through the data source's interfaces as the controls call them.
    public class RuleTests
    {
        // Buttons are read in a fixed order, the first match wins; Cancel comes before all.
        [Fact]
        public void ClientActionsFollowTheirOrderAndStopAtTheEnds()
        {
            var u = new User();
            u.Post("Customers:Prev");
            Assert.Equal(0, u.Row("Customers"));                      // Prev on row 0 stays there
            u.Post("Customers:Prev", "Customers:Next");
            Assert.Equal(1, u.Row("Customers"));                      // Next is read before Prev
            u.Post("Customers:Last");
            u.Post("Customers:Next");
            Assert.Equal(2, u.Row("Customers"));                      // Next on the last row stays there
            u.Post("Customers:First");
            u.Post("Customers:Next", "Customers:_CancelChange", "NameBox=Zed", "DBWid_NameBox=Customers:Name");
            Assert.Equal(0, u.Row("Customers"));                      // Cancel beats the navigation...
            Assert.Equal("Alice Archer", u.Value("Customers", "Name"));  // ...and drops the posted value
            Assert.False(u.Source.HasDelta(u.Page, "Customers"));
            u.Page.Session["_DBWebCancelAll"] = true;                 // a registered Cancel button
            u.Post("Customers:Next");
            Assert.Equal(0, u.Row("Customers"));
        }

        // With noMasterDelete (the default) a master row with detail rows is kept; the other options let it go.
        [Fact]
        public void DeleteOnAnEmptyTableOrAMasterWithDetailsAndInsertIntoASortedViewAreCancelled()
        {
            var u = new User();
            u.Post("Customers:Delete");                               // Alice has orders
            u.Post("Customers:_DeleteRow=0");
            Assert.False(u.Source.HasDelta(u.Page, "Customers"));
            u.Post("Customers:Last");                                 // Carla: no orders
            Assert.Equal(0, u.Count("Orders"));
            Assert.Equal(-1, u.Row("Orders"));
            u.Post("Orders:Delete");
            u.Post("Orders:_DeleteRow=0");
            Assert.False(u.Source.HasDelta(u.Page, "Orders"));
            Assert.Equal(-1, u.Row("Orders"));
            Assert.Empty(u.Source.GetErrors(u.Page));

            var cascade = new User();
            cascade.Setup = ds => ds.CascadingDeletes = CascadingDeleteOption.serverCascadeDelete;
            cascade.Post("Customers:Delete");
            Assert.Equal("Bruno Baker", cascade.Value("Customers", "Name"));

            var sorted = new User(() => new DataView(User.Data().Tables["Customers"], "", "Name DESC", DataViewRowState.CurrentRows));
            Assert.Equal("Carla Cook", sorted.Value("Customers", "Name"));
            sorted.Post("Customers:Insert");
            Assert.Equal(3, sorted.Count("Customers"));
            Assert.False(sorted.Source.HasDelta(sorted.Page, "Customers"));
        }

        // A deleted row stays in the table and the row count; the display row, the shown table and
        // the grid's visible-row posts (_SetCurrentRow, _DeleteRow) step over it.
        [Fact]
        public void DeletedRowsAreSkippedByDisplayRowsAndGridRows()
        {
            var u = new User();
            u.Post("Orders:Next");
            u.Post("Orders:Delete");                                  // Chair, physical row 1
            Assert.Equal(0, u.Row("Orders"));                         // back to the previous live row
            Assert.Equal(4, u.Count("Orders"));
            Assert.Equal(new[] { "Lamp", "Desk", "Shelf" }, u.Shown("Orders", "Item"));
            u.Post("Orders:Next");
            Assert.Equal(2, u.Row("Orders"));
            Assert.Equal(1, u.Display("Orders"));
            Assert.Equal("Desk", u.Value("Orders", "Item"));
            u.Post("Orders:_SetCurrentRow=2");                        // grid row 2 is Shelf
            Assert.Equal(3, u.Row("Orders"));
            Assert.Equal(2, u.Display("Orders"));
            u.Post("Orders:_DeleteRow=1");                            // grid row 1 is Desk
            Assert.Equal(new[] { "Lamp", "Shelf" }, u.Shown("Orders", "Item"));
            Assert.Equal("Shelf", u.Value("Orders", "Item"));
            Assert.Equal(1, u.Display("Orders"));
        }

        // Insert adds a row at the end (count + 1, current row = old count); the next post fills it.
        [Fact]
        public void InsertedRowsAreCountedAndFilledByTheNextPost()
        {
            var u = new User();
            u.Post("Customers:Insert");
            Assert.Equal(4, u.Count("Customers"));
            Assert.Equal(3, u.Row("Customers"));
            Assert.Null(u.Value("Customers", "Name"));
            Assert.Equal(0, u.Count("Orders"));
            u.Post("Customers:First", "NameBox=Dora Dean", "DBWid_NameBox=Customers:Name");
            u.Post("Customers:Last");
            Assert.Equal("Dora Dean", u.Value("Customers", "Name"));
            u.Post("Customers:Delete");
            u.Post("Customers:Last");
            Assert.Equal("Carla Cook", u.Value("Customers", "Name"));
            Assert.Equal(4, u.Count("Customers"));

            u.Post("Customers:First");
            u.Post("Customers:Next");                                 // Bruno
            u.Post("Orders:Insert");
            Assert.Equal(3, u.Count("Orders"));
            Assert.Equal(2, u.Row("Orders"));
            Assert.Equal(2, u.Value("Orders", "CustomerID"));         // the master's key
            u.Post("Orders:First", "IdBox=203", "DBWid_IdBox=Orders:OrderID", "ItemBox=Vase", "DBWid_ItemBox=Orders:Item");
            u.Post("Customers:Prev");
            Assert.DoesNotContain("Vase", u.Shown("Orders", "Item"));
            u.Post("Customers:Next");
            Assert.Equal(new[] { "Rug", "Mirror", "Vase" }, u.Shown("Orders", "Item"));
            Assert.Equal(new[] { "201", "202", "203" }, u.Shown("Orders", "OrderID"));
        }

        // Undoing the key of a new row, entered after its insert, reopens insert mode.
        [Fact]
        public void UndoOfTheKeyOfANewRowReopensInsertMode()
        {
            var u = new User();
            u.Post("Customers:Next");
            u.Post("Orders:Insert");
            u.Post("IdBox=203", "DBWid_IdBox=Orders:OrderID");
            Assert.Null(u.Page.Session["Orders_InsertingRow"]);
            u.Post("Orders:Undo");
            Assert.Equal(InsertState.InsertStart, u.Page.Session["Orders_InsertingRow"]);
        }

        // Extender entries without a button (made by the designer's serializer) or without a data
        // source are passed over; the string indexer finds an entry by its table.
        [Fact]
        public void ExtenderSkipsEntriesWithoutButtonOrSourceAndFindsThemByTable()
        {
            var ext = new DBWebNavigationExtender();
            ext.NavObjects.Add(new DBWebNavObject());
            var next = new System.Web.UI.WebControls.Button { ID = "NextButton" };
            ext.SetDataSourceAction(next, DataSetAction.MoveNext);
            ext.SetTableName(next, "Customers");
            Assert.Equal("Customers", ext.GetTableName(next));
            ((System.ComponentModel.ISupportInitialize)ext).EndInit();
            Assert.Same(next, ext.NavObjects["customers"].Button);
        }

        // A column's value is shown as text by the label and by a text column's maximum; a check
        // box is checked only by a whole true word.
        [Fact]
        public void ValuesShowAsTextAndOnlyATrueWordChecksABox()
        {
            var u = new User(() =>
            {
                var ds = User.Data();
                var items = ds.Tables["Orders"].Rows;
                items[0]["Item"] = "Zoe & Jo <3";
                items[1]["Item"] = "";
                items[2]["Item"] = "Yes";
                ds.AcceptChanges();
                return ds;
            });
            Assert.Equal("Zoe &amp; Jo &lt;3", Bind(u, new DBWebLabel(), "Item").Text);
            Assert.Equal("Zoe &amp; Jo &lt;3", Bind(u, new DBWebAggregateControl { AggregateType = AggType.aggMax }, "Item").Text);
            Assert.False(Bind(u, new DBWebCheckBox(), "Item").Checked);
            u.Post("Orders:Next");
            Assert.False(Bind(u, new DBWebCheckBox(), "Item").Checked);
            u.Post("Orders:Next");
            Assert.True(Bind(u, new DBWebCheckBox(), "Item").Checked);
        }

        // A control bound to an Orders column of the user's current request, as its DataBind shows it.
        static T Bind<T>(User u, T control, string column) where T : System.Web.UI.WebControls.WebControl, IDBWebColumnLink
        {
            control.ID = column + "Control";
            control.Page = u.Page;
            control.DBDataSource = u.Source;
            control.TableName = "Orders";
            control.ColumnName = column;
            control.DataBind();
            return control;
        }

        // A master row's delete key (RegularizeParentRows) also holds the detail table's current row;
        // once Orders' row differs (-1 under Carla, 0 under Bruno) IsRowDeleted must still see the
        // deleted customer, so that Last / Next do not reach it again.
        [Fact]
        public void DeletedLastCustomerIsNotReachedAgain()
        {
            var u = new User();
            u.Post("Customers:Last");
            u.Post("Customers:Delete");
            Assert.Equal("Bruno Baker", u.Value("Customers", "Name"));
            u.Post("Customers:Last");
            Assert.Equal("Bruno Baker", u.Value("Customers", "Name"));
        }

        // Prev clamps to row 0; ResetCurrentRow then searches from a deleted row 0 and must not wrap
        // to the last row.
        [Fact]
        public void PrevOnTheFirstLiveRowStaysThere()
        {
            var u = new User();
            u.Post("Orders:Delete");                                  // Lamp
            Assert.Equal("Chair", u.Value("Orders", "Item"));
            u.Post("Orders:Prev");
            Assert.Equal("Chair", u.Value("Orders", "Item"));
        }

        // A table of no data set is shown, moved through and edited as one of a data set.
        [Fact]
        public void ATableOfNoDataSetIsASource()
        {
            var u = new User(() => User.Data().Tables["Customers"].Copy());
            Assert.Equal("Alice Archer", u.Value("Customers", "Name"));
            u.Post("Customers:Next", "NameBox=Alf", "DBWid_NameBox=Customers:Name");
            Assert.Equal("Bruno Baker", u.Value("Customers", "Name"));
            u.Post("Customers:Prev");
            Assert.Equal("Alf", u.Value("Customers", "Name"));
        }

        // The detail table is the current master row's children; its count and row follow the master.
        [Fact]
        public void DetailViewIsTheCurrentMastersChildren()
        {
            var u = new User();
            var ds = u.Source;
            Assert.Equal("CustomerOrders", ds.GetRelation(u.Page, "Customers", "").RelationName);
            Assert.Equal("CustomerOrders", ds.GetRelation(u.Page, "", "Orders").RelationName);
            Assert.Null(ds.GetRelation(u.Page, "", "Customers"));
            Assert.True(ds.IsDetailTable("Orders"));
            Assert.False(ds.IsDetailTable("Customers"));
            Assert.Equal("Customers", ds.FirstParent("Orders"));
            Assert.Null(ds.FirstParent("Customers"));
            Assert.Equal("Customers", ds.ParentTableNameForChildTable("Orders"));
            Assert.Null(ds.ParentTableNameForChildTable("Customers"));

            Assert.Equal(3, u.Count("Customers"));
            Assert.Equal(4, u.Count("Orders"));
            Assert.Equal(new[] { "1", "1", "1", "1" }, u.Shown("Orders", "CustomerID"));
            u.Post("Orders:Last");
            u.Post("Customers:Next");
            Assert.Equal(new[] { "201", "202" }, u.Shown("Orders", "OrderID"));
            Assert.Equal(2, u.Count("Orders"));
            Assert.Equal(0, u.Row("Orders"));                         // a new master row starts at its first child
            Assert.Equal(1, u.Source.GetParentRow(u.Page, "Orders"));
            Assert.Equal(1, u.Source.GetFirstParentRow(u.Page, "Orders"));
            Assert.Equal(-1, u.Source.GetParentRow(u.Page, "Customers"));
            u.Post("Customers:Next");
            Assert.Empty(u.Shown("Orders", "OrderID"));
            Assert.Equal(-1, u.Row("Orders"));
            Assert.Equal(-1, u.Count("Nowhere"));
        }
    }

    // Rules that aggregates, apply and errors rest on.
    public class AggregateAndErrorRuleTests
    {
        const string Amount = "DBWid_AmountBox=Orders:Amount";

        object Agg(User u, AggType type, bool ignoreNulls)
        {
            return u.Source.GetAggregateValue(u.Page, "Orders", "Amount", type, ignoreNulls);
        }

        [Fact]
        public void EachAggregateTypeWithAndWithoutNulls()
        {
            var u = new User();
            Assert.Equal(385.5, Agg(u, AggType.aggSum, true));
            Assert.Equal(96.375, Agg(u, AggType.aggAvg, true));
            Assert.Equal(4, Agg(u, AggType.aggCount, true));
            Assert.Equal(40.0, Agg(u, AggType.aggMin, true));
            Assert.Equal(210.0, Agg(u, AggType.aggMax, true));

            u = new User(() => { var ds = User.Data(); ds.Tables["Orders"].Rows[3]["Amount"] = DBNull.Value; return ds; });
            Assert.Equal(325.5, Agg(u, AggType.aggSum, false));
            Assert.Equal(3, Agg(u, AggType.aggCount, true));
            Assert.Equal(4, Agg(u, AggType.aggCount, false));
            Assert.Equal(325.5 / 3, Agg(u, AggType.aggAvg, true));
            Assert.Equal(325.5 / 4, Agg(u, AggType.aggAvg, false));
            Assert.Equal(210.0, Agg(u, AggType.aggMax, true));
            Assert.Equal(40.0, Agg(u, AggType.aggMin, true));             // the empty amount comes last
        }

        // The rows after a deleted one are still counted.
        [Fact]
        public void AggregatesLeaveOutOnlyTheDeletedRows()
        {
            var u = new User();
            u.Post("Orders:_DeleteRow=0");                              // Lamp
            Assert.Equal(345.5, Agg(u, AggType.aggSum, true));
            Assert.Equal(60.0, Agg(u, AggType.aggMin, true));
            u.Post("Orders:_DeleteRow=0");                              // Chair
            Assert.Equal(270.0, Agg(u, AggType.aggSum, true));
            Assert.Equal(2, Agg(u, AggType.aggCount, true));
            Assert.Equal(60.0, Agg(u, AggType.aggMin, true));
            Assert.Equal(210.0, Agg(u, AggType.aggMax, true));
        }

        // ApplyToServer and auto-apply hand the data set with the session's changes to the page's
        // handler; it then becomes the source and the changes are gone from the session.
        [Fact]
        public void ApplyHandsTheChangesToTheHandlerAndMakesThemTheSource()
        {
            var u = new User();
            DataSet applied = null;
            u.Setup = ds => ds.OnApplyChanges += (sender, e) => applied = e.DataSet.GetChanges();
            u.Post("Orders:Delete");                                    // Lamp
            u.Post("Customers:ApplyToServer", "DBWid_NameBox=Customers:Name", "NameBox=Alicia");
            Assert.Equal("Alicia", applied.Tables["Customers"].Rows.Cast<DataRow>().Single()["Name"]);
            var deleted = applied.Tables["Orders"].Rows.Cast<DataRow>().Single();
            Assert.Equal(DataRowState.Deleted, deleted.RowState);
            Assert.Equal("Lamp", deleted["Item", DataRowVersion.Original]);
            Assert.False(u.Source.HasDelta(u.Page, ""));
            u.Post();
            Assert.Equal("Alicia", u.Value("Customers", "Name"));
            Assert.Equal(3, u.Count("Orders"));
            Assert.Equal(new[] { "Chair", "Desk", "Shelf" }, u.Shown("Orders", "Item"));

            var auto = new User();
            applied = null;
            auto.Setup = ds => ds.OnAutoApplyChanges += (sender, e) => applied = e.DataSet.GetChanges();
            auto.Post("DBWid_NameBox=Customers:Name", "NameBox=Alf");
            Assert.Equal("Alf", applied.Tables["Customers"].Rows[0]["Name"]);
            Assert.False(auto.Source.HasDelta(auto.Page, ""));
        }

        // A pending order without its OrderID: the grid and the aggregates still show it, and an
        // apply that breaks the schema is an error naming the column; the changes stay.
        [Fact]
        public void PendingRowWithoutItsKeyIsShownAndItsApplyIsAnError()
        {
            var u = new User();
            bool applied = false;
            u.Setup = ds => ds.OnApplyChanges += (sender, e) => applied = true;
            u.Post("Customers:Next");
            u.Post("Orders:Insert");
            u.Post("Orders:First", "ItemBox=Vase", "DBWid_ItemBox=Orders:Item", Amount, "AmountBox=12.5");
            u.Post("Orders:_DeleteRow=1");                              // Mirror
            Assert.Equal(new[] { "Rug", "Vase" }, u.Shown("Orders", "Item"));
            Assert.Equal(132.5, Agg(u, AggType.aggSum, true));
            u.Post("Orders:ApplyToServer");
            Assert.False(applied);
            Assert.Contains("Error in column OrderID, Orders", u.Source.GetErrors(u.Page).Cast<string>());
            Assert.True(u.Source.HasDelta(u.Page, "Orders"));
            u.Post("Customers:Prev");
            u.Post("Customers:Next");
            Assert.Equal(new[] { "Rug", "Vase" }, u.Shown("Orders", "Item"));
        }

        [Fact]
        public void UnfitColumnTypesAreRefusedForSumAndAverage()
        {
            var orders = User.Data().Tables["Orders"];
            Assert.False(ClassUtils.CheckColumnTypeForAggregate(orders.Columns["Item"], AggType.aggSum));
            Assert.False(ClassUtils.CheckColumnTypeForAggregate(orders.Columns["Item"], AggType.aggAvg));
            Assert.True(ClassUtils.CheckColumnTypeForAggregate(orders.Columns["Item"], AggType.aggMax));
            Assert.True(ClassUtils.CheckColumnTypeForAggregate(orders.Columns["Item"], AggType.aggCount));
            Assert.True(ClassUtils.CheckColumnTypeForAggregate(orders.Columns["Amount"], AggType.aggSum));
        }

        [Fact]
        public void BadValuesAreErrorsThatTheEventSeesOnce()
        {
            var u = new User();
            u.Post(Amount, "AmountBox=abc");
            Assert.Equal(40.0, u.Value("Orders", "Amount"));            // the row keeps its value
            Assert.Equal(new[] { "Input string was not in a correct format." }, u.Source.GetErrors(u.Page).ToArray());
            Assert.Equal("", u.Source.GetWarningHtml(u.Page, "Orders"));

            u.Post(Amount, "AmountBox=x", "DBWid_ItemBox=Orders:Item", "ItemBox=Vase", "DBWid_Item2=Orders:Item", "Item2=Jar");
            Assert.Single(u.Source.GetWarnings(u.Page));                // the column posted twice
            Assert.Equal("Vase", u.Value("Orders", "Item"));            // the first posted value is used
            ArrayList seen = null;
            u.Source.OnError += (sender, e) => seen = e.Errors;
            ((IPageStateManager)u.Source).DoOnError(u.Page);
            Assert.Single(seen);
            Assert.Empty(u.Source.GetErrors(u.Page));
        }
    }

    // One user's session across simulated requests. Each request gets a fresh Page and
    // DBWebDataSource over the same session, as the host gives; after the post is handled the
    // row info that DBWebDataLink.WriteRowInfo writes for each bound table is written.
    // Page's constructor reads web.config, which fails outside an ASP.NET host under Mono, so
    // the page is made without running it: Page.Session then reads HttpContext.Current.
    public class User
    {
        public static readonly string[] BoundTables = { "Customers", "Orders" };
        readonly HttpSessionStateContainer session = new HttpSessionStateContainer("rule-test", new SessionStateItemCollection(),
            new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false);
        public Page Page { get; private set; }
        public DBWebDataSource Source { get; private set; }

        readonly Func<object> source;

        // What the page's code does to each request's data source (event handlers).
        public Action<DBWebDataSource> Setup;

        public User(Func<object> source = null) { this.source = source ?? Data; Post(null); }

        // fields: "name=value", or "name" for a button (posted as "true").
        public void Post(params string[] fields)
        {
            var ctx = new HttpContext(new HttpRequest("Default.aspx", "http://localhost/Default.aspx", ""), new HttpResponse(new StringWriter()));
            SessionStateUtility.AddHttpSessionStateToContext(ctx, session);
            HttpContext.Current = ctx;
            Page = (Page)FormatterServices.GetUninitializedObject(typeof(Page));
            Source = new DBWebDataSource { DataSource = source() };
            if (Setup != null) Setup(Source);
            if (fields != null)
            {
                var post = new NameValueCollection();
                foreach (var f in fields) { int i = f.IndexOf('='); post.Add(i < 0 ? f : f.Substring(0, i), i < 0 ? "true" : f.Substring(i + 1)); }
                ((IPageStateManager)Source).SetChangedValues(Page, post, null);
            }
            foreach (var t in BoundTables) WriteRowInfo(t);
        }

        void WriteRowInfo(string t)
        {
            var s = Page.Session;
            s[t + "ParentRow"] = Convert.ToString(Source.GetParentRow(Page, t));
            s[t + "FirstParentRow"] = Convert.ToString(Source.GetFirstParentRow(Page, t));
            s[t + "RowIndex"] = Convert.ToString(Source.GetCurrentRow(Page, t));
            s[t + "RowCount"] = Convert.ToString(Source.GetRowCount(Page, t));
            s[t + "LastRow"] = "-1";
            s.Remove("_DBWebCancelAll");
        }

        public int Row(string t) => Source.GetCurrentRow(Page, t);
        public int Count(string t) => Source.GetRowCount(Page, t);
        public int Display(string t) => Source.GetDisplayRow(Page, t);
        public object Value(string t, string c) => Source.GetColumnValue(Page, t, c);
        public string[] Keys() => Page.Session.Keys.Cast<string>().ToArray();
        // What the grid shows: the display table's values of a column.
        public string[] Shown(string t, string c)
        {
            var o = Source.GetTableOrView(Page, t);
            var v = o as DataView ?? ((DataTable)o).DefaultView;
            return v.Cast<DataRowView>().Select(r => Convert.ToString(r[c])).ToArray();
        }

        // Customers.xml's customers and orders, with its relation.
        public static DataSet Data()
        {
            var ds = new DataSet("CustomerData");
            var c = ds.Tables.Add("Customers");
            c.Columns.Add("CustomerID", typeof(int));
            c.Columns.Add("Name", typeof(string));
            c.PrimaryKey = new[] { c.Columns[0] };
            var o = ds.Tables.Add("Orders");
            o.Columns.Add("OrderID", typeof(int));
            o.Columns.Add("CustomerID", typeof(int));
            o.Columns.Add("Item", typeof(string));
            o.Columns.Add("Amount", typeof(double));
            o.PrimaryKey = new[] { o.Columns[0] };
            ds.Relations.Add("CustomerOrders", c.Columns["CustomerID"], o.Columns["CustomerID"]);
            c.Rows.Add(1, "Alice Archer"); c.Rows.Add(2, "Bruno Baker"); c.Rows.Add(3, "Carla Cook");
            o.Rows.Add(101, 1, "Lamp", 40); o.Rows.Add(102, 1, "Chair", 75.5); o.Rows.Add(103, 1, "Desk", 210); o.Rows.Add(104, 1, "Shelf", 60);
            o.Rows.Add(201, 2, "Rug", 120); o.Rows.Add(202, 2, "Mirror", 35);
            ds.AcceptChanges();
            return ds;
        }
    }
}
