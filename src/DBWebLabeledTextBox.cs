/*
 * Shows a caption label and a text box inside one panel and binds the text box to a data-source
 * column through a column link. Layout state (caption position, text-box share of the width as a
 * percent string, panel size) is turned into child widths by LabelAndTextSize whenever one of
 * these changes. Caption colors and font flags are kept in fields and copied onto the label only
 * when LabelAndTextSize or DataBind runs. Pre-render binds the control and, unless it is
 * read-only, registers a hidden field naming table and column. Render builds the panel's HTML in
 * the Text property and writes it, or writes an error page.
 */
#pragma warning disable 1591 // Disable missing Xml comment warnings

namespace Elrevia.Data.Web
{
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.ComponentModel;
using System.Drawing;
using System.Collections.Specialized;
using System.IO;

[ToolboxBitmap(typeof(DBWebLabeledTextBox), "Elrevia.Data.Web.DBWebLabeledTextBox.bmp")]
[System.ComponentModel.Designer("Elrevia.Data.Web.DBWebControlDesigner")]
[ToolboxData("<{0}:DBWebLabeledTextBox runat=server></{0}:DBWebLabeledTextBox>")]
public class DBWebLabeledTextBox : WebControl, IDBWebColumnLink, IPostBackDataHandler
{
    /// <summary>
    /// Parses the number before the first "%" and returns it only when it lies in 1 to 100, so
    /// "50%" gives 50. "150%" and "0%" give -1, and so does a string without "%", because Substring
    /// then throws and the catch swallows it.
    /// </summary>
    private int PercentValue(string s) 
    {
        try 
        {
            int i = s.IndexOf("%");
            String e = s.Substring(0, i);
            int j = Convert.ToInt32(e);
            if (j > 0 && j < 101)
                return j;
        }
        catch {};

        return -1;
    }

    /// <summary>
    /// Starting panel width in pixels, used by the constructor.
    /// </summary>
    private const int minWidth = 120;

    private string FTextBoxPortion;
    private LabelPosition FLabelPosition;
    private Label FLabel;
    private Panel FPanel;
    const string childPrefix = "TB_";
    private Color FCaptionBackColor;
    private Color FCaptionForeColor;
    private DBWebColumnLink FColumnLink;
    private IDBWebColumnLink IColumnLink;
    /// <summary>
    /// Returns "TB_" followed by the control ID; DataBind gives the inner text box the plain ID
    /// instead.
    /// </summary>
    public string ControlID()
    {
        return ChildPrefix + ID;
    }

    const string defaultTextBoxPortion = "100%";
    private TextBox FTextBox;
    private bool FReadOnly;
    private bool FCaptionFontBold;
    private bool FCaptionFontItalic;
    private bool FCaptionFontUnderline;
    private bool FCaptionFontOverline;
    private FontUnit FCaptionFontSize;

    public DBWebLabeledTextBox(): base()
    {
        FTextBox = new TextBox();
        FLabel = new Label();
        FPanel = new Panel();
        FTextBoxPortion = defaultTextBoxPortion;
        FLabelPosition = LabelPosition.LabelToLeft;
        FColumnLink = new DBWebColumnLink(this);
        IColumnLink = FColumnLink;
        FReadOnly = false;
        // The starting 118-pixel text box width lasts only until LabelAndTextSize runs on the next
        // line. With the label to the left and a 100% portion, that call widens the text box to
        // the full 120 less twice the panel border.
        FPanel.Width = minWidth;
        FTextBox.Width = 118;
        LabelAndTextSize();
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
        //  We want to make sure that the controls children's properties are all DataBound, so we call the DataBind method here.
        DataBind();
        // Read-only boxes get no "DBWid_" hidden field; others record "table:column" under the
        // control ID.
        if (!ReadOnly)
            Page.RegisterHiddenField("DBWid_" + ID, IColumnLink.TableName + ":" + IColumnLink.ColumnName);
    }

    protected override void OnInit(EventArgs e) 
    {
        base.OnInit(e);
        if( Page != null ) 
        {
            Page.RegisterRequiresPostBack(this);
        }
    }

    bool IPostBackDataHandler.LoadPostData(string postDataKey,NameValueCollection postCollection) 
    {
        // Posted data is forwarded to the link only while visible. Returning false means the page
        // never calls RaisePostDataChangedEvent.
        if (Visible)
        {
            FColumnLink.LoadPostData(postDataKey, postCollection);
        }
        return false;
    }

    void IPostBackDataHandler.RaisePostDataChangedEvent() 
    {
    }

    [LocalizableCategory("Layout")]
    public override Unit Width 
    { 
        get { return FPanel.Width; }
        // The width is stored on both the control and the panel, and the children are resized from
        // the panel width. Height below updates the panel but triggers no resize.
        set
        {
            base.Width = value;
            FPanel.Width = value;
            LabelAndTextSize();
        }
    } 

    [LocalizableCategory("Layout")]
    public override Unit Height
    { 
        get { return FPanel.Height;  }
        set
        {
            base.Height = value;
            FPanel.Height = value;
        }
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
	[Editor(typeof(ColumnNamePropEditor), typeof(System.Drawing.Design.UITypeEditor))]
	public string ColumnName
	{ 
		get {return IColumnLink.ColumnName;}
		set {IColumnLink.ColumnName = value;}
	}

    [LocalizableCategory("Behavior")]
    [LocalizableDescription("ReadOnly")]
    [DefaultValue(false)]
    public bool ReadOnly
    { 
        get { return FReadOnly;  }
        set
        {
            FReadOnly = value;
        }
    } 

    protected string ChildPrefix
        {
        get { return childPrefix; }
        }

    [LocalizableDescription("CaptionPI")]
    [LocalizableCategory("Caption")]
    [DefaultValue("")]
    public string Caption
    { 
        get { return FLabel.Text;  }
        set
        {
            if (FLabel.Text != value)
            { 
            FLabel.Text = value;
                // The first caption set while the portion is still the 100% default halves it to
                // 50%, so the label gets room beside the text box. A portion chosen earlier is
                // kept.
                if (FTextBoxPortion == defaultTextBoxPortion)
                FTextBoxPortion = "50%";
                LabelAndTextSize();
            }
        }
        
    } 

    [LocalizableDescription("CaptionPosition")]
    [LocalizableCategory("Caption")]
    [DefaultValue("LabelPosition.LabelOnTop")]
    public LabelPosition CaptionPosition
    {
        get { return FLabelPosition; }
        set
        {
            FLabelPosition = value;
            LabelAndTextSize();
        }
    }
    
    [LocalizableDescription("TextPortion")]
    [LocalizableCategory("Caption")]
    [DefaultValue(defaultTextBoxPortion)]
    public string TextBoxPortion 
    {
        get { return FTextBoxPortion; }
        set
        {
            if (FTextBoxPortion != value)
            {
                // A bare number gets "%" appended, so "30" becomes "30%" and is stored. Values
                // outside 1 to 100, such as "0" or "120", are rejected and the old portion stays,
                // but the layout is still recomputed.
                int i = value.IndexOf("%");
                if (i < 0)
                {
                    value += "%";
                }  
            
                if (PercentValue(value) != -1)
                {
                    FTextBoxPortion = value;
                }
                LabelAndTextSize();
            }
        }
    }
    
    [LocalizableDescription("CaptionBackColor")]
    [LocalizableCategory("Caption")]
    public Color CaptionBackColor
    { 
        get { return FCaptionBackColor;  }
        set
        {
            FCaptionBackColor = value;
        }
    } 

    [LocalizableCategory("Caption")]
    [LocalizableDescription("CaptionForeColor")]
    public Color CaptionForeColor
    { 
        get { return FCaptionForeColor;  }
        set
        {
            FCaptionForeColor = value;
        }
    } 

    [LocalizableCategory("Caption")]
    [LocalizableDescription("CaptionFontItalic")]
    public bool CaptionFontItalic
    { 
        get { return FCaptionFontItalic;  }
        set
        {
            FCaptionFontItalic = value;
        }
    } 
	
    [LocalizableDescription("CaptionFontUnderline")]
    [LocalizableCategory("Caption")]
    public bool CaptionFontUnderline
    { 
        get { return FCaptionFontUnderline;  }
        set
        {
            FCaptionFontUnderline = value;
        }
    } 

    [LocalizableDescription("CaptionFontOverLine")]
    [LocalizableCategory("Caption")]
    public bool CaptionFontOverline
    { 
        get { return FCaptionFontOverline;  }
        set
        {
            FCaptionFontOverline = value;
        }
    } 

    [LocalizableCategory("Caption")]
    [LocalizableDescription("CaptionFontSize")]
    public FontUnit CaptionFontSize
    { 
        get { return FCaptionFontSize;  }
        set
        {
            FCaptionFontSize = value;
        }
    } 
    
    [LocalizableCategory("Caption")]
    [LocalizableDescription("CaptionFontBold")]
    public bool CaptionFontBold
    { 
        get { return FCaptionFontBold;  }
        set
        {
            FCaptionFontBold = value;
        }
    } 

    /// <summary>
    /// Copies the caption colors onto the label; it runs at the start of every LabelAndTextSize
    /// call.
    /// </summary>
    void SetLabelProps()
    {
        FLabel.BackColor = FCaptionBackColor;
        FLabel.ForeColor = FCaptionForeColor;
    }

	/// <summary>Sets the width of a control to its portion of the panel width.</summary>
    void SetControlSize(WebControl control, int portion)
	{
        double p = Convert.ToDouble(portion) / 100;
		// The portion of the panel width, less the border on both sides. A 200-pixel panel with a
		// 2-pixel border at 40% gives 200 × 0.4 − 4 = 76.
		double datumWidth = FPanel.Width.Value * p - FPanel.BorderWidth.Value * 2;
		control.Width = new Unit(datumWidth);
	}

    void LabelAndTextSize()
    {
        SetLabelProps();
        // Label above or below: the label and the text box each take the full panel width less
        // both borders, and the panel may wrap.
        double adjustWidth = FPanel.BorderWidth.Value * 2;
        //label above or below
        if (FLabelPosition == LabelPosition.LabelAbove || FLabelPosition == LabelPosition.LabelBelow)
        {
            FPanel.Wrap = true;
            FTextBox.Width = new Unit(FPanel.Width.Value-adjustWidth);
            FLabel.Width = new Unit(FPanel.Width.Value -adjustWidth);
            return;
        }

        //label beside
        FPanel.Wrap = false;
        // Label beside: the panel doesn't wrap. The text box takes its percent, falling back to 50
        // if the portion fails to parse. The label takes the rest, 100 − percent, only when there
        // is a caption.
        int percent = PercentValue(FTextBoxPortion);
        if (percent == -1)
            percent = 50;

        SetControlSize(FTextBox, percent);
        if (!ClassUtils.IsEmpty(Caption))
            SetControlSize(FLabel, 100 - percent);

    }

    /// <summary>
    /// Copies the caption font flags and size onto the label; DataBind calls it only when the label
    /// has text.
    /// </summary>
    void SetLabelFont()
	{
        FLabel.Font.Bold = FCaptionFontBold;
        FLabel.Font.Italic = FCaptionFontItalic;
        FLabel.Font.Overline = FCaptionFontOverline;
        FLabel.Font.Underline = FCaptionFontUnderline;
		FLabel.Font.Size = FCaptionFontSize;
    }

    public override void DataBind() 
    {
        try 
        {
            // The text box takes the read-only flag and this control's ID before binding, so
            // base.DataBind sees them.
            FTextBox.ReadOnly = FReadOnly;
            FTextBox.ID = ID; //from TB_ID to ID
            
            base.DataBind();

            ClassUtils.SetBehaviorProperties(FPanel, this);
            ClassUtils.SetOuterAppearanceProperties(FPanel, this);
            ClassUtils.SetSizeProperties(FPanel, this);
            if (!ClassUtils.IsEmpty(FLabel.Text))
            {
                ClassUtils.SetInnerAppearanceProperties(FLabel, this);
                SetLabelFont();
                // With a caption present, the text is cleared here. It comes back below only when
                // a data source is set and the link is bound.
                FTextBox.Text = null;
            }
            if (IColumnLink.DBDataSource != null && FColumnLink.IsDataBound)
            {
                ClassUtils.SetBehaviorProperties(FTextBox, this);
                ClassUtils.SetInnerAppearanceProperties(FTextBox, this);
                ClassUtils.SetSizeProperties(FTextBox, this);
    			
                object value = IColumnLink.DBDataSource.GetColumnValue(Page, IColumnLink.TableName, IColumnLink.ColumnName);
                // A null column value empties the text box; any other value is converted to its
                // string form.
                if (value != null)
                { 
                    FTextBox.Text = Convert.ToString(value);
                }	
                else
                {
                    FTextBox.Text = "";
                }	
                FTextBox.DataBind();
                // Widths are recomputed after the size properties have been copied onto the text
                // box.
                LabelAndTextSize();
            }			
        }	
        catch(Exception e)
        {
            // At run time the error is written into the page as HTML. At design time a new
            // exception carrying only the message is thrown.
            if (!ClassUtils.IsDesignTime(Page))
                Page.Response.Write(ClassUtils.GetInternalError (Page, IColumnLink, e, ID));
            else
                throw new Exception(e.Message);
        }
    }

    /// <summary>
    /// Paints the control.
    /// </summary>
    /// <param name="output">The writer that receives the HTML of the control</param>
    protected override void Render(HtmlTextWriter output) 
    {
        bool wasError = ClassUtils.OutputErrors( Page, output, IColumnLink);
        // If errors were written and the data source asks for an error page, an OK button replaces
        // the control and the response is ended.
        if( !wasError || ((DBWebDataSource)IColumnLink.DBDataSource).ErrorOption != ErrorHtmlOption.logOnErrorPage )
        {
            output.Write(Text);
        }
        else
        {
            ClassUtils.OutputOKButton( output);
            Page.Response.End();
        }
    }

    
    /// <summary>
    /// Create an html representation of the web control 
    /// </summary>
    /// <returns>string</returns>
    protected string  Text
    {

        get
        {
            StringWriter writer = new StringWriter();
            HtmlTextWriter writer2 = new HtmlTextWriter(writer);

            // The panel is styled from this control's style and rendered into a string, which
            // Render writes out.
            ClassUtils.AddStyleToWebControl(FPanel, Style);
                
            FPanel.RenderBeginTag(writer2);
                // Without a caption, the text box takes the whole control's width and height.
                if (ClassUtils.IsEmpty(FLabel.Text)) 
                {
                    FTextBox.Width = Width;
                    FTextBox.Height = Height;
                }
                // the LabelPosition is oversimplified. 
                if (FLabelPosition == LabelPosition.LabelAbove ||
                    FLabelPosition == LabelPosition.LabelToLeft) 
                {
                    if (!ClassUtils.IsEmpty(FLabel.Text)) 
                        FLabel.RenderControl(writer2);
                    // Above and to the left render the label first. Any other position, LabelBelow
                    // included, renders the text box first.
                    FTextBox.RenderControl(writer2);
                }
                else
                {
                    FTextBox.RenderControl(writer2);
                    if (!ClassUtils.IsEmpty(FLabel.Text)) 
                        FLabel.RenderControl(writer2);
                }    
                FPanel.RenderEndTag(writer2);
                return writer.ToString();
            }
        }
    }
}

#pragma warning restore 1591
