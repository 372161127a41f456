/*
 * Binds a text box to one database column, filling Text with the column's value. As in the label,
 * table, column and data source settings are held by a DBWebColumnLink made in the constructor,
 * and the properties forward to it. PreRender binds the box and, for editable boxes, registers a
 * hidden field naming its table and column. Render writes the box unless errors are reported and
 * the data source asks for an error page.
 */
namespace Elrevia.Data.Web
{
	using System;
	using System.ComponentModel;
	using System.Drawing.Design;
	using System.Drawing;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;

	[ToolboxBitmap(typeof(DBWebTextBox), "Elrevia.Data.Web.DBWebTextBox.bmp")]
	[ToolboxData("<{0}:DBWebTextBox runat=server></{0}:DBWebTextBox>")]
	[Designer("Elrevia.Data.Web.DBWebControlDesigner")]
	public class DBWebTextBox : TextBox, IDBWebColumnLink, IDBWebDataLink, IPostBackDataHandler
	{
		private const string childPrefix = "TB_"; // see ChildPrefix

		#region --- Implementation -----------------------------------------
		/// <summary>
		/// One link object, held as its class for IsDataBound and LoadPostData and as the interface
		/// for table, column and data source.
		/// </summary>
		private DBWebColumnLink FColumnLink;
		private IDBWebColumnLink IColumnLink;

		public DBWebTextBox() : base()
		{
			FColumnLink = new DBWebColumnLink(this);
			IColumnLink = FColumnLink;
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			// Makes the page call LoadPostData on every postback, not only when a field with this
			// control's name is posted.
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
			get { return IColumnLink.DBDataSource; }
			set { IColumnLink.DBDataSource = value; }
		}

		string IDBWebColumnLink.ColumnName
		{
			get { return IColumnLink.ColumnName; }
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
			// Returning false means RaisePostDataChangedEvent is never called, so no
			// TextChanged-style event follows.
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
			if (s != null)
				return;
			this.DataBind();

			// Editable boxes only; e.g. ID txtName bound to Customers.Name registers DBWid_txtName
			// = "Customers:Name".
			if (!ReadOnly)
				Page.RegisterHiddenField("DBWid_" + this.ID,
				IColumnLink.TableName + ":" + IColumnLink.ColumnName);
		}

		protected override void Render(HtmlTextWriter output)
		{
			bool errorExists = ClassUtils.OutputErrors(Page, output, IColumnLink);
			// Errors plus ErrorOption logOnErrorPage replace the box with an OK button and end the
			// response.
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
				// Clearing Text on an unbound box keeps any earlier value from being shown.
				if (!FColumnLink.IsDataBound)
					this.Text = null;
				base.DataBind();
				if (FColumnLink.IsDataBound)
				{
					object fieldValue = IColumnLink.DBDataSource.GetColumnValue(Page, IColumnLink.TableName, IColumnLink.ColumnName);

                    string retvalue = "";

                    // Null from the data source becomes an empty string; other values use
                    // ToString.
                    if (fieldValue != null)
                        retvalue = fieldValue.ToString();

                    this.Text = retvalue;
					base.DataBind();
				}
			}
			catch (Exception e)
			{
				// Run-time errors are written into the page; design-time errors are rethrown with
				// only their message.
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
