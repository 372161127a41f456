/*
 * A list box that fills its items from a lookup table and selects the one matching a column value,
 * all through one DBWebLookupColumnLink made in the constructor. Public and explicit interface
 * properties forward to that link. Prerender rebinds the list and, when the lookup table differs
 * from the bound table, registers a hidden field with the table and column. Posted data goes to
 * the link, and Render ends the response when errors are set to be logged on an error page.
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
  ToolboxData("<{0}:DBWebListBox runat=server></{0}:DBWebListBox>"),
  Designer("Elrevia.Data.Web.DBWebControlDesigner"),
  ToolboxBitmap(typeof(DBWebListBox), "Elrevia.Data.Web.DBWebListBox.bmp")
  ]
  public class DBWebListBox : ListBox, IDBWebLookupColumnLink, IPostBackDataHandler{
    /// <summary>
    /// Both fields hold the same link: the interface-typed one backs the properties, and the
    /// concrete one backs LoadPostData and IsDataBound.
    /// </summary>
    private IDBWebLookupColumnLink IColumnLink;
    private DBWebLookupColumnLink FColumnLink;

    public DBWebListBox() : base() {
      FColumnLink = new DBWebLookupColumnLink(this);
      IColumnLink = FColumnLink;
    }

    protected override void OnInit(EventArgs e) {
      base.OnInit(e);
      // This registration makes LoadPostData run on every postback, even when no form key matches
      // this control.
      if(Page != null) Page.RegisterRequiresPostBack(this);
    }
  
    bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection) {
      // Posted data reaches the link only while the control is visible; the constant false keeps
      // the page from calling RaisePostDataChangedEvent.
      if(Visible) FColumnLink.LoadPostData(postDataKey, postCollection);
      return false;
    }

    void IPostBackDataHandler.RaisePostDataChangedEvent() {
    }

    string IDBWebDataLink.TableName {
      get{ return IColumnLink.TableName; }
      // These explicit setters assign every time, even when the value is unchanged.
      set{ IColumnLink.TableName = value; }
    }

    IDBDataSource IDBWebDataLink.DBDataSource {
      get{ return IColumnLink.DBDataSource; }
      set{ IColumnLink.DBDataSource = value; }
    }

    string IDBWebColumnLink.ColumnName {
      get{ return IColumnLink.ColumnName; }
      set{ IColumnLink.ColumnName = value; }
    }

    string IDBWebLookupColumnLink.DataTextField {
      get {return IColumnLink.DataTextField;}
      set {IColumnLink.DataTextField = value;}
    }

    string IDBWebLookupColumnLink.DataValueField {
      get {return IColumnLink.DataValueField;}
      set {IColumnLink.DataValueField = value;}
    }

    string IDBWebLookupColumnLink.LookupTableName {
      get{ return IColumnLink.LookupTableName; }
      set{ IColumnLink.LookupTableName = value; }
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
      // Hidden from designer serialization, so the designer never persists the data source
      // reference.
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
      // The setter updates both the base list and the link, so the base binding and the lookup use
      // the same text field, while the getter reports the link's value.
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

      // An image request, marked by any elreviaimageid value, returns before binding.
      String val = Page.Request.QueryString["elreviaimageid"];
      if (val != null) {
          // This is a call for an image, don't do anything
          return;
      }
      
      DataBind();            // databind here to set up the selection value
      // When the names differ, a field such as DBWid_lb1 holding Orders:CustID is written; equal
      // names, including two nulls, write nothing.
      if (TableName != LookupTableName) {
          Page.RegisterHiddenField("DBWid_"+ID, IColumnLink.TableName + ":" + IColumnLink.ColumnName);
      }
    }
      
    protected override void Render(HtmlTextWriter output) {
      bool hasErrors;
      hasErrors = ClassUtils.OutputErrors(Page, output, IColumnLink);
      // The data source is cast only when errors exist; on logOnErrorPage, Response.End cuts the
      // page off after the OK button.
      if(hasErrors && ((DBWebDataSource)IColumnLink.DBDataSource).ErrorOption == ErrorHtmlOption.logOnErrorPage) {
        ClassUtils.OutputOKButton(output);
        Page.Response.End();
      } else base.Render(output);
    }

    public override void DataBind() {
      try {
        string displayString;
        // Binding a null source and clearing Items resets the list, so repeated calls do not pile
        // up entries.
        DataSource = null; base.DataBind();
        Items.Clear();
        if (FColumnLink.IsDataBound) {
          // BindLookupControl works on this control and hands back the display string of the
          // current value; base.DataBind then loads Items from the resulting binding.
          displayString = ClassUtils.BindLookupControl(Page, FColumnLink, this);
          base.DataBind();
          if (displayString == null) {
            // A null display string puts an empty entry first and selects it, so no real row
            // appears chosen.
            Items.Insert(0, "");
            SelectedIndex = 0;
          }
          else {
            SelectedIndex = ClassUtils.CurrentLookupIndex(this, displayString);
          }
        }
      }
      catch(Exception E) {
        // At run time the failure is written into the page output; at design time it is rethrown
        // as a plain Exception with just the message.
        if(!ClassUtils.IsDesignTime(Page)) Page.Response.Write(ClassUtils.GetInternalError(Page, IColumnLink, E, ID));
        else throw new Exception(E.Message);
      }
    }
  }
}
