/*
 * A drop-down list that offers the rows of a lookup table and selects the entry that matches a
 * column value from a data source. Both tables are reached through one DBWebLookupColumnLink
 * created in the constructor. The public designer properties and the explicit interface members
 * all forward to that link. During prerender the control rebinds itself and may register a hidden
 * field naming its bound table and column. Posted data goes to the link, and Render either draws
 * the list or ends the response after writing errors.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections.Specialized;

namespace Elrevia.Data.Web{
  [
  ToolboxData("<{0}:DBWebDropDownList runat=server></{0}:DBWebDropDownList>"),
  Designer("Elrevia.Data.Web.DBWebControlDesigner"),
  ToolboxBitmap(typeof(DBWebDropDownList), "Elrevia.Data.Web.DBWebDropDownList.bmp")
  ]
  public class DBWebDropDownList : DropDownList, IDBWebLookupColumnLink, IPostBackDataHandler{
    /// <summary>
    /// Floor, in pixels, for the width that DataBind applies at design time.
    /// </summary>
    private const double minimumWidth = 80.0;
    /// <summary>
    /// Both fields hold the same link object: the interface-typed one serves the forwarding
    /// properties, and the concrete one serves LoadPostData and the IsDataBound checks.
    /// </summary>
    private IDBWebLookupColumnLink IColumnLink;
    private DBWebLookupColumnLink FColumnLink;

    public DBWebDropDownList() : base() {
      FColumnLink = new DBWebLookupColumnLink(this);
      IColumnLink = FColumnLink;
    }

    protected override void OnInit(EventArgs e) {
      base.OnInit(e);
      // Registering makes the page call LoadPostData on every postback, even when no posted key
      // matches this control; the null check skips this when the control has no page.
      if(Page != null) Page.RegisterRequiresPostBack(this);
    }
  
    bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection) {
      // Posted data reaches the link only while the control is visible; returning false means the
      // page never calls RaisePostDataChangedEvent, so no change event follows a postback.
      if(Visible) FColumnLink.LoadPostData(postDataKey, postCollection);
      return false;
    }

    void IPostBackDataHandler.RaisePostDataChangedEvent() {
    }

    string IDBWebDataLink.TableName {
      get{ return IColumnLink.TableName; }
      // Assigns only when SameValue reports a difference, so setting the current value again never
      // reaches the link.
      set{ if(!ClassUtils.SameValue(IColumnLink.TableName , value)) IColumnLink.TableName = value; }
    }

    IDBDataSource IDBWebDataLink.DBDataSource {
      get{ return IColumnLink.DBDataSource; }
      set{ IColumnLink.DBDataSource = value; }
    }

    string IDBWebColumnLink.ColumnName {
      get{ return IColumnLink.ColumnName; }
      set{ if(!ClassUtils.SameValue(IColumnLink.ColumnName , value)) IColumnLink.ColumnName = value; }
    }

    string IDBWebLookupColumnLink.DataTextField {
      get {return IColumnLink.DataTextField;}
      set {if(!ClassUtils.SameValue(IColumnLink.DataTextField , value)) IColumnLink.DataTextField = value;}
    }

    string IDBWebLookupColumnLink.LookupTableName {
      get{ return IColumnLink.LookupTableName; }
      set{ if(!ClassUtils.SameValue(IColumnLink.LookupTableName , value)) IColumnLink.LookupTableName = value; }
    }

    string IDBWebLookupColumnLink.DataValueField {
      get {return IColumnLink.DataValueField;}
      set {if(!ClassUtils.SameValue(IColumnLink.DataValueField , value)) IColumnLink.DataValueField = value;}
    }

    [ 
    DefaultValue(null), 
    LocalizableCategory("DBWebControl"),
    LocalizableDescription("TableName"),
    Editor(typeof(Elrevia.Data.Web.TableNamePropEditor),typeof(System.Drawing.Design.UITypeEditor))
    ]
    public string TableName {
      get{ return IColumnLink.TableName; }
      set{ IColumnLink.TableName = value; }
    }

    [ 
    DefaultValue(null), 
    LocalizableCategory("DBWebControl"), 
    LocalizableDescription("DataSource"), 
    DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden) 
    ]
    public IDBDataSource DBDataSource {
      // Because the property is hidden from designer serialization, the designer does not persist
      // this reference.
      get{ return IColumnLink.DBDataSource; }
      set{ IColumnLink.DBDataSource = value; }
    }

    [ 
    DefaultValue(null), 
    LocalizableCategory("DBWebControl"), 
    LocalizableDescription("ColumnName"),
	Editor(typeof(Elrevia.Data.Web.ColumnNamePropEditor),typeof(System.Drawing.Design.UITypeEditor))
    ]
    public string ColumnName {
      get{ return IColumnLink.ColumnName; }
      set{ IColumnLink.ColumnName = value; }
    }

    [ 
    DefaultValue(null), 
    LocalizableCategory("DBWebControl"),
    LocalizableDescription("LookupTableName"),
    Editor(typeof(Elrevia.Data.Web.TableNamePropEditor),
			typeof(System.Drawing.Design.UITypeEditor))
    ]
    public string LookupTableName {
      get{ return IColumnLink.LookupTableName; }
      set{ IColumnLink.LookupTableName = value; }
    }

    [ 
    DefaultValue(null), 
    LocalizableCategory("DBWebControl"),
    LocalizableDescription("DataTextField"),
    Editor(typeof(Elrevia.Data.Web.LookupColumnNamePropEditor),typeof(System.Drawing.Design.UITypeEditor))]
    public override string DataTextField {
      get {return IColumnLink.DataTextField;}
      // The getter reads the link, but the setter also writes the base list, so base.DataBind
      // shows the same field that the link looks up.
      set {
        base.DataTextField = value;
        IColumnLink.DataTextField = value;
      }
    }

    [ 
    DefaultValue(null), 
    LocalizableCategory("DBWebControl"),
    LocalizableDescription("DataValueField"), 
	Editor(typeof(Elrevia.Data.Web.LookupColumnNamePropEditor),typeof(System.Drawing.Design.UITypeEditor))
    ]
    public override string DataValueField {
      get {return IColumnLink.DataValueField;}
      set {
        base.DataValueField = value;
        IColumnLink.DataValueField = value;
      }
    }
    
    protected override void OnPreRender( EventArgs args) {
      base.OnPreRender(args);

      // A request that carries elreviaimageid, whatever its value, skips both binding and the
      // hidden field.
      String val = Page.Request.QueryString["elreviaimageid"];
      if (val != null) {
          // This is a call for an image, don't do anything
          return;
      }
      
      DataBind();            // databind here to set up the selection value
      // Strings compare by value, so equal or both-null names write no field; for example, ID ddl1
      // bound to Orders.CustID with another lookup table yields DBWid_ddl1 = Orders:CustID.
      if (TableName != LookupTableName) {
          Page.RegisterHiddenField("DBWid_"+ID, IColumnLink.TableName + ":" + IColumnLink.ColumnName);
      }
    }

    protected override void Render(HtmlTextWriter output) {
      bool hasErrors;
      hasErrors = ClassUtils.OutputErrors(Page, output, IColumnLink);
      // The cast runs only after errors were written, because && short-circuits; Response.End then
      // stops the page right after the OK button.
      if(hasErrors && ((DBWebDataSource)IColumnLink.DBDataSource).ErrorOption == ErrorHtmlOption.logOnErrorPage) {
        ClassUtils.OutputOKButton(output);
        Page.Response.End();
      } else base.Render(output);
    }

    public override void DataBind() {
      try {
        string displayString;

        // Binding with a null DataSource and then clearing Items drops any earlier entries, so
        // each call rebuilds the list from nothing.
        DataSource = null;
        if (ClassUtils.IsDesignTime(Page) && !FColumnLink.IsDataBound) {
          // Set the minimum width for the component (only at design time and when there is no
          // DBDataSource)
          if (Width.Value < minimumWidth){
            // This applies only at design time with no data binding; an unset width, whose Value
            // is 0, becomes 80 pixels.
            Width = new Unit(minimumWidth);
          }
        }
        base.DataBind();
        
        Items.Clear();
        if (FColumnLink.IsDataBound) {
          // BindLookupControl is given this control and returns the display string of the current
          // value; the second base.DataBind fills Items from the binding as it stands afterwards.
          displayString = ClassUtils.BindLookupControl(Page, FColumnLink, this);
          base.DataBind();
          if (displayString == null) {
            // With no display string, a blank entry is inserted at index 0 and selected, so the
            // list shows nothing chosen instead of the first lookup row.
            Items.Insert(0, "");
            SelectedIndex = 0;
          }
          else {
            SelectedIndex = ClassUtils.CurrentLookupIndex(this, displayString);
          }
        }
      }
      catch(Exception E) {
        // At run time the error text is written into the response and the page carries on; at
        // design time a new exception carrying only the message is thrown, so the original type
        // and stack are lost.
        if(!ClassUtils.IsDesignTime(Page)) Page.Response.Write(ClassUtils.GetInternalError(Page, IColumnLink, E, ID));
        else throw new Exception(E.Message);
      }
    }
  }
}
