/*
 * Binds a multi-line ASP.NET TextBox to one text column through a column link holding the table,
 * column and data source. It registers for post-back data and forwards it to the link while
 * visible. In pre-render it binds, filling Text from the column, and, unless read-only, records
 * table and column in a hidden field. Render either draws the text box after any errors or ends
 * the response with an OK button.
 */
#pragma warning disable 1591 // Disable missing Xml comment warnings

namespace Elrevia.Data.Web
{

using System;
using System.ComponentModel;
using System.Drawing;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections.Specialized;


[ToolboxBitmap(typeof(DBWebMemo), "Elrevia.Data.Web.DBWebMemo.bmp")]
[System.ComponentModel.Designer("Elrevia.Data.Web.DBWebControlDesigner")]
[ToolboxData("<{0}:DBWebMemo runat=server></{0}:DBWebMemo>")]
public class DBWebMemo : System.Web.UI.WebControls.TextBox, IDBWebColumnLink, IPostBackDataHandler
{
    private DBWebColumnLink FColumnLink;
    private IDBWebColumnLink IColumnLink;
    private AcceptColumnType FValidColumnType;

    public DBWebMemo() : base()
	{
        // Starts as a multi-line box 400 pixels wide and 200 high.
        TextMode = TextBoxMode.MultiLine;
        Height = 200;
        Width = 400;
        // Matches the DefaultValue on ValidColumnType; this class only stores and exposes the
        // setting.
        FValidColumnType = AcceptColumnType.actTextBlobOnly;
        FColumnLink = new DBWebColumnLink(this);
        IColumnLink = FColumnLink;
	}

    protected override void OnInit(EventArgs e) 
    {
		base.OnInit(e);
		if( Page != null ) 
        {
			// Registering makes the page call LoadPostData on every post-back, even when no form
			// field carries this control's unique ID.
			Page.RegisterRequiresPostBack(this);
		}
	}

    protected override void OnPreRender(EventArgs args) 
    {
		base.OnPreRender(args);
		// With this query-string key present, pre-render returns before binding and before any
		// hidden field is added.
		string itsElreviaImageId = Page.Request.QueryString["elreviaimageid"];
		if( itsElreviaImageId != null) 
        {
			return;
		}
        DataBind();
        // Read-only memos get no "DBWid_" hidden field; others record "table:column" under the
        // control ID.
        if (!ReadOnly)
            Page.RegisterHiddenField("DBWid_" + ID, IColumnLink.TableName + ":" + IColumnLink.ColumnName);
    }

    bool IPostBackDataHandler.LoadPostData(string postDataKey,NameValueCollection postCollection) 
    {
        if (Visible)
        {
            // Returning false below means the page never calls RaisePostDataChangedEvent for this
            // control.
            FColumnLink.LoadPostData(postDataKey, postCollection);
        }
        return false;
    }

    void IPostBackDataHandler.RaisePostDataChangedEvent() 
    {
	}

	[LocalizableCategory("DBWebControl")]
	[LocalizableDescription("TableName")]
	[DefaultValue(null)]
	[Editor(typeof(TableNamePropEditor), typeof(System.Drawing.Design.UITypeEditor))]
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

    [LocalizableCategory("DBWebControl")]
	[LocalizableDescription("DataSource")]
	[DefaultValue(null)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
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

    [LocalizableCategory("DBWebControl")]
	[LocalizableDescription("ColumnName")]
	[DefaultValue(null)]
	[Editor(typeof(MemoColumnPropEditor), typeof(System.Drawing.Design.UITypeEditor))]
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

    [LocalizableCategory("DBWebControl")]
    [LocalizableDescription("ValidColumnType")]
    [DefaultValue(AcceptColumnType.actTextBlobOnly)]
    public AcceptColumnType ValidColumnType
    {
        get { return FValidColumnType; }
        set { FValidColumnType = value; }
    }

    protected override void Render(HtmlTextWriter output) 
    {
		bool wasError = ClassUtils.OutputErrors( Page, output, IColumnLink);
		// If errors were written and the data source asks for an error page, an OK button replaces
		// the memo and the response is ended.
		if( !wasError || ((DBWebDataSource)IColumnLink.DBDataSource).ErrorOption != ErrorHtmlOption.logOnErrorPage )
        {
			base.Render(output);
		}
		else
		{
			ClassUtils.OutputOKButton( output);
			Page.Response.End();
		}
	}

    public override void DataBind() 
    {
		try 
		{
            // An unbound memo in the designer shows its own ID as its text.
            if(ClassUtils.IsDesignTime( Page) && !FColumnLink.IsDataBound )
                Text = ID;
            
            base.DataBind();
			
            if(FColumnLink.IsDataBound )
            {
                // A null column value becomes an empty string through Convert.ToString, and the
                // text is bound again after it is set.
                Text = Convert.ToString(IColumnLink.DBDataSource.GetColumnValue(Page, IColumnLink.TableName, IColumnLink.ColumnName));
				base.DataBind();
            }
        }
		catch(Exception e)
        {
            // At run time the error is written into the page as HTML. At design time a new
            // exception carrying only the message is thrown.
            if (!ClassUtils.IsDesignTime(Page))
				Page.Response.Write( ClassUtils.GetInternalError( Page, IColumnLink, e, ID));
            else
                throw new Exception(e.Message);
		}

	}
	
}
}

#pragma warning restore 1591
