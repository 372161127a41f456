/*
 * Binds a web checkbox to one column of a table through a DBWebColumnLink. OnInit registers the
 * control for postback, and OnPreRender reads the column value into Checked and writes a hidden
 * field naming the table and column. On postback, LoadPostData hands the form data to the link and
 * records "off" in session when the box was not posted. Render writes any link errors first and
 * may end the response, and the TableName, ColumnName and DBDataSource properties read and write
 * straight through to the link.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms.Design;
using System.Design;
using System.Drawing.Design;
using System.Drawing;
using Elrevia.Data;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Elrevia.Data.Web
{
  [DesignerAttribute("Elrevia.Data.Web.DBWebControlDesigner")]
  [ToolboxDataAttribute("<{0}:DBWebCheckBox runat=server></{0}:DBWebCheckBox>")]
  [ToolboxBitmapAttribute(typeof(DBWebCheckBox), "Elrevia.Data.Web.DBWebCheckBox.bmp")]
  public class DBWebCheckBox : CheckBox, IDBWebColumnLink, IDBWebDataLink, IPostBackDataHandler
  {
    public DBWebCheckBox() : base() { 
      // Both fields hold the same link object: the interface view serves the properties, and the
      // concrete type serves LoadPostData, IsDataBound and AddToSession.
      FColumnLink = new DBWebColumnLink(this);
      IColumnLink = FColumnLink;
    }
    
    protected override void OnInit(EventArgs e)
    {
      base.OnInit(e);
      // Registering means LoadPostData runs on every postback, even when an unchecked box sends no
      // form value.
      if (this.Page != null)
        Page.RegisterRequiresPostBack(this);
    }

    protected override void OnPreRender(EventArgs args)
    {
      base.OnPreRender(args);
      // Don't need for images
      string elreviaImageId = Page.Request.QueryString["elreviaimageid"];
      // Requests carrying an elreviaimageid query value skip binding and the hidden field.
      if (elreviaImageId!=null)
        return;

      DataBind();
      // For ID "cb1" bound to Orders.Shipped, the hidden field "DBWid_cb1" carries
      // "Orders:Shipped".
      Page.RegisterHiddenField(
        "DBWid_" + this.ID, IColumnLink.TableName + ":" + IColumnLink.ColumnName); // <== Mark columns for postback     
    }

    // IPostBackDataHandler interface
    bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection)
    {
      if (Visible)
      {
        FColumnLink.LoadPostData(postDataKey, postCollection);
        // Browsers leave unchecked checkboxes out of the form data, so a missing entry is stored
        // as "off".
        if (postCollection[this.ID] == null)
          FColumnLink.AddToSession(TableName, this.ID, "off");
      }
      // Return true if handler needs to get notified of change
      return false;
    }
    void IPostBackDataHandler.RaisePostDataChangedEvent()
    {
    }

    // DBWebCheckBox properties
    [LocalizableCategory("DBWebControl")]
    [EditorAttribute(typeof(TableNamePropEditor), typeof(UITypeEditor))]
    [DefaultValue(null)]
    [LocalizableDescription("TableName")]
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

    [LocalizableDescription("DataSource")]
    [LocalizableCategory("DBWebControl")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [DefaultValue(null)]
    public IDBDataSource DBDataSource
    {
      get { return IColumnLink.DBDataSource; }
      set { IColumnLink.DBDataSource = value; }
    }

    [LocalizableCategory("DBWebControl")]
    [EditorAttribute(typeof(BooleanColumnPropEditor), typeof(UITypeEditor))]
    [DefaultValue(null)]
    [LocalizableDescription("ColumnName")]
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

    protected override void Render(HtmlTextWriter output) {
      bool errors = ClassUtils.OutputErrors(Page, output, IColumnLink);
      // If errors were written and the data source is set to logOnErrorPage, an OK button replaces
      // the checkbox and the response ends there.
      if (errors && (IColumnLink.DBDataSource as DBWebDataSource).ErrorOption==ErrorHtmlOption.logOnErrorPage) {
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
        if (ClassUtils.IsDesignTime(Page) || !FColumnLink.IsDataBound)
          Checked = false;
        base.DataBind();
        if (FColumnLink.IsDataBound)
        {
          // Resetting first leaves the box unchecked when the column value is null or does not
          // convert to true.
          Checked = false;
          Object obj = IColumnLink.DBDataSource.GetColumnValue(
            this.Page, IColumnLink.TableName, IColumnLink.ColumnName);
          if (obj!=null) {
            string val = obj.ToString();
            if (val==null || ClassUtils.ConvertToBoolean(val))
              Checked = true;
          }
          base.DataBind();
        }
      }
      catch(Exception e)
      {
        // At run time the error text goes into the page and the response ends; at design time only
        // the message is rethrown.
        if (!ClassUtils.IsDesignTime(Page)) {
          Page.Response.Write(ClassUtils.GetInternalError(Page, IColumnLink, e, this.ID));
          Page.Response.End();
        }
        else
          throw new Exception(e.Message);
      }
    }

    private IDBWebColumnLink IColumnLink;
    private DBWebColumnLink FColumnLink;
  }
}
