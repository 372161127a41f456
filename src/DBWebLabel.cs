/*
 * Shows one database column's value as label text in a page. Table, column and data source
 * settings live in a DBWebColumnLink made in the constructor, and every property forwards to it.
 * PreRender binds the control, fetching the column value into Text. Render then writes the label,
 * or writes an OK button and ends the response on errors.
 */
namespace Elrevia.Data.Web
{
	using System;
	using System.ComponentModel;
	using System.Drawing.Design;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;

	[Designer("Elrevia.Data.Web.DBWebControlDesigner")]
	[ToolboxData("<{0}:DBWebLabel runat=server></{0}:DBWebLabel>")]
	public class DBWebLabel : Label, IDBWebColumnLink, IDBWebDataLink, IPostBackDataHandler
	{
		private const string childPrefix = "TB_"; // see ChildPrefix
		private const int minLabelWidth = 100;

		#region --- Implementation -----------------------------------------
		/// <summary>
		/// The same link object, kept as its class for IsDataBound and LoadPostData and as the
		/// interface for table, column and data source access.
		/// </summary>
		private DBWebColumnLink FColumnLink;
		private IDBWebColumnLink IColumnLink;

		public DBWebLabel() : base()
		{
			FColumnLink = new DBWebColumnLink(this);
			IColumnLink = FColumnLink;
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			// A label posts no form field, so without this registration the page would not call
			// LoadPostData on postback.
			if (Page != null)
				Page.RegisterRequiresPostBack(this);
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

		/// <summary>
		/// Hidden from designer serialization, so the data source is not written into the markup
		/// and must be assigned in code.
		/// </summary>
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

		protected string ChildPrefix
		{
			get { return childPrefix; }
		}
		#endregion

		#region --- IPostBackDataHandler Members ---------------------------
		bool IPostBackDataHandler.LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
		{
			if (Visible)
				FColumnLink.LoadPostData(postDataKey, postCollection);
			// Always false, so the page never calls RaisePostDataChangedEvent.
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
			string s = Page.Request.QueryString["elreviaimageid"];
			// Requests carrying an elreviaimageid query value skip binding.
			if (s != null)
				return;
			this.DataBind();
		}

		protected override void Render(HtmlTextWriter output)
		{
			bool errorExists = ClassUtils.OutputErrors(Page, output, IColumnLink);
			// Only when errors were reported and ErrorOption is logOnErrorPage is the label
			// replaced by an OK button and the response ended; otherwise it renders as usual.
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
				// An unbound label is cleared; at design time its width is raised to at least 100
				// pixels, e.g. 40px becomes 100px.
				if (!FColumnLink.IsDataBound)
				{
					if (ClassUtils.IsDesignTime(Page))
					{
						// Set reasonable minimum size
						if (Width.Value < minLabelWidth)
							Width = new Unit(minLabelWidth);
					}
					Text = null;
				}
				base.DataBind();
				if (FColumnLink.IsDataBound)
				{
					object fieldValue = IColumnLink.DBDataSource.GetColumnValue(Page, IColumnLink.TableName, IColumnLink.ColumnName);
                    string retvalue = "";

                    // A null value shows as an empty string. The value is shown as text, not as
                    // markup.
                    if (fieldValue != null)
                        retvalue = fieldValue.ToString();

                    // For example a value "a<b" is stored as "a&lt;b".
                    Text = HttpUtility.HtmlEncode(retvalue);

                    base.DataBind();
				}
			}
			catch (Exception e)
			{
				// At run time the error text is written into the response instead of failing the
				// page; at design time it is rethrown as a plain Exception carrying only the
				// message.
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
