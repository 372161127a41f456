namespace Elrevia.Data.Web {
	using System;
	using System.Data;
	using System.Collections;
	using System.Collections.Specialized;
	using System.Text;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;

	//-------------------------------------------------------------------------
	//
	// DBWebDataLink
	//
	// This class implements the IDBWebDataLink interface and encapsluates
	// most of the logic required to connect a DBWeb data consumer
	// to a DBWebDataSource
	//
	//-------------------------------------------------------------------------
	public class DBWebDataLink: IDBWebDataLink
	{
		//-----------------------------------------------------------------------
		// Constructor

		public DBWebDataLink(WebControl AControl)
		{
			this.control = AControl;
			this.FDBDataSource = null;
			this.FTableName = null;
			this.FDataBoundCalculated = false;
			this.FIsDataBound = false;
		}

		// .......................................................................................
		//
		// TableName (This is the public Interface)
		//
		// .......................................................................................
		string IDBWebDataLink.TableName
		{
			get { return this.FTableName; }
			set
			{
				if (this.CheckTableName(value))
				{
					if (this.FTableName != value)
						this.FDataBoundCalculated = false;
					this.FTableName = value;
				}
			}
		}

		// .......................................................................................
		//
		// DBDataSource (This is the public Interface)
		//
		// .......................................................................................
		IDBDataSource IDBWebDataLink.DBDataSource
		{
			// get
			get { return this.FDBDataSource; }
			// set
			set
			{
				// Assigning the same source again, or null over null, does nothing. A new source
				// resets the cached bound state and registers the control with it.
				if (value == null && FDBDataSource == null)
					return;
				else if (value == FDBDataSource && value != null)
					return;

				if (FDBDataSource != null)
				{
					// A switch to null or to another source unregisters from the old source.
					FDBDataSource.RemoveControl(this.control);
				}

				this.FDataBoundCalculated = false;
				this.FDBDataSource = value;

				if(this.FDBDataSource != null && this.control != null)
				{
					if (this.FDBDataSource is DBWebDataSource)
					{
						DataSourceName = value.GetDataSourceName(this.control.Page);
						if (!ClassUtils.IsEmpty(((DBWebDataSource)(this.FDBDataSource)).XMLFileName))
						{
							DataSet ds = null;
							bool hasData = false;
							if (((DBWebDataSource)(this.FDBDataSource)).DataSource != null)
							{
								ds = ((IDBPageStateManager)(this.FDBDataSource)).DataSetFromDataSource(((DBWebDataSource)(this.FDBDataSource)).DataSource);
								hasData = ((ds != null && ds.Tables.Count > 0));
							}
							if (ds != null)
							{
								// The XML file is loaded at run time, or at design time only when
								// the data set is empty, and never when a refresh has been
								// requested.
								if (!ClassUtils.IsDesignTime(this.control.Page) || ds.Tables.Count == 0)
								{
									if (!ClassUtils.RefreshRequested(this.control.Page, ds, this.DataSourceName))
										((IDBPageStateManager)(this.FDBDataSource)).LoadDataSetFromXMLFile(this.control.Page, hasData);
								}
							}
						}
						this.SetChangedValues();

					}
					else
					{
						// ASP.NET web form
						if(this.FDBDataSource != null && this.control != null)
							this.SetChangedValues();
					}
				}
			}
		}

		public void ClearLoading()
		{
			// The "_LoadingStateChanges" session flag lets CheckRequestID run only once per
			// request cycle, until SetChangedValues clears it.
			if (this.control == null || this.control.Page.Session["_LoadingStateChanges"] == null)
				return;

			this.control.Page.Session.Remove("_LoadingStateChanges");
		}

		public void CheckRequestID(NameValueCollection postCollection)
		{
			if (this.control == null || this.control.Page.Session["_LoadingStateChanges"] != null)
				return;

			this.control.Page.Session["_LoadingStateChanges"] = true;

			int reqID = -1;
			int sessReqID = -1;

			// A missing field leaves reqID at -1, which skips the check and stores 0.
			object o = postCollection["_RequestID"];
			if (o != null)
				reqID = Convert.ToInt32(o);

			// The session stores the last request ID under the session ID. A posted ID that
			// differs from it comes from an out-of-date page, so the same URL is loaded again. The
			// stored value then becomes the posted ID + 1, and WriteRowInfo emits that as the next
			// expected ID.
			o = this.control.Page.Session[this.control.Page.Session.SessionID];
			sessReqID = Convert.ToInt32(o);
			if (reqID > -1 && (reqID != sessReqID))
			{
				this.control.Page.Response.Redirect(
					this.control.Page.Request.Url.AbsoluteUri);
			}

			this.control.Page.Session[this.control.Page.Session.SessionID] = reqID + 1;
		}

		protected void SetChangedValues()
		{
			// add control to DBWebDataSource
			this.FDBDataSource.AddControl(this.control);

			if (ClassUtils.IsDesignTime(this.control.Page))
				return;

			this.ClearLoading();


			if (IsDataBound)
			{
				// check for post collection; determine if something changed and turn it over to the data source
				NameValueCollection nvc = this.control.Page.Session[this.DataSourceName + "_PostCollection_"] as NameValueCollection;
				// When a post collection is waiting, it is passed to the data source once and then
				// removed. Row info is rewritten only if the data source reports changes.
				if (nvc != null)
				{
					this.FDBDataSource.SetNavigationControls(this.control.Page, nvc);

					// save prior page values before calling SetChangedValues
					if (((IPageStateManager)(this.FDBDataSource)).SetChangedValues(this.control.Page, nvc, this.control))
						WriteRowInfo();

					this.control.Page.Session.Remove(this.DataSourceName + "_PostCollection_");
				}
				else
				{
					// Without a post collection, row info is written only on the first request,
					// when no RowIndex key exists yet.
					if (this.control.Page.Session[this.DataSourceName + "RowIndex"] == null)
					{
						// create/update session variables that track row index, rows and other stuff
						// we do this here since the post event already happened....at this point the data source is synced with the client
						WriteRowInfo();
					}
				}
			}
		}

		// .......................................................................................
		//
		// CheckTableName
		//
		// .......................................................................................
		private bool CheckTableName(string tableName)
		{
			// empty column/table names OK
			if (ClassUtils.IsEmpty(tableName) || this.control == null)
				return true;

			if (this.FDBDataSource == null)
				return true;

			object t = this.GetTable(tableName);
			if (t != null)
				return true;

			// A non-empty name that the bound data source cannot resolve throws an exception
			// instead of being stored.
			throw new Exception(BdwResources.GetString("InvalidTable"));
		}

		protected object GetTable(string tableName)
		{
			if (ClassUtils.IsEmpty(tableName))
				return null;

			if (this.FDBDataSource == null)
				return null;

			Page page = null;
			if (this.control != null)
				page = this.control.Page;

			return ((IDBDataSourceDesign)(this.FDBDataSource)).CheckExpression(page, tableName);
		}

		// .......................................................................................
		//
		// IsDataBound
		//
		// .......................................................................................
		public virtual bool IsDataBound
		{
			get
			{
				if (this.FDBDataSource == null || this.GetTable(this.FTableName) == null)
					return false;

				return true;
			}
		}

		public virtual bool DataSourceHasDelta(Page page)
		{
			if (ClassUtils.IsDesignTime(page) || !this.IsDataBound)
				return false;

			return this.FDBDataSource.HasDelta(page, FTableName);
		}

		public virtual bool DataSourceIsSorted()
		{
			if (!this.IsDataBound)
				return false;

			if (!(this.FDBDataSource is DBWebDataSource))
				return false;

			DBWebDataSource ds = this.FDBDataSource as DBWebDataSource;

			if (ds != null &&
				ds.DataSource is DataView &&
				!ClassUtils.IsEmpty(((DataView)(ds.DataSource)).Sort))
				return true;

			return false;

		}

		public virtual bool DataSourceHasAnyChanges(Page page)
		{
			if (ClassUtils.IsDesignTime(page) || !this.IsDataBound)
				return false;

			// An empty table name is passed so the data source is asked about changes across every
			// table.
			return this.FDBDataSource.HasDelta(page, "");
		}


		public void AddToSession(string tableName, string sKey, string sValue)
		{
			// add the other specialized keys to the POST collection
			NameValueCollection nvc = this.control.Page.Session[this.DataSourceName + "_PostCollection_"] as NameValueCollection;
			// Keys are only added to a post collection that LoadPostData already stored. Using Add
			// means a repeated key keeps every value.
			if (nvc != null)
			{
				nvc.Add(sKey, sValue);
				this.control.Page.Session[this.DataSourceName + "_PostCollection_"] = nvc;
			}
		}

		protected void WriteRowInfo()
		{
			if (ClassUtils.IsDesignTime(this.control.Page))
				return;

			// get the current row in the server-side dataset
			int row = this.FDBDataSource.GetCurrentRow(this.control.Page, this.FTableName);

			// get the number or rows in the dataset
			int recordCount = this.FDBDataSource.GetRowCount(this.control.Page, this.FTableName);
			// for child datasets, get the begin/end row for the current parent
			int firstParentRow = this.FDBDataSource.GetFirstParentRow(this.control.Page, this.FTableName);
			int parentRow = this.FDBDataSource.GetParentRow(this.control.Page, this.FTableName);

			this.control.Page.Session[this.FTableName + "ParentRow"] = Convert.ToString(parentRow);
			this.control.Page.Session[this.FTableName + "FirstParentRow"] = Convert.ToString(firstParentRow);
			this.control.Page.Session[this.FTableName + "RowIndex"] = Convert.ToString(row);
			this.control.Page.Session[this.FTableName + "RowCount"] = Convert.ToString(recordCount);
			// LastRow is always reset to -1 here.
			this.control.Page.Session[this.FTableName + "LastRow"] = Convert.ToString(-1);

			int reqID = Convert.ToInt32(this.control.Page.Session[this.control.Page.Session.SessionID]);
			this.control.Page.RegisterHiddenField("_RequestID", Convert.ToString(reqID));

			// this is a new post, turn off cancel all processing
			this.control.Page.Session.Remove("_DBWebCancelAll");
		}

		public void LoadPostData(string postDataKey, NameValueCollection postCollection)
		{
			if (DataSourceName == null)
			{
				object o = control.Page.Session["_DSControl_" + control.ID];
				if (o != null)
					DataSourceName = Convert.ToString(o);
			}

			// Only the first control per data source and request copies the post data. Later
			// controls return before the request-ID check.
			if (control.Page.Session[DataSourceName + "_PostCollection_"] != null)
				return;

			this.CheckRequestID(postCollection);

			NameValueCollection nvc = new NameValueCollection();

			string c = postDataKey;
			// split outputs ID:Table, we only want ID.  The table name could get added by the datasource later...
			string[] p = postDataKey.Split(new char []{':'});
			if (p.Length == 2)
				c = p[1];

			// only process controls for this (e.g) grid
			if (c == control.ID)
			{
				for (int i = 0; i < postCollection.Count; i++)
				{
					string nvKey = postCollection.GetKey(i);
					string nvValue = postCollection.Get(i);
					nvc.Add(nvKey, nvValue);
				}

				// save post collection from this control for later processing
				string key = DataSourceName + "_PostCollection_";
				control.Page.Session.Add(key, nvc);
			}
		}

		protected string FTableName;
		protected IDBDataSource FDBDataSource;
		protected WebControl control;
		protected bool FDataBoundCalculated;
		protected bool FIsDataBound;
		protected string DataSourceName;
	};

	//-------------------------------------------------------------------------
	//
	// DBWebColumnLink
	//
	// This class implements the IDBWebColumnLink interface and encapsluates
	// most of the logic required to connect a DBWeb data consumer
	// to a DBWebDataSource and associate the control with a specific column
	// in the table used by the datasource
	//
	//-------------------------------------------------------------------------
	public class DBWebColumnLink : DBWebDataLink, IDBWebColumnLink
	{
		protected string FColumnName;

		public DBWebColumnLink(WebControl control):base(control)
		{

		}

		// .......................................................................................
		//
		// CheckColumnName
		//
		// .......................................................................................
		private bool CheckColumnName(string columnName)
		{
			// empty column/table names OK
			if (ClassUtils.IsEmpty(columnName))
				return true;

			// default to a column on the current table
			// this is where table.column is evaluated at runtime to
			// determine whether the column name is valid.
			if (!base.IsDataBound)
				return true;

			// get a references to the client DataSet
			object t = this.GetTable(this.FTableName);

			// The column is checked against the current table only when the link is already bound.
			// Before that, any name is accepted and checked later at run time.
			if (((IDBDataSourceDesign)(FDBDataSource)).CheckColumnName(this.control.Page, t, columnName))
				return true;

			throw new Exception(BdwResources.GetString("InvalidColumn"));
		}

		// .......................................................................................
		//
		// ColumnName (public interface)
		//
		// .......................................................................................
		string IDBWebColumnLink.ColumnName
		{
			get {return FColumnName;}
			set
			{
				if (this.CheckColumnName(value))
				{
					FColumnName = value;
					this.FDataBoundCalculated = false;
				}
			}
		}

		// .......................................................................................
		//
		// IsDataBound
		//
		// .......................................................................................
		public override bool IsDataBound
		{
			get
			{
				if (this.FDataBoundCalculated)
					return this.FIsDataBound;

				// Without a table, source or column name, the link never counts as bound.
				if (!(base.IsDataBound) || ClassUtils.IsEmpty(FColumnName))
					FIsDataBound = false;
				else
				{
					// The result is cached only when the base check passes and a column name is
					// set. A false result from the base check is worked out again on the next
					// read. Changing the table, source or column clears the cache.
					FDataBoundCalculated = true;
					object t;
					if (this.control == null)
						t = FDBDataSource.GetTableOrView(null, this.FTableName);
					else
						t = FDBDataSource.GetTableOrView(this.control.Page, this.FTableName);
					FIsDataBound = (t != null);
				}
				return FIsDataBound;
			}
		}

		public void LoadCalendarColumn(NameValueCollection stateCollection)
		{
			if (stateCollection["__EVENTTARGET"] == control.ID && stateCollection["__EVENTARGUMENT"] != null)
			{
				string n = stateCollection["__EVENTARGUMENT"];
				// The event argument is a day count, optionally prefixed with "V", added to the
				// resource BaseDate. A non-numeric value makes Int32.Parse throw.
				if (n.StartsWith("V"))
					n = n.Substring(1);

				String baseDate = BdwResources.GetString("BaseDate");
				DateTime nDate = DateTime.Parse(baseDate).AddDays(
					Int32.Parse(n));
				// The date is stored under the control ID as its key, and only when a post
				// collection exists.
				AddToSession(FTableName, control.ID, nDate.ToString());
			}
		}
	}

	//-------------------------------------------------------------------------
	//
	// DBWebLookupColumnLink
	//
	// This class implements the IDBWebLookupColumnLink interface and encapsluates
	// most of the logic required to connect a DBWeb data consumer
	// to a DBWebDataSource and associate the control with a specific column
	// in the table used by the datasource
	//
	//-------------------------------------------------------------------------
	public class DBWebLookupColumnLink : DBWebColumnLink, IDBWebLookupColumnLink
	{
		private string FLookupTableName;
		private string FDataTextField;
		private string FDataValueField;

		public DBWebLookupColumnLink(WebControl control) : base(control)
		{

		}

		// .......................................................................................
		//
		// LookupTableName (public interface)
		//
		// .......................................................................................
		string IDBWebLookupColumnLink.LookupTableName
		{
			get { return FLookupTableName; }
			set { FLookupTableName = value; }
		}

		// .......................................................................................
		//
		// DataTextField (public interface)
		//
		// .......................................................................................
		string IDBWebLookupColumnLink.DataTextField
		{
			get { return FDataTextField; }
			set { FDataTextField = value; }
		}

		// .......................................................................................
		//
		// DataValueField (public interface)
		//
		// .......................................................................................
		string IDBWebLookupColumnLink.DataValueField
		{
			get { return FDataValueField; }
			set { FDataValueField = value; }
		}

		// .......................................................................................
		//
		// IsDataBound
		//
		// .......................................................................................
		public override bool IsDataBound
		{
			get
			{
				// A lookup link also needs a lookup table and a text field; the value field is not
				// checked.
				if (!(base.IsDataBound) || ClassUtils.IsEmpty(FLookupTableName) || ClassUtils.IsEmpty(FDataTextField))
					return false;

				return true;
			}
		}

	}

	//-----------------------------------------------------------------------------------------
	//
	// DBWebControlCollection
	//
	// This object is a parameter to the TableOrView method
	//
	//-----------------------------------------------------------------------------------------
	public class DBWebControlCollection: ArrayList
	{
		public int Add(WebControl o)
		{
			return base.Add(o);
		}

		public new WebControl this[int index]
		{
			// An element that is not a WebControl reads back as null.
			get{return base[index] as WebControl;}
			set {base[index] = value;}
		}
	}

	//-----------------------------------------------------------------------------------------
	//
	// OnErrorEventArgs
	//
	// Arguments to the OnError event where all errors and warnings are received
	//
	//-----------------------------------------------------------------------------------------
	public class OnErrorEventArgs: EventArgs
	{
		private ArrayList FErrors;
		private ArrayList FWarnings;
		private DataSet FDataSet;

		public OnErrorEventArgs(DataSet ds, ArrayList errors, ArrayList warnings)
		{
			FErrors = errors;
			FWarnings = warnings;
			FDataSet = ds;
		}

		public DataSet DataSet
		{
			get { return this.FDataSet; }
		}
		public ArrayList Errors
		{
			get { return this.FErrors; }
		}
	}

	//-----------------------------------------------------------------------------------------
	//
	// OnScrollEventArgs
	//
	// Arguments to the _onScroll event.  This event is sent to any client DBWeb controls when
	// scrolling occurs on a given table
	//
	//-----------------------------------------------------------------------------------------
	public class OnScrollEventArgs: EventArgs
	{
		private int FCurrentRow;
		private int FPriorRow;
		private string FTableName;
		public OnScrollEventArgs(string tableName, int currentRow, int priorRow)
		{
			this.FCurrentRow = currentRow;
			this.FTableName = tableName;
			this.FPriorRow = priorRow;
		}

		public int CurrentRow
		{
			get{ return this.FCurrentRow; }
		}

		public int PriorRow
		{
			get { return this.FPriorRow; }
		}

		public string TableName
		{
			get{ return this.FTableName; }
		}

	}

	//-----------------------------------------------------------------------------------------
	//
	// WebControlEventArgs
	//
	// Standard arguments to an event on the datasource
	//
	//-----------------------------------------------------------------------------------------
	public class WebControlEventArgs: EventArgs
	{
		private DataSet FDataSet;

		public WebControlEventArgs(DataSet dataSet)
		{
			FDataSet = dataSet;
		}

		public DataSet DataSet
		{
			get{ return this.FDataSet; }
		}
	}
	//-----------------------------------------------------------------------------------------
	//
	// PostCollectionEventArgs
	//
	// Arguments to the datasource OnPostCollection event
	//
	//-----------------------------------------------------------------------------------------
	public class PostCollectionEventArgs : EventArgs
	{
		private NameValueCollection FPostCollection;
		public PostCollectionEventArgs(NameValueCollection postCollection)
		{
			FPostCollection = postCollection;
		}

		public NameValueCollection PostCollection
		{
			get { return this.FPostCollection; }
		}
	}

	//-----------------------------------------------------------------------------------------
	//
	// ButtonClickArgs
	//
	// Arguments to a button click event
	//-----------------------------------------------------------------------------------------

	public class DBWebButtonClickArgs : EventArgs
	{
		private string FButtonName;
		private object FTable;

		public DBWebButtonClickArgs(string button, object table)
		{
			this.FButtonName = button;
			this.FTable = table;
		}

		public object TableOrView
		{
			get { return this.FTable; }
		}

		public string ButtonName
		{
			get { return this.FButtonName; }
		}

	}
}
