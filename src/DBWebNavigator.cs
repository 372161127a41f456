namespace Elrevia.Data.Web
{
	using System;
	using System.ComponentModel;
	using System.Drawing.Design;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;

	[Designer("Elrevia.Data.Web.DBWebControlDesigner")]
	[ToolboxData("<{0}:DBWebNavigator runat=server></{0}:DBWebNavigator>")]
	public class DBWebNavigator : WebControl, IDBWebDataLink, INavigatorDesignAccess, IPostBackDataHandler
	{
		private const string defaultImagesVirtualPath = "images";

		/// <summary>
		/// Post-field suffixes read by PageStateManager.GetClientAction, in the order shown.
		/// </summary>
		private static readonly string[] actions = new string[]
			{ "First", "Prev", "Next", "Last", "Insert", "Delete", "Undo", "UndoAll", "ApplyToServer", "RefreshData" };

		// Captions of text buttons and alt texts of image buttons, same order as actions.
		private static readonly string[] captions = new string[]
			{ "|<", "<", ">", ">|", "+", "-", "Undo", "Undo All", "Apply", "Refresh" };

		// Image files per action, same order as actions.
		private static readonly string[] imageFiles = new string[]
			{ "first.gif", "prev.gif", "next.gif", "last.gif", "insert.gif", "delete.gif",
			"undo.gif", "undoall.gif", "apply.gif", "refresh.gif" };

		#region --- Implementation -----------------------------------------
		private DBWebDataLink FDataLink;
		private IDBWebDataLink IDataLink;
		private ButtonType FButtonType;
		private string FImagesVirtualPath;
		// Action of the button posted in this request, or null.
		private string FClickedAction;

		public DBWebNavigator() : base()
		{
			FDataLink = new DBWebDataLink(this);
			IDataLink = FDataLink;
			FButtonType = ButtonType.Button;
			FImagesVirtualPath = defaultImagesVirtualPath;
			FClickedAction = null;
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			// The buttons post under "<TableName>:<Action>", never under this control's name, so
			// registering is what makes LoadPostData run.
			if (Page != null)
				Page.RegisterRequiresPostBack(this);
		}

		/// <summary>
		/// Image URL of one action. A relative path is taken from the application root;
		/// "~/...", rooted and absolute URLs are kept.
		/// </summary>
		protected string GetImageUrl(int index)
		{
			string path = ImagesVirtualPath;
			if (ClassUtils.IsEmpty(path))
				path = defaultImagesVirtualPath;
			path = path.Replace('\\', '/').TrimEnd('/');
			string url = path + "/" + imageFiles[index];
			if (ClassUtils.IsDesignTime(Page))
				return url;
			if (url.StartsWith("/") || url.IndexOf("://") >= 0)
				return url;
			if (url.StartsWith("~"))
				return ResolveUrl(url);
			return ResolveUrl("~/" + url);
		}

		protected void RenderButton(HtmlTextWriter output, int index)
		{
			string name = IDataLink.TableName + ":" + actions[index];
			// Link buttons would need script to post, so they render as plain buttons.
			if (FButtonType == ButtonType.Image)
			{
				output.AddAttribute(HtmlTextWriterAttribute.Type, "image");
				output.AddAttribute(HtmlTextWriterAttribute.Name, name);
				output.AddAttribute(HtmlTextWriterAttribute.Src, GetImageUrl(index));
				output.AddAttribute(HtmlTextWriterAttribute.Alt, captions[index]);
				output.AddAttribute(HtmlTextWriterAttribute.Title, captions[index]);
			}
			else
			{
				output.AddAttribute(HtmlTextWriterAttribute.Type, "submit");
				output.AddAttribute(HtmlTextWriterAttribute.Name, name);
				output.AddAttribute(HtmlTextWriterAttribute.Value, captions[index]);
			}
			if (!IsEnabled)
				output.AddAttribute(HtmlTextWriterAttribute.Disabled, "disabled");
			// AddAttribute encodes the values.
			output.RenderBeginTag(HtmlTextWriterTag.Input);
			output.RenderEndTag();
		}
		#endregion

		#region --- IDBWebDataLink Members ---------------------------------
		string IDBWebDataLink.TableName
		{
			get { return IDataLink.TableName; }
			set	{ IDataLink.TableName = value; }
		}

		IDBDataSource IDBWebDataLink.DBDataSource
		{
			get	{ return IDataLink.DBDataSource; }
			set { IDataLink.DBDataSource = value; }
		}
		#endregion

		#region --- INavigatorDesignAccess Members -------------------------
		string INavigatorDesignAccess.GetDefaultImagesVirtualPath()
		{
			return defaultImagesVirtualPath;
		}

		// The designer looks for this file to find the template images folder.
		string INavigatorDesignAccess.GetButtonFileName()
		{
			return imageFiles[0];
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
				return IDataLink.TableName;
			}
			set
			{
				IDataLink.TableName = value;
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
		DefaultValue(null),
		LocalizableDescription("DataSource"), LocalizableCategory("DBWebControl")]
		public IDBDataSource DBDataSource
		{
			get
			{
				return IDataLink.DBDataSource;
			}
			set
			{
				IDataLink.DBDataSource = value;
			}
		}

		/// <summary>
		/// Button: text submit buttons; Image: image buttons from ImagesVirtualPath; Link renders
		/// as Button. The designer watches this name to set up the images folder.
		/// </summary>
		[LocalizableCategory("DBWebControl"),
		DefaultValue(ButtonType.Button),
		LocalizableDescription("ButtonType")]
		public ButtonType ButtonType
		{
			get
			{
				return FButtonType;
			}
			set
			{
				FButtonType = value;
			}
		}

		/// <summary>
		/// Folder of the button images, relative to the application.
		/// </summary>
		[LocalizableCategory("DBWebControl"),
		DefaultValue(defaultImagesVirtualPath),
		LocalizableDescription("ImagesVirtualPath")]
		public string ImagesVirtualPath
		{
			get
			{
				return FImagesVirtualPath;
			}
			set
			{
				FImagesVirtualPath = value;
			}
		}
		#endregion

		#region --- Events -------------------------------------------------
		public event DBWebNavigatorEvent OnButtonClick;
		#endregion

		#region --- IPostBackDataHandler Members ---------------------------
		bool IPostBackDataHandler.LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
		{
			FClickedAction = null;
			if (!Visible)
				return false;
			FDataLink.LoadPostData(postDataKey, postCollection);
			if (ClassUtils.IsEmpty(IDataLink.TableName))
				return false;
			// Text buttons post "<TableName>:<Action>", image buttons "<TableName>:<Action>.x".
			for (int i = 0; i < actions.Length; i++)
			{
				if (ClassUtils.PostCollectionHasValue(postCollection, IDataLink.TableName, actions[i]))
				{
					FClickedAction = actions[i];
					return true;
				}
			}
			return false;
		}

		// The click is raised in OnPreRender, once the data source is bound and has applied
		// the action.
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
			if (FClickedAction != null && OnButtonClick != null && IDataLink.DBDataSource != null)
				OnButtonClick(this, new DBWebButtonClickArgs(FClickedAction,
					IDataLink.DBDataSource.GetTableOrView(Page, IDataLink.TableName)));
		}

		protected override void Render(HtmlTextWriter output)
		{
			bool errorExists = ClassUtils.OutputErrors(Page, output, IDataLink);
			// Non-DBWebDataSource sources cast to null and throw here when an error exists.
			if (errorExists && ((IDataLink.DBDataSource as DBWebDataSource).ErrorOption == ErrorHtmlOption.logOnErrorPage))
			{
				ClassUtils.OutputOKButton(output);
				Page.Response.End();
			}
			else
				base.Render(output);
		}

		// The outer span (ID, style) comes from base.Render; the buttons go inside it.
		protected override void RenderContents(HtmlTextWriter output)
		{
			for (int i = 0; i < actions.Length; i++)
			{
				if (i > 0)
					output.Write(" ");
				RenderButton(output, i);
			}
		}
		#endregion
	}
}
