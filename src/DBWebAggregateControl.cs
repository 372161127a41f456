namespace Elrevia.Data.Web
{
	using System;
	using System.ComponentModel;
	using System.Data;
	using System.Drawing.Design;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;

	[Designer("Elrevia.Data.Web.DBWebControlDesigner")]
	[ToolboxData("<{0}:DBWebAggregateControl runat=server></{0}:DBWebAggregateControl>")]
	public class DBWebAggregateControl : Label, IDBWebColumnLink, IDBWebDataLink, IPostBackDataHandler
	{
		private const int minLabelWidth = 100;

		#region --- Implementation -----------------------------------------
		private DBWebColumnLink FColumnLink;
		private IDBWebColumnLink IColumnLink;
		private AggType FAggregateType;
		private bool FIgnoreNullValues;

		public DBWebAggregateControl() : base()
		{
			FColumnLink = new DBWebColumnLink(this);
			IColumnLink = FColumnLink;
			FAggregateType = AggType.aggSum;
			FIgnoreNullValues = true;
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			// Forces LoadPostData on each postback even though the control posts no field of its own.
			if (Page != null)
				Page.RegisterRequiresPostBack(this);
		}

		/// <summary>
		/// The bound column; null when missing.
		/// </summary>
		protected DataColumn GetColumn()
		{
			DataTable table = ((IDBDataSourceDesign)IColumnLink.DBDataSource).CheckExpression(Page, IColumnLink.TableName) as DataTable;
			if (table == null || ClassUtils.IsEmpty(IColumnLink.ColumnName))
				return null;
			return table.Columns[IColumnLink.ColumnName];
		}
		#endregion

		#region --- IDBWebColumnLink Members -------------------------------
		string IDBWebDataLink.TableName
		{
			get { return IColumnLink.TableName; }
			set	{ IColumnLink.TableName = value; }
		}

		IDBDataSource IDBWebDataLink.DBDataSource
		{
			get	{ return IColumnLink.DBDataSource; }
			set { IColumnLink.DBDataSource = value; }
		}

		string IDBWebColumnLink.ColumnName
		{
			get	{ return IColumnLink.ColumnName; }
			set { IColumnLink.ColumnName = value; }
		}
		#endregion

		#region --- Properties ---------------------------------------------
		[Editor(typeof(TableNamePropEditor), typeof(UITypeEditor))]
		[LocalizableDescription("TableName")]
		[LocalizableCategory("DBWebControl")]
		[DefaultValue(null)]
		public string TableName
		{
			get
			{
				return IColumnLink.TableName;
			}
			set
			{
				IColumnLink.TableName = value;
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
		DefaultValue(null),
		LocalizableDescription("DataSource"), LocalizableCategory("DBWebControl")]
		public IDBDataSource DBDataSource
		{
			get
			{
				return IColumnLink.DBDataSource;
			}
			set
			{
				IColumnLink.DBDataSource = value;
			}
		}

		// The editor lists only the columns that fit AggregateType.
		[Editor(typeof(ColumnNamePropEditor), typeof(UITypeEditor))]
		[LocalizableCategory("DBWebControl"),
		DefaultValue(null),
		LocalizableDescription("ColumnName")]
		public string ColumnName
		{
			get
			{
				return IColumnLink.ColumnName;
			}
			set
			{
				IColumnLink.ColumnName = value;
			}
		}

		/// <summary>
		/// The designer clears ColumnName when this changes (DBTypes.sAggregateType).
		/// </summary>
		[LocalizableCategory("DBWebControl"),
		DefaultValue(AggType.aggSum),
		LocalizableDescription("AggregateType")]
		public AggType AggregateType
		{
			get
			{
				return FAggregateType;
			}
			set
			{
				FAggregateType = value;
			}
		}

		[LocalizableCategory("DBWebControl"),
		DefaultValue(true),
		LocalizableDescription("IgnoreNullValues")]
		public bool IgnoreNullValues
		{
			get
			{
				return FIgnoreNullValues;
			}
			set
			{
				FIgnoreNullValues = value;
			}
		}
		#endregion

		#region --- IPostBackDataHandler Members ---------------------------
		bool IPostBackDataHandler.LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
		{
			if (Visible)
				FColumnLink.LoadPostData(postDataKey, postCollection);
			// Always false, so RaisePostDataChangedEvent never fires.
			return false;
		}

		void IPostBackDataHandler.RaisePostDataChangedEvent()
		{
		}
		#endregion

		#region --- Overrides ----------------------------------------------
		protected override void OnPreRender(EventArgs args)
		{
			base.OnPreRender(args);
			// This query key skips binding, as in the text box.
			string s = Page.Request.QueryString["elreviaimageid"];
			if (s != null)
				return;
			this.DataBind();
		}

		protected override void Render(HtmlTextWriter output)
		{
			bool errorExists = ClassUtils.OutputErrors(Page, output, IColumnLink);
			// Non-DBWebDataSource sources cast to null and throw here when an error exists.
			if (errorExists && ((IColumnLink.DBDataSource as DBWebDataSource).ErrorOption == ErrorHtmlOption.logOnErrorPage))
			{
				ClassUtils.OutputOKButton(output);
				Page.Response.End();
			}
			else
				base.Render(output);
		}

		public override void DataBind()
		{
			try
			{
				if (!FColumnLink.IsDataBound)
				{
					// Same minimum design width as the label, so an empty control can be seen.
					if (ClassUtils.IsDesignTime(Page))
					{
						if (Width.Value < minLabelWidth)
							Width = new Unit(minLabelWidth);
					}
					Text = null;
				}
				base.DataBind();
				if (FColumnLink.IsDataBound)
				{
					string retvalue = "";

					// An unfit or missing column, another kind of source, or a null result shows
					// an empty string. A text column's minimum or maximum is shown as text.
					DataColumn column = GetColumn();
					if ((column != null) && ClassUtils.CheckColumnTypeForAggregate(column, FAggregateType) &&
						(IColumnLink.DBDataSource is DBWebDataSource))
					{
						object aggValue = ((DBWebDataSource)IColumnLink.DBDataSource).GetAggregateValue(Page,
							IColumnLink.TableName, IColumnLink.ColumnName, FAggregateType, FIgnoreNullValues);
						if (aggValue != null)
							retvalue = Convert.ToString(aggValue);
					}

					Text = HttpUtility.HtmlEncode(retvalue);

					// The second bind exposes the fresh Text to binding expressions.
					base.DataBind();
				}
			}
			catch (Exception e)
			{
				// Shown in the page at run time; rethrown at design time without the original
				// exception type.
				if (!ClassUtils.IsDesignTime(Page))
					Page.Response.Write(ClassUtils.GetInternalError(Page,
						IColumnLink, e, ID));
				else
					throw new Exception(e.Message);
			}
		}
		#endregion
	}
}
