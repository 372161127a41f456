namespace Elrevia.Data.Web {
	using System;
	using System.Data;
	using System.Drawing;
	using System.Drawing.Design;
	using System.ComponentModel;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.Design;
	using System.Collections.Specialized;

	// ..............................................................................................
	//
	// DBWebGrid
	//
	// Specialize the VS.NET supplied DataGrid to support connectivity to Elrevia.Data.Web.DBWebDataSource
	// objects.
	//
	// ..............................................................................................
	/// <summary>
	/// <para copy="/doc/Elrevia.Data.Web.DBWebGrid.class.overview.xml"/>
	/// </summary>
	[ToolboxData("<{0}:DBWebGrid runat=server></{0}:DBWebGrid>"),
	ToolboxBitmap(typeof(DBWebGrid), "Elrevia.Data.Web.DBWebGrid.bmp"),
	Designer("Elrevia.Data.Web.DBWebGridDesigner")]
	public class DBWebGrid : DataGrid, IDBWebDataLink, IPostBackDataHandler
	{
		private DataGrid FDataGrid;
		private DataTable dt;
		private DBWebDataLink FDataLink;
		private IDBWebDataLink IDataLink;
		private bool FReadOnly;
		private bool FHandlePagingEvents;
		private bool FHandleColumnEvents;
		private bool FInternalSet;

		// .......................................................................................
		//
		// Constructor
		//
		// .......................................................................................
		/// <summary>
		/// <para copy="/doc/Elrevia.Data.Web.DBWebGrid.constructor.overview.xml"/>
		/// </summary>
		public DBWebGrid()
			: base()
		{
			FDataGrid = new DataGrid();
			FDataGrid.Width = Unit.Pixel(300);
			dt = new DataTable();
			string colName1 = BdwResources.GetString("defaultColumnName1");
			string colName2 = BdwResources.GetString("defaultColumnName2");
			dt.Columns.Add(colName1, Type.GetType("System.String"));
			dt.Columns.Add(colName2, Type.GetType("System.String"));
			FDataGrid.DataSource = dt;
			FDataLink = new DBWebDataLink(this);
			IDataLink = FDataLink;
			FInternalSet = false;

			FHandleColumnEvents = true;
			FHandlePagingEvents = true;

			// Paging is on by default, which matches the DefaultValue(true) on the AllowPaging
			// override.
			this.AllowPaging = true;
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			// Registration makes LoadPostData run on every postback, even when no posted field
			// matches this control.
			if (this.Page != null)
				this.Page.RegisterRequiresPostBack(this);
		}

		// .......................................................................................
		//
		// OnPreRender
		//
		// .......................................................................................
		/// <summary>
		/// <para copy="/doc/Elrevia.Data.Web.DBWebGrid.OnPreRender.overview.xml"/>
		/// </summary>
		protected override void OnPreRender(EventArgs args)
		{
			base.OnPreRender(args);
			// A request carrying this query value is left before any hidden field, session key or
			// rebind is written.
			string imgID = this.Page.Request.QueryString["elreviaimageid"];
			if (imgID != null)
				return;

			// This hidden field maps the table name to this grid's ID, so a posted key of the form
			// prefix:ID lets the data link pick out this grid.
			this.Page.RegisterHiddenField(
				"DBWebDataGrid:" + this.IDataLink.TableName, this.ID);

			// if we have BoundColumns, we need to cache the autogenerate columns setting
			// and switch to false
			if (this.AutoGenerateColumns)
				this.Page.Session[this.ID + "_AutoGenerateColumns"] = true;
			else
				this.Page.Session[this.ID + "_AutoGenerateColumns"] = false;

			int boundColumnNum = 0;
			int postButtonCount = 0;
			for(int i = 0; i < this.Columns.Count; i++)
			{
				if(this.Columns[i] is BoundColumn)
				{
					if (!((BoundColumn)this.Columns[i]).ReadOnly)
					{
						// Keys are ID plus a running number that counts only editable bound
						// columns, so the numbers stay consecutive when read-only columns sit in
						// between.
						this.Page.Session[this.ID + Convert.ToString(boundColumnNum)] =
							((BoundColumn)this.Columns[i]).DataField;
						boundColumnNum++;
					}
				}
				else
				if(this.Columns[i] is ButtonColumn)
				{
					if (((ButtonColumn)this.Columns[i]).ButtonType == ButtonColumnType.PushButton)
						postButtonCount++;
				}
				else
				if(this.Columns[i] is EditCommandColumn)
				{
					if (((EditCommandColumn)this.Columns[i]).ButtonType == ButtonColumnType.PushButton)
						postButtonCount++;

					// handle save/cancel in edit mode
					if (!ClassUtils.IsDesignTime(this.Page))
					{
						// The edit index saved by the previous DataBind under ID + "_" + TableName
						// is compared with the current one; a match means the row is in edit mode,
						// so its save and cancel buttons are counted as push buttons too.
						object oEI = this.Page.Session[this.ID + "_" + this.TableName];
						if (oEI != null)
						{
							int editItemIndex = Convert.ToInt32(oEI);
							if (editItemIndex == this.EditItemIndex)
								postButtonCount++;
						}
					}
				}
			}

			// if any bound columns,
			// tell data source to throw exception if there are any BoundColumns
			// in the grid
			// bound Columns will override data source properties.
			if (this.AutoGenerateColumns && boundColumnNum > 0)
			{
				this.Page.Session[this.ID + "_InvalidBoundColumns"] = true;
			}

			// if any PushButtonColumns,
			// tell data source to turn off posting if postButtonCount > 0
			if (postButtonCount > 0)
			{
				this.Page.Session[this.ID + "_GridPushButtonCount"] = postButtonCount;
			}
			//<workaround description="The re-databind stops events firing from the PushButtonColumn">
			this.DataBind();
			//</workaround>
		}

		//-----------------------------------------------------------------------
		//
		// IDBWebDataLink properties

		/// <summary>
		/// <para copy="/doc/Elrevia.Data.Web.DBWebGrid.TableName.overview.xml"/>
		/// </summary>
		[DefaultValue(null)]
    [LocalizableDescription("TableName"),
    LocalizableCategory("DBWebControl")]
		[Editor(typeof(TableNamePropEditor), typeof(UITypeEditor))]
		public string TableName
		{
			get { return this.IDataLink.TableName; }
			set{ this.IDataLink.TableName = value; }
		}

		/// <summary>
		/// <para copy="/doc/Elrevia.Data.Web.DBWebGrid.DBDataSource.overview.xml"/>
		/// </summary>
    [LocalizableDescription("DataSource")]
    [LocalizableCategory("DBWebControl")]
		[DefaultValue(null)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public IDBDataSource DBDataSource
		{
			get { return this.IDataLink.DBDataSource; }
			set{ this.IDataLink.DBDataSource = value; }
		}
		//-----------------------------------------------------------------------
		// IDBWebDataLink implementation

		string IDBWebDataLink.TableName
		{
			get { return this.TableName; }
			set { this.TableName = value; }
		}

		IDBDataSource IDBWebDataLink.DBDataSource
		{
			// get
			get {return this.DBDataSource;}
			// set
			set {this.DBDataSource = value;}
		}

		/// <summary>
		/// <para copy="/doc/Elrevia.Data.Web.DBWebGrid.DataSource.overview.xml"/>
		/// </summary>
		[Browsable(false),DesignOnly(true)]
		[DefaultValue(null)]
		[Editor(typeof(NoDataSourceEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public override System.Object DataSource
		{
			get { return base.DataSource; }
			set
			{
				// not a DBWeb datasource so we should ignore
				if(ClassUtils.IsDesignTime(this.Page) || this.FInternalSet)
				{
					base.DataSource = value;
				}
			}
		}

		bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection)
		{
			if (!this.Visible)
				return false;

			// "First" wins over "LastRow" when both are posted. Returning false means
			// RaisePostDataChangedEvent is never requested.
			if (ClassUtils.PostCollectionHasValue(postCollection, this.TableName, "First"))
				this.CurrentPageIndex = 0;
			else if (ClassUtils.PostCollectionHasValue(postCollection, this.TableName, "LastRow"))
				this.CurrentPageIndex = PageCount - 1;

			FDataLink.LoadPostData(postDataKey, postCollection);
			return false;
		}

		void IPostBackDataHandler.RaisePostDataChangedEvent()
		{
		}


		/// <summary>
		/// <para copy="/doc/Elrevia.Data.Web.DBWebGrid.ReadOnly.overview.xml"/>
		/// </summary>
		[DefaultValue(false)]
    [LocalizableDescription("ReadOnly"),
    LocalizableCategory("Behavior")]
		public bool ReadOnly
		{
			get { return this.FReadOnly; }
			set { this.FReadOnly = value; }
		}

		/// <summary>
		/// <para copy="/doc/Elrevia.Data.Web.DBWebGrid.HandlePagingEvents.overview.xml"/>
		/// </summary>
    [LocalizableDescription("HandlePagingEvents"),
    LocalizableCategory("DBWebControl")]
		[DefaultValue(true)]
		public bool HandlePagingEvents
		{
			get { return this.FHandlePagingEvents; }
			set { this.FHandlePagingEvents = value; }
		}

		/// <summary>
		/// <para copy="/doc/Elrevia.Data.Web.DBWebGrid.AllowPaging.overview.xml"/>
		/// </summary>
		[DefaultValue(true)]
    [LocalizableCategory("Paging")]
		public override bool AllowPaging
		{
			get { return base.AllowPaging; }
			set { base.AllowPaging = value; }
		}

		/// <summary>
		/// <para copy="/doc/Elrevia.Data.Web.DBWebGrid.HandlePagingEvents.overview.xml"/>
		/// </summary>
    [LocalizableDescription("HandleColumnEvents"),
    LocalizableCategory("DBWebControl")]
		[DefaultValue(true)]
		public bool HandleColumnEvents
		{
			get { return this.FHandleColumnEvents; }
			set { this.FHandleColumnEvents = value; }
		}

		protected override void OnPageIndexChanged(DataGridPageChangedEventArgs e)
		{
			if (FHandlePagingEvents)
				UpdatePageIndex(e);

			// call base class for event handlers
			base.OnPageIndexChanged(e);
		}

		//
		// Handle RowSelect on DBWebGrid
		//
		protected override void OnItemCommand(DataGridCommandEventArgs e)
		{
			if (FHandleColumnEvents)
			{
				if (e.CommandName == "Select")
				{
					int rowIndex = e.Item.ItemIndex;
					if (this.AllowPaging && this.CurrentPageIndex > 0)
					{
						// Grid item indexes are relative to the page, while the data source
						// expects a row in the whole table. For example, with PageSize 10 on page
						// 2, item 3 becomes row 23.
						rowIndex = rowIndex + (this.PageSize * this.CurrentPageIndex);
					}
					// This only takes effect when a post collection for this data source is
					// already in session; AddToSession does nothing otherwise.
					FDataLink.AddToSession(this.TableName, this.TableName + ":_SetCurrentRow", Convert.ToString(rowIndex));
				}
			}
			base.OnItemCommand(e);
		}

		protected override void OnEditCommand(DataGridCommandEventArgs e)
		{
			if (FHandleColumnEvents)
			{
				int rowIndex = e.Item.ItemIndex;
				if (this.AllowPaging && this.CurrentPageIndex > 0) 
				{
					rowIndex = rowIndex + (this.PageSize * this.CurrentPageIndex);
				}
				FDataLink.AddToSession(this.TableName, this.TableName + ":_SetCurrentRow", Convert.ToString(rowIndex));
			}
			base.OnEditCommand(e);
		}

		protected override void OnCancelCommand(DataGridCommandEventArgs e)
		{
			if (FHandleColumnEvents)
			{
				// The grid's own edit index is not changed here; the data source is told to drop
				// the pending change through the session post collection.
				FDataLink.AddToSession(this.TableName, this.TableName + ":_CancelChange", "true");
			}
			base.OnCancelCommand(e);
		}

		/// <summary>
		/// A bound cell shows its column's value as text, not as markup. Cells of button, link and
		/// template columns hold controls, and "&amp;nbsp;" stands for an empty value.
		/// </summary>
		protected override void OnItemDataBound(DataGridItemEventArgs e)
		{
			if (e.Item.ItemType == ListItemType.Item || e.Item.ItemType == ListItemType.AlternatingItem ||
				e.Item.ItemType == ListItemType.SelectedItem)
			{
				foreach (TableCell cell in e.Item.Cells)
				{
					if (cell.Controls.Count == 0 && cell.Text != "&nbsp;")
						cell.Text = HttpUtility.HtmlEncode(cell.Text);
				}
			}
			base.OnItemDataBound(e);
		}

		protected override void OnDeleteCommand(DataGridCommandEventArgs e)
		{
			// adjust item index for paging, webgrid does not do it
			int rIdx = -1;
			if (FHandleColumnEvents)
			{
				rIdx = e.Item.ItemIndex;
				if (this.AllowPaging && this.CurrentPageIndex > 0) 
				{
					rIdx = rIdx + (this.PageSize * this.CurrentPageIndex);
				}
			    FDataLink.AddToSession(this.TableName, this.TableName + ":_DeleteRow", Convert.ToString(rIdx));
			}
			base.OnDeleteCommand(e);
		}

		public void UpdatePageIndex(DataGridPageChangedEventArgs e)
		{
			int newPage = e.NewPageIndex;
			int curRow = 0;
			// When no row count is in session, one page's worth of rows is assumed, so forward
			// paging caps at PageSize - 1.
			int recordCount = PageSize;

			// get the first row on the current page
			object o = this.Page.Session[this.TableName + "RowIndex"];
			if (o != null)
				curRow = Convert.ToInt32(o);

			// get the number or rows in the dataset
			o = this.Page.Session[this.TableName + "RowCount"];
			if (o != null)
			{
				recordCount = Convert.ToInt32(o);
			}
			// The grid moves one page per step so that curRow tracks the first row of each page.
			// Moving forward, curRow is capped at recordCount - 1, so a jump past the end lands on
			// the last row. Moving back, it never drops below 0.
			while(newPage != CurrentPageIndex)
			{
				if(newPage > CurrentPageIndex) 
				{
					curRow = Math.Min(curRow + PageSize, recordCount - 1);
					CurrentPageIndex = CurrentPageIndex + 1;
				}
				else 
				if(newPage < CurrentPageIndex) 
				{
					curRow = Math.Max(0, curRow - PageSize);
					CurrentPageIndex = CurrentPageIndex - 1;
				}
			}
			// reset rowIndex to first row on the new page.
			FDataLink.AddToSession(this.TableName, this.TableName + ":_SetCurrentRow", Convert.ToString(curRow));
		}

		/// <summary>
		/// This copies this grid's layout, paging and style settings onto the private FDataGrid,
		/// which is rendered only at design time before a table is bound.
		/// </summary>
		private void SetGridProps()
		{
			FDataGrid.AllowCustomPaging = AllowCustomPaging;
			FDataGrid.AllowPaging = AllowPaging;
			FDataGrid.PageSize = PageSize;
			FDataGrid.PagerStyle.Visible = this.Visible;
			FDataGrid.PageSize = PageSize;
			FDataGrid.CellPadding = this.CellPadding;
			FDataGrid.CellSpacing = this.CellSpacing;
			ClassUtils.SetAppearanceProperties(FDataGrid, this);
			ClassUtils.SetBehaviorProperties(FDataGrid, this);
			ClassUtils.SetControlProps(FDataGrid, this);
		}

		// calculate the page containing the current row and also
		// the edit item index within the current page
		// if not paging, simply return the current row in the dataset
		private int CalcEditItemIndex(int currentTableRow, int rowCount)
		{
			// Without paging, the whole table is one page, so the table row is the item index.
			if (!this.AllowPaging)
				return currentTableRow;

			// The page is rebuilt from zero by repeated subtraction. For example, with row 23 and
			// PageSize 10, this ends on page 2 with item 3. If PageSize is 0 or less and the row
			// is 0 or more, the loop never ends. rowCount is not used.
			this.CurrentPageIndex = 0;
			while (currentTableRow >= PageSize)
			{
				currentTableRow = currentTableRow - PageSize;
				this.CurrentPageIndex++;
			}
			return currentTableRow;
		}

		/// <summary>
		/// A table or view with no columns is replaced by the two-column placeholder table. Any
		/// other object type is accepted as it is.
		/// </summary>
		private bool CheckTable(object table)
		{
			if (table is DataTable)
				return (((DataTable)(table)).Columns.Count > 0);
			else if (table is DataView)
				return (((DataView)(table)).Table.Columns.Count > 0);
			else
				return true;
		}

		public override void DataBind()
		{
			try
			{
				base.DataBind();
				if (this.FDataLink.IsDataBound)
				{
					object dbClient = this.IDataLink.DBDataSource.GetDataSource(this.Page);

					// technically not databound without a client...don't set props
					if (dbClient == null)
						return;

					// get the table or view from the data source
					object tableOrView = IDataLink.DBDataSource.GetTableOrView(this.Page, this.IDataLink.TableName);
					// The DataSource setter ignores assignments at run time unless this flag is
					// set, so the flag is raised only around this internal assignment. The finally
					// block clears it even if the assignment throws.
					this.FInternalSet = true;
					try
					{
						if (CheckTable(tableOrView))
						{
							this.DataSource = tableOrView;
						}
						else
						{
							// set the DataSource to the initial table
							this.DataSource = FDataGrid.DataSource;
						}
					}
					finally
					{
						this.FInternalSet = false;
					}

					// get the current row on the serverside
					int newIndex;
					newIndex = IDataLink.DBDataSource.GetDisplayRow(this.Page, this.IDataLink.TableName);

					// get the row count in the dataset
					int rowCount;
					rowCount = IDataLink.DBDataSource.GetRowCount(this.Page, this.IDataLink.TableName);

					// get the corresponding edit item index for the current row and call DataBind
					// again.
					int editItemIndex = CalcEditItemIndex(newIndex, rowCount);
					// The current row is both selected and, when the grid is enabled and editable,
					// put into edit mode. Binding a second time applies these indexes to the
					// items.
					this.SelectedIndex = editItemIndex;
					if (this.Enabled && !this.ReadOnly)
						this.EditItemIndex = editItemIndex;
					else
						this.EditItemIndex = -1;

					base.DataBind();

					// The next OnPreRender reads this key to tell whether the row is still in edit
					// mode.
					if (!ClassUtils.IsDesignTime(this.Page))
						this.Page.Session[this.ID + "_" + TableName] = this.EditItemIndex;
				}
			}
			catch (Exception e)
			{
				// At run time, binding errors are written into the response instead of ending the
				// request. At design time they are raised again with only the message kept.
				if (!ClassUtils.IsDesignTime(this.Page))
				{
					this.Page.Response.Write(ClassUtils.GetInternalError(this.Page, this.IDataLink, e, ID));
				}
				else
				{
					throw new Exception(e.Message);
				}
			}
		}

		// .......................................................................................
		//
		// Render
		//
		// .......................................................................................
		/// <summary>
		/// <para copy="/doc/Elrevia.Data.Web.DBWebGrid.Render.overview.xml"/>
		/// </summary>
		protected override void Render(HtmlTextWriter output)
		{
			if(ClassUtils.IsDesignTime(this.Page) && !this.FDataLink.IsDataBound)
			{
				// load DBWebGrid with a DataTable with 2 dummy column names
				FDataGrid.EditItemIndex = 0;

				FDataGrid.DataSource = this.dt;
				SetGridProps();
				FDataGrid.DataBind();
				FDataGrid.RenderControl(output);
			}
			else
			{
				// render any client errors first
				bool errorsPresent = ClassUtils.OutputErrors(this.Page, output, this.IDataLink);
				// The cast fails if the data source is not a DBWebDataSource. Response.End stops
				// the request after the error page, so the grid is never rendered.
				if (errorsPresent && ((DBWebDataSource)(IDataLink.DBDataSource)).ErrorOption == ErrorHtmlOption.logOnErrorPage)
				{
					ClassUtils.OutputOKButton(output);
					this.Page.Response.End();
				}
				else
					base.Render(output);
			}
		}
	}
}
