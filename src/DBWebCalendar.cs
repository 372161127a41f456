/*
 * Binds an ASP.NET Calendar to one date column through a column link that holds the table name,
 * column name and data source. The control registers for post-back data and hands it to the link.
 * In pre-render it binds, copying the column value into the selected and visible dates, and then
 * records its table and column in a hidden field. Rendering writes any errors gathered for the
 * link and then either the calendar or an OK button that ends the response.
 */
#pragma warning disable 1591 // Disable missing Xml comment warnings

namespace Elrevia.Data.Web 
{

using System;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Drawing;
using System.Web.UI;
using System.Web.UI.WebControls;

[ToolboxBitmap(typeof(DBWebCalendar), "Elrevia.Data.Web.DBWebCalendar.bmp")]
[System.ComponentModel.Designer("Elrevia.Data.Web.DBWebCalendarDesigner")]
[ToolboxData("<{0}:DBWebCalendar runat=server></{0}:DBWebCalendar>")]
public class  DBWebCalendar : Calendar, IDBWebColumnLink,
    IPostBackDataHandler
{
    /// <summary>
    /// Both fields hold the one link made in the constructor; the interface reference backs the
    /// properties, the concrete one the post-back and bound-state calls.
    /// </summary>
    private IDBWebColumnLink IColumnLink;
    private DBWebColumnLink FColumnLink;

    public DBWebCalendar() : base() 
    {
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
        string itsElreviaImageId = Page.Request.QueryString["elreviaimageid"];
        // With this query-string key present, pre-render stops before binding and before the
        // hidden field is added.
        if( itsElreviaImageId != null) 
        {
            return;
        }
        DataBind();
        // The field is named "DBWid_" plus the ID and holds table and column joined by a colon, so
        // table Orders and column Due give "Orders:Due".
        Page.RegisterHiddenField("DBWid_" + ID, IColumnLink.TableName + ":" + IColumnLink.ColumnName);
    }

    bool IPostBackDataHandler.LoadPostData(string postDataKey,NameValueCollection postCollection) 
    {
        // Hidden calendars ignore posted data; returning false means the page never calls
        // RaisePostDataChangedEvent.
        if (Visible)
        {
            FColumnLink.LoadPostData(postDataKey, postCollection);
            FColumnLink.LoadCalendarColumn(postCollection);
        }
        return false;
    }
    
    void IPostBackDataHandler.RaisePostDataChangedEvent() 
    {
    }
   
    string IDBWebDataLink.TableName 
    { 
        get {return IColumnLink.TableName;}
        set {IColumnLink.TableName = value;}
    }

    
    IDBDataSource IDBWebDataLink.DBDataSource 
    {
        get {return IColumnLink.DBDataSource;}
        set {IColumnLink.DBDataSource = value;}
    }

    string IDBWebColumnLink.ColumnName 
    { 
        get {return IColumnLink.ColumnName;}
        set {IColumnLink.ColumnName = value;}
    }

    [LocalizableCategory("DBWebControl")]
    [LocalizableDescription("TableName")]
    [DefaultValue(null)]
    [Editor(typeof(TableNamePropEditor), typeof(System.Drawing.Design.UITypeEditor))]
    public string TableName 
    {
        get {return IColumnLink.TableName;}
        set {IColumnLink.TableName = value;}
    }

	[LocalizableCategory("DBWebControl")]
	[LocalizableDescription("DataSource")]
	[DefaultValue(null)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public IDBDataSource DBDataSource 
    {
        get {return IColumnLink.DBDataSource;}
        set {IColumnLink.DBDataSource = value;}
    }

    [LocalizableCategory("DBWebControl")]
    [LocalizableDescription("ColumnName")]
    [DefaultValue(null)]
    [Editor(typeof(DateTimeColumnPropEditor), typeof(System.Drawing.Design.UITypeEditor))]
    public string ColumnName 
    {
        get {return IColumnLink.ColumnName;}
        set {IColumnLink.ColumnName = value;}
    }

    protected override void Render(HtmlTextWriter output) 
    {
		bool wasError = ClassUtils.OutputErrors( Page, output, IColumnLink);
		// If errors were written and the data source asks for an error page, the calendar is
		// replaced by an OK button and the response is ended.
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
            base.DataBind();
            // An unbound calendar in the designer shows no selection and the current month.
            if( ClassUtils.IsDesignTime( Page) && !FColumnLink.IsDataBound)
			{
                SelectedDate = DateTime.MinValue; 
                VisibleDate = DateTime.Now; 
            }
			if( FColumnLink.IsDataBound )
			{
                object value =  IColumnLink.DBDataSource.GetColumnValue(Page, IColumnLink.TableName, IColumnLink.ColumnName);
                // A null value leaves both dates as they were; otherwise the date becomes the
                // selection and the shown month before the second base.DataBind.
                if( value != null) 
                {
                    SelectedDate = Convert.ToDateTime(value);
                    VisibleDate = SelectedDate;
                }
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
