/*
 * A radio button list that takes its choices from a lookup table and checks the one matching a
 * column value, all through one DBWebLookupColumnLink. The constructor also builds a second,
 * stand-alone list bound to a three-row sample table. At design time with no data binding, Render
 * draws that sample list before the control's own output. Otherwise the control rebinds in
 * prerender, registers a hidden table:column field when the lookup table differs, and renders the
 * list or error output. Posted data goes to the link.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections.Specialized;

namespace Elrevia.Data.Web{
  [
  ToolboxData("<{0}:DBWebRadioButtonList runat=server></{0}:DBWebRadioButtonList>"),
  Designer("Elrevia.Data.Web.DBWebControlDesigner"),
  ToolboxBitmap(typeof(DBWebRadioButtonList), "Elrevia.Data.Web.DBWebRadioButtonList.bmp")
  ]
  public class DBWebRadioButtonList : RadioButtonList, IDBWebLookupColumnLink, IPostBackDataHandler{
    private IDBWebLookupColumnLink IColumnLink;
    private DBWebLookupColumnLink FColumnLink;

    /// <summary>
    /// This preview list is rendered only by Render, at design time and while the link is not data
    /// bound.
    /// </summary>
    private RadioButtonList FRadioButtonList;
    /// <summary>
    /// Sample data for the preview: one string column with three rows.
    /// </summary>
    DataTable dt;
    
    public DBWebRadioButtonList() : base() {
      FRadioButtonList = new RadioButtonList();
      
      dt = new DataTable();

      // The resource-named column serves as both text and value field, so each preview item's
      // value equals its text.
      String colName = BdwResources.GetString("defaultColumnName1");
      
      dt.Columns.Add(colName, Type.GetType("System.String"));
      for (int i = 0; i < 3; i++) {
          DataRow dr;
          dr = dt.NewRow();
          dt.Rows.Add(dr);
          // Each pass adds an empty row and then fills column 0; i = 0 gives value 1, and i = 2
          // gives value 3.
          dt.Rows[i][0] = "value " + Convert.ToString(i + 1);
      }

      FRadioButtonList.DataSource = dt;
      FRadioButtonList.DataTextField = colName;
      FRadioButtonList.DataValueField = colName;

      // One link object serves both fields: the interface-typed one for the properties, the
      // concrete one for LoadPostData and IsDataBound.
      FColumnLink = new DBWebLookupColumnLink(this);
      IColumnLink = FColumnLink;
    }

    protected override void OnInit(EventArgs e) {
      base.OnInit(e);
      // This asks the page to call LoadPostData on every postback, and only when the control is
      // placed on a page.
      if(Page != null) Page.RegisterRequiresPostBack(this);
    }
  
    bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection) {
      // Only a visible control passes posted data to the link; returning false keeps the page from
      // calling RaisePostDataChangedEvent.
      if(Visible) FColumnLink.LoadPostData(postDataKey, postCollection);
      return false;
    }

    void IPostBackDataHandler.RaisePostDataChangedEvent() {
    }

    string IDBWebDataLink.TableName {
      get{ return IColumnLink.TableName; }
      // These explicit setters write through without comparing against the current value.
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

    string IDBWebLookupColumnLink.LookupTableName {
      get{ return IColumnLink.LookupTableName; }
      set{ IColumnLink.LookupTableName = value; }
    }

    string IDBWebLookupColumnLink.DataValueField {
      get {return IColumnLink.DataValueField;}
      set {IColumnLink.DataValueField = value;}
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
      // Hidden from designer serialization, so this reference is not written out by the designer.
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
      set {
        // Setting the field on the base list as well lets base.DataBind show the same text field
        // that the link uses.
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

      // Any request carrying elreviaimageid skips binding and the hidden field.
      String val = Page.Request.QueryString["elreviaimageid"];
      if (val != null) {
          // This is a call for an image, don't do anything
          return;
      }
      
      DataBind();            // databind here to set up the selection value
      // For differing names, a control rb1 on Orders.CustID registers DBWid_rb1 = Orders:CustID;
      // equal or both-null names register nothing.
      if (TableName != LookupTableName) {
          Page.RegisterHiddenField("DBWid_"+ID, IColumnLink.TableName + ":" + IColumnLink.ColumnName);
      }
    }
      
    protected void SetBaseProperties() {
      // This copies this control's appearance, behavior and control settings onto the preview
      // list, so the sample looks like the configured control.
      ClassUtils.SetAppearanceProperties(FRadioButtonList, this);
      ClassUtils.SetBehaviorProperties(FRadioButtonList, this);
      ClassUtils.SetControlProps(FRadioButtonList, this);
    }

    protected override void Render(HtmlTextWriter output) {
      // The preview path binds the sample table and renders it, then still calls base.Render, so
      // the designer shows the sample rows followed by the control's own output.
      if(ClassUtils.IsDesignTime(Page) && !FColumnLink.IsDataBound) {
        SetBaseProperties();
        FRadioButtonList.DataBind();
        FRadioButtonList.RenderControl(output);
        base.Render(output);
      } else {
        bool hasErrors;
        hasErrors = ClassUtils.OutputErrors(Page, output, IColumnLink);
        // The data source is cast only when errors were written; with logOnErrorPage, Response.End
        // stops the page after the OK button.
        if(hasErrors && ((DBWebDataSource)IColumnLink.DBDataSource).ErrorOption == ErrorHtmlOption.logOnErrorPage) {
            ClassUtils.OutputOKButton(output);
            Page.Response.End();
        } else
            base.Render(output);
      }
    }

    public override void DataBind() {
      try {
        string displayString;
        // Binding a null source and clearing Items empties the list first, so each call rebuilds
        // it.
        DataSource = null; base.DataBind();
        Items.Clear();
        if (FColumnLink.IsDataBound) {
          // BindLookupControl gets this control and returns the display string of the current
          // value; base.DataBind then loads the items.
          displayString = ClassUtils.BindLookupControl(Page, FColumnLink, this);
          base.DataBind();
          if (displayString == null) {
            // Without a display string, a blank first entry is added and selected, so no real row
            // is shown as chosen.
            Items.Insert(0, "");
            SelectedIndex = 0;
          }
          else {
            SelectedIndex = ClassUtils.CurrentLookupIndex(this, displayString);
          }
        }
      }
      catch(Exception E) {
        // At run time the error is written into the response; at design time it is rethrown with
        // only its message.
        if(!ClassUtils.IsDesignTime(Page)) Page.Response.Write(ClassUtils.GetInternalError(Page, IColumnLink, E, ID));
        else throw new Exception(E.Message);
      }
    }
  }
}
