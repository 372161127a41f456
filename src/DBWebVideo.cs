/*
 * Plays a video clip taken from a data column, as an old-style image tag with a dynsrc attribute
 * wrapped in a panel. DataBind reads the column value through the column link. A string value is
 * used directly as the clip URL. A byte array is either written to a temporary file (at design
 * time or when UseCacheFile is set) or kept in the session. In the session case the clip is served
 * by a second request to the same page carrying elreviaimageid, which OnPreRender answers. The
 * file also holds IIS virtual directory helpers, name constants, resource lookup and a localizable
 * category attribute.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI;
using System.Web.SessionState;
using System.Web.UI.WebControls;
using System.Collections.Specialized;
using System.IO;

namespace Elrevia.Data.Web
{
	/// <summary>
	/// Web control that plays a video clip taken from a database column
	/// </summary>
	[ToolboxData("<{0}:DBWebVideo runat=server></{0}:DBWebVideo>")]
	[ToolboxBitmap(typeof(DBWebVideo),"Elrevia.Data.Web.DBWebVideo.bmp")]
	[DefaultProperty("Text"),
	 Designer("Elrevia.Data.Web.DBWebControlDesigner")]
	public class DBWebVideo : System.Web.UI.WebControls.WebControl,IDBWebColumnLink,IDBWebDataLink,IPostBackDataHandler
	{
		/// <summary>
		/// Prefix of every temporary clip file name; TempFile + ID is also the pattern
		/// DeleteTempFiles searches for.
		/// </summary>
		private const string TempFile = "_BrlndSnd";
		private const string mpgExt = ".mpg";
		private const string mpegExt = ".mpeg";
		private const string aviExt = ".avi";

		/// <summary>
		/// Value written into dynsrc by Text: the column string, a file or application URL from
		/// SetUrlAndFileName, or the page URL with ?elreviaimageid=ID.
		/// </summary>
		private string VideoUrl;
		/// <summary>
		/// Holds a bare file name while SetUrlAndFileName searches for a free name, then the full
		/// physical path used by CreateImageFile and the delete helpers.
		/// </summary>
		private string physicalVideoFile;
		bool FUseCacheFile = false;

		private DBWebColumnLink ColumnLink = null;
		IDBWebColumnLink IColumnLink = null;
		private bool bTempFileNameSet =false;
		private string FExtension = mpgExt;
		private Panel FPanel = null;
		/// <summary>
		/// Written as the loop attribute exactly as stored, including the default -1.
		/// </summary>
		private int FLoops = -1;
		private ClipStartMode FStartMode = ClipStartMode.ePageOpen;
		private string FAlternateText = null;
		/// <summary>
		/// ColumnLink and IColumnLink are the same object; all table, column and data source
		/// properties forward to it. FPanel is never added to Controls and is rendered by hand in
		/// Text.
		/// </summary>
		public DBWebVideo()
			: base()
		{
			ColumnLink = new DBWebColumnLink(this);
			IColumnLink = ColumnLink;
			FPanel = new Panel();
		}

		/// <summary>
		/// Registering makes the page call LoadPostData on every postback, even though the rendered
		/// markup holds no input field for this control.
		/// </summary>
		protected override void OnInit(EventArgs e) {
			base.OnInit(e);
			if (Page != null) {
				Page.RegisterRequiresPostBack(this);
			}
		}
		/// <summary>
		/// Only the design-time file is removed here; runtime files are left for DeleteTempFiles or
		/// the next SetUrlAndFileName in the same session.
		/// </summary>
		public override void Dispose()
		{
			if (ClassUtils.IsDesignTime(Page))
				DeleteTempFile();
			base.Dispose();
		}
		/// <summary>
		/// Size is copied to FPanel as well, because the panel is the element that actually gets
		/// rendered around the clip.
		/// </summary>
		[LocalizableCategory("Layout")]
		public override Unit Width
		{
			get {return base.Width;}
			set
			{
				base.Width = value;
				FPanel.Width = value;
			}
		}

		[LocalizableCategory("Layout")]
		public override Unit Height
		{
			get {return base.Height;}
			set
			{
				base.Height = value;
				FPanel.Height = value;
			}
		}

		/// <summary>
		/// number of times the clip should loop
		/// </summary>
		[DefaultValue(-1),
		LocalizableCategory("Video"),
		LocalizableDescription("Loops")]
		public int Loops
		{
			get { return FLoops; }
			set { FLoops = value; }
		}

		/// <summary>
		/// clip starting mode
		/// </summary>
		[DefaultValue(ClipStartMode.ePageOpen),
		LocalizableCategory("Video"),
		LocalizableDescription("StartMode")]
		public ClipStartMode StartMode
		{
			get { return FStartMode; }
			set { FStartMode = value; }
		}

		/// <summary>
		/// alternate text to display when the video is not available
		/// </summary>
		[DefaultValue(null),
		LocalizableCategory("Video"),
		LocalizableDescription("AlternateText")]
		public string AlternateText
		{
			get { return FAlternateText; }
			set { FAlternateText = value; }
		}
		/// <summary>
		/// Chooses a free file name and builds the URL that points at it. At design time the file
		/// goes in the current directory, named TempFile + ID. At runtime it goes in the
		/// application's physical folder. The parent row comes from the session key TableName +
		/// "ParentRow"; a missing or negative value gives "_". Example: ID "v", parent row 4, index
		/// 2 gives "_BrlndSndv" + cache key + "4_2.mpg".
		/// </summary>
		protected void SetUrlAndFileName(int ImageIndex)
		{
			string FilePath;
			string BaseVideoName;
			if(ClassUtils.IsDesignTime(Page))
			{
				FilePath = System.IO.Directory.GetCurrentDirectory() + @"\";
				BaseVideoName = TempFile + ID;
			}
			else
			{
				object zParentRow;
				zParentRow = Page.Session[TableName + "ParentRow"];
				string sParentRow = "_";
				if(zParentRow != null)
				{
					int nParentRow = Convert.ToInt32(zParentRow);
					if(nParentRow >= 0)
					{
						sParentRow = Convert.ToString(nParentRow) + "_";
					}
				}

				FilePath= Page.Request.PhysicalApplicationPath;
				// The name joins the control ID, the session's cache file key, parent row and image
				// index, so each session and row gets its own file. The prefix TempFile + ID is also
				// the pattern DeleteTempFiles matches on.
				BaseVideoName = TempFile + ID + ClassUtils.GetCacheFileKey(Page) + sParentRow + Convert.ToString(ImageIndex);
				// Clear out any existing file name
				object oldFileName = Page.Session[ID+"ElreviaImageFile"];
				if(oldFileName != null)
					DeleteFile(Convert.ToString(oldFileName));
			}
			int i = 1;
			physicalVideoFile = BaseVideoName + FExtension;
			
			// Loops until no file sits at the chosen name. A failed delete moves to the next
			// suffixed name, e.g. "..._3.mpg" then "..._31.mpg" then "..._32.mpg". A file that is
			// deleted keeps the same name for the next check.
			while(System.IO.File.Exists(FilePath + physicalVideoFile))
			{
				if(DeleteFile(FilePath + physicalVideoFile) == false)
				{
					physicalVideoFile = BaseVideoName + Convert.ToString(i) + FExtension;
					i++;
				}
			}

			if(ClassUtils.IsDesignTime(Page))
			{
				if(FilePath.IndexOf(":") == 1)
					this.VideoUrl = "file:///" + FilePath.Substring(3) + physicalVideoFile;
				else
					this.VideoUrl = "file:///" + FilePath + physicalVideoFile;
				physicalVideoFile = FilePath + physicalVideoFile;
			}
			else
			{
				this.VideoUrl = Page.Request.Url.Scheme + "://" + Page.Request.Url.Authority + Page.Request.ApplicationPath.TrimEnd('/') + "/" + physicalVideoFile;
				physicalVideoFile = FilePath + physicalVideoFile;
				Page.Session[ID+"ElreviaImageFile"] = physicalVideoFile;
			}
			bTempFileNameSet = true;
		}
		/// <summary>
		/// Explicit interface members forward to the column link. The interface ColumnName setter
		/// also drops the design-time temp file when the name changes; the public ColumnName setter
		/// forwards only.
		/// </summary>
		string IDBWebDataLink.TableName
		{
			get	{return IColumnLink.TableName;}
			set	{IColumnLink.TableName = value;}
		}
		IDBDataSource IDBWebDataLink.DBDataSource
		{
			get	{return IColumnLink.DBDataSource;}
			set	{IColumnLink.DBDataSource = value;}
		}

		string IDBWebColumnLink.ColumnName
		{
			get	{return IColumnLink.ColumnName;}
			set	
			{
				// The temp file belongs to the old column, so it is removed on a real change;
				// DeleteTempFile acts only at design time.
				if(!ClassUtils.SameValue(IColumnLink.ColumnName,value))
					DeleteTempFile();
				IColumnLink.ColumnName = value;
			}
		}

		/// <summary>
		/// Name of the table whose data this control should display
		/// </summary>
		[ DefaultValue(null),
			LocalizableCategory("DBWebControl"),
			LocalizableDescription("TableName"),	
			Editor(typeof(TableNamePropEditor), typeof(UITypeEditor))
		]
		public string TableName
		{
			get	{return IColumnLink.TableName;}
			set
			{
				if(!ClassUtils.SameValue(IColumnLink.TableName,value))
					DeleteTempFile();
				IColumnLink.TableName = value;
			}
		}

		/// <summary>
		/// Back pointer to the DBWebDataSource object we get our data from
		/// </summary>
		[	DefaultValue(null),
			DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
			LocalizableCategory("DBWebControl"),
			LocalizableDescription("DataSource")
		]
		public IDBDataSource DBDataSource
		{
			get	{return IColumnLink.DBDataSource;}
			set	{IColumnLink.DBDataSource = value;}
		}

		/// <summary>
		/// Name of the column whose data this control should display
		/// </summary>
		[LocalizableCategory("DBWebControl"),
			LocalizableDescription("ColumnName"),
			DefaultValue(null),
			Editor(typeof(ImageColumnPropEditor), typeof(UITypeEditor))
		]
		public string ColumnName
		{
			get	{return IColumnLink.ColumnName;	}
			set	{IColumnLink.ColumnName = value;}
		}

		/// <summary>
		/// Whether the clip data is written to a temporary file instead of being served from the session
		/// </summary>
		[LocalizableCategory("DBWebControl"),
		 LocalizableDescription("UseCacheFile"),
		 DefaultValue(false)
		]
		public bool UseCacheFile
		{
			get	{return FUseCacheFile;}
			set	{FUseCacheFile = value;}
		}

		/// <summary>
		/// Post data is handed to the column link only while visible. Returning false means the
		/// page never calls RaisePostDataChangedEvent for this control.
		/// </summary>
		bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection) {
			if (this.Visible)
				ColumnLink.LoadPostData(postDataKey, postCollection);
			return false;
		}

		void IPostBackDataHandler.RaisePostDataChangedEvent() {
		}

		/// <summary>
		/// Old temp files are cleared on a first, non-clip request, before DataBind creates new
		/// ones.
		/// </summary>
		protected override void OnPreRender(EventArgs args)
		{
			base.OnPreRender (args);
			bool isPostBack = !ClassUtils.IsDesignTime(Page) && Page.IsPostBack;
			if (!isPostBack && Page.Request.QueryString["elreviaimageid"] == null) {
				DeleteTempFiles();
			}
			// A request carrying elreviaimageid equal to this control's ID gets the raw clip
			// bytes from the session instead of the page. The response ends at that point, so
			// nothing else on the page is rendered.
			string sElreviaImageID = Page.Request.QueryString["elreviaimageid"];
			if(sElreviaImageID != null)
			{
				if(sElreviaImageID == this.ID)
				{
					object oImageByteArray = Page.Session["Snd_" + this.ID];
					if(oImageByteArray != null)
						Page.Response.BinaryWrite((byte[])oImageByteArray);
					Page.Response.End();
					return;
				}
			}
			// A normal page request binds here; reading Text during Render binds again.
			if(sElreviaImageID == null)
				DataBind();
		}
		/// <summary>
		/// In design or cache mode an existing file is deleted first. If that delete throws,
		/// nothing is written and the old file stays. Otherwise File.Create replaces the file and
		/// the whole array is written.
		/// </summary>
		protected void CreateImageFile(byte[] byteBlobData)
		{
			bool error = false;
			if (ClassUtils.IsDesignTime(Page) || FUseCacheFile)
			{
				if (File.Exists(physicalVideoFile))
				{
					try
					{
						File.Delete(physicalVideoFile);
					}
					catch
					{
						error = true;
					}
				}
			}
			if(error == false)
			{
				// This also runs when neither design time nor UseCacheFile is set, so
				// physicalVideoFile must already be assigned by SetUrlAndFileName.
				FileStream fs = File.Create(physicalVideoFile);
				try
				{
					int len = byteBlobData.Length;
					fs.Write(byteBlobData,0,len);
				}
				finally
				{
					fs.Close();
				}
			}
		}
		/// <summary>
		/// Returns the row's column bytes, or null for a null row, a DBNull value, or a value that
		/// fails the byte[] cast.
		/// </summary>
		protected byte[] GetSound(DataRow row)
		{
			if(row == null)
				return null;
			if (row.IsNull(IColumnLink.ColumnName))
				return null;
			byte[] imgRet;
			try
			{
				imgRet = (byte[])row[IColumnLink.ColumnName];
			}
			catch 
			{ 
				imgRet = null;
			}
			return imgRet;
		}

		/// <summary>
		/// When errors were written and the data source is set to logOnErrorPage, only an OK button
		/// follows and the response ends. The cast runs only when isError is true, so the data
		/// source must then be a DBWebDataSource.
		/// </summary>
		protected override void Render(HtmlTextWriter output)
		{
			bool isError = ClassUtils.OutputErrors(Page,output,IColumnLink);
			if(isError && ((DBWebDataSource)IColumnLink.DBDataSource).ErrorOption == ErrorHtmlOption.logOnErrorPage)
			{
				ClassUtils.OutputOKButton(output);
				Page.Response.End();
				return;
			}
			output.Write(Text);
		}
		/// <summary>
		/// The session copy is removed first, so a clip request can't return bytes from an earlier
		/// bind. A null value gives an empty URL; a string column is taken as the URL; bytes go to
		/// a file or to the session.
		/// </summary>
		public override void DataBind() {
			try {
				if (!ClassUtils.IsDesignTime(Page))
					Page.Session.Remove (("Snd_" + ID));
				base.DataBind();
				if (ColumnLink.IsDataBound) {
					Type ColType;
					object data = IColumnLink.DBDataSource.GetColumnValue(Page, IColumnLink.TableName, IColumnLink.ColumnName, out ColType);
					if (data == null)
						VideoUrl = "";
					else if (ColType == Type.GetType("System.String"))
					{
						VideoUrl = Convert.ToString(data);
					}
					else
					{
						byte [] dataBlob = null;
						try
						{
							dataBlob = (byte[]) data;
						}
						catch (Exception)
						{
							dataBlob = null;
						}
						if (dataBlob != null)
						{
							if (ClassUtils.IsDesignTime(Page) || FUseCacheFile)
							{
								int index = 0;
								// The index counter is shared by every control bound to the same
								// table in the session. Absent gives 0 and stores 0; the next bind
								// reads 0 and uses 1, then 2, and so on.
								if(!ClassUtils.IsDesignTime(Page))
								{
									object zImageIndex = Page.Session[TableName + "_ImageIndex"];
									if(zImageIndex != null)
										index = Convert.ToInt32(zImageIndex)+1;
									Page.Session[TableName + "_ImageIndex"] = index;
								}
								SetUrlAndFileName(index);
								CreateImageFile(dataBlob);
							}
							else
							{
								Page.Session["Snd_" + ID] = dataBlob;
								// AbsolutePath drops the page's existing query string, so the clip
								// request carries only elreviaimageid.
								VideoUrl = Page.Request.Url.Scheme + "://" + Page.Request.Url.Authority + Page.Request.Url.AbsolutePath + "?elreviaimageid=" + ID;
							}
						}
					}
					base.DataBind();
				}
				ChildControlsCreated = true;
				ClassUtils.SetSizeProperties(FPanel,this);
				ClassUtils.SetOuterAppearanceProperties(FPanel,this);
			} catch (Exception e) {
				if(!ClassUtils.IsDesignTime(Page))
				{
					Page.Response.Write(ClassUtils.GetInternalError(Page,IColumnLink,e, ID));
				}
				else
					throw new Exception(e.Message);
			}
		}

		/// <summary>
		/// Returns true when the file was absent or deleted, and false only when the delete threw.
		/// </summary>
		private bool DeleteFile(string fileName)
		{
			try
			{
				if(File.Exists(fileName))
					File.Delete(fileName);
				return true;
			}
			catch{}
			return false;
		}

		private void DeleteTempFile()
		{
			if (ClassUtils.IsDesignTime(Page))
				DeleteFile(physicalVideoFile);
		}

		private void DeleteTempFiles()
		{
			DirectoryInfo info = new DirectoryInfo(Page.Request.PhysicalApplicationPath);
			// Matches every temp file this control made, across all sessions and indexes; only
			// this session's and those that ended sessions left behind are deleted.
			FileInfo[] files = info.GetFiles(TempFile + ID + "*");
			foreach(FileInfo file in files)
				if(ClassUtils.IsOldCacheFile(Page, file, TempFile + ID))
					DeleteFile(file.FullName);
		}
		
		/// <summary>
		/// Builds the markup. Width and height appear only when above zero and are converted to
		/// whole numbers. ALT appears only for non-empty text and is HTML-encoded. ePageOpen maps
		/// to start FILEOPEN and any other mode to MOUSEOVER. Every read of this property calls
		/// DataBind.
		/// </summary>
		protected String Text
		{
			get {
				string height = "";
				string width = "";
				if(Width.Value > 0)
					width = " width=\"" + Convert.ToInt32(Width.Value) + "\"";
				if(Height.Value > 0)
					height = " height=\"" + Convert.ToInt32(Height.Value) + "\"";

				string sAltText = "";
				if(!ClassUtils.IsEmpty(FAlternateText))
					sAltText = " ALT=\"" + HttpUtility.HtmlEncode(FAlternateText) + "\"";
				string sLoops = " loop=\"" + FLoops + "\"";
				string sClipStart;
				if(FStartMode == ClipStartMode.ePageOpen)
					sClipStart = " start=\"FILEOPEN\"";
				else
					sClipStart = " start=\"MOUSEOVER\"";
								
				StringWriter str = new StringWriter();
				HtmlTextWriter textWrite = new HtmlTextWriter(str);
				DataBind();
				// Apply the style attribute to the panel
				ClassUtils.AddStyleToWebControl(FPanel,Style);
				FPanel.RenderBeginTag(textWrite);
				// VideoUrl is HTML-encoded so a URL taken from the database can't break out of the
				// attribute.
				textWrite.Write("<image dynsrc=\""+HttpUtility.HtmlEncode(VideoUrl)+"\"" + sLoops + sClipStart + width + height + sAltText + "></image>");
				FPanel.RenderEndTag(textWrite);
				return str.ToString();
			}
		}
	}
	
	public class VirtualDirectory
	{
		private const string sPath = "PATH";
		private const string sIIS = "IIS://";
		private const string sLocalHost = "localhost";
		private const string sW3SVC = "/W3SVC/";
		private const string sRoot = "/Root/";
		private const string sRootNoSlash = "/Root";
	
		private const string IIsWebVirtualDir = "IIsWebVirtualDir";
		private string path;
		private string FHost;
		public VirtualDirectory(string host)
		{
			FHost = host;
			if (ClassUtils.IsEmpty(host))
				path = sIIS + sLocalHost + sW3SVC;
			else
				path = sIIS + host + sW3SVC;
		}

		/// <summary>
		/// Tries site numbers 1 and 2 and returns the first entry obtained, or null.
		/// </summary>
		public System.DirectoryServices.DirectoryEntry FindVirtualDirectory(String VDir)
		{
			// Search on instance 1 and 2 for the web site
			for(int i=1; i < 3; i++)
			{
				System.DirectoryServices.DirectoryEntry entry = FindVirtualDirectory(VDir,i);
				if (entry != null) 
					return entry;
			}
			return null;
		}
		
		/// <summary>
		/// An empty VDir addresses the site's root, with no trailing slash. A constructor failure
		/// returns null instead of throwing.
		/// </summary>
		protected System.DirectoryServices.DirectoryEntry FindVirtualDirectory(String VDir, int index)
		{
			try
			{
				System.DirectoryServices.DirectoryEntry entry;
				if(VDir == "")
					entry= new System.DirectoryServices.DirectoryEntry(path + Convert.ToString(index) + sRootNoSlash);
				else
					entry= new System.DirectoryServices.DirectoryEntry(path + Convert.ToString(index) + sRoot + VDir);
				return entry;
			}
			catch{}
			return null;
		}

		/// <summary>
		/// Reads the PATH property from site 1, then site 2. A failed read closes that entry and
		/// the next site is tried; null means neither answered.
		/// </summary>
		public String FindPathForVirtualDir(String VDir )
		{
			for(int i=1; i < 3; i++)
			{
				System.DirectoryServices.DirectoryEntry entry = FindVirtualDirectory(VDir,i);
				if (entry != null) 
				{
					// found it now return the path
					try
					{
						string strPath = Convert.ToString(entry.Properties[sPath].Value);
						entry.Close();
						return strPath;
					}
					catch
					{
						// Not on this instance: the next one is tried.
						entry.Close();
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Uses the first root found among sites 1 to 4 and adds an IIsWebVirtualDir child with the
		/// given Path. It commits, invokes AppCreate with true to make the directory an
		/// application, then commits again. Any exception returns false.
		/// </summary>
		public bool CreateVirtualDir(String VDir, String path )
		{
			try
			{
				System.DirectoryServices.DirectoryEntry iisWebVirtual = null;
				for(int i=1; i < 5; i++)
				{
					iisWebVirtual= FindVirtualDirectory("", i);
					if(iisWebVirtual != null)
						break;
				}
				if(iisWebVirtual == null)
					return false;
			
				System.DirectoryServices.DirectoryEntry newRoot = iisWebVirtual.Children.Add(VDir,IIsWebVirtualDir);
				newRoot.Properties["Path"][0] = path;
				newRoot.CommitChanges();
				iisWebVirtual.CommitChanges();
				newRoot.Invoke("AppCreate",true);
				newRoot.CommitChanges();
				iisWebVirtual.CommitChanges();
				newRoot.Close();
				iisWebVirtual.Close();
				return true;
			}
			catch
			{
			}
			return false;
		}
	}
	/// <summary>
	/// String forms of control, data source and property names, kept so callers can compare against
	/// them.
	/// </summary>
	public class DBTypes
	{
		public const string sDBWebControl = "DBWebControl";
		public const string sDBWebDataSource = "DBWebDataSource";
		public const string sDBDataSource = "DBDataSource";
		public const string sTableName = "TableName";
		public const string sLookupTableName = "LookupTableName";
		public const string sColumnName = "ColumnName";
		public const string sAggregateType = "AggregateType";
	}
	
	/// <summary>
	/// The static constructor creates the ResourceManager for the "BdwResources" resources in this
	/// assembly once. GetString returns its result for the key, which may be null.
	/// </summary>
	public class BdwResources
	{
		public static String GetString(String Key)
		{
			return m_ResManager.GetString(Key);
		}

		private static System.Resources.ResourceManager m_ResManager = null;
		static BdwResources()
		{
			m_ResManager = new System.Resources.ResourceManager("BdwResources", typeof(BdwResources).Assembly);
		}
	}

	/// <summary>
	/// Category text is looked up in this order: the base class's localization, then BdwResources,
	/// then the key itself. The result is kept in description, so each instance resolves it once.
	/// </summary>
	[AttributeUsage(AttributeTargets.All)]
	public class LocalizableCategoryAttribute : CategoryAttribute
	{
		public LocalizableCategoryAttribute(string key) : base(key)
		{
		}

		protected override string GetLocalizedString(string value)
		{
			if(description == null)
				description = base.GetLocalizedString(value);
			if(description == null)
				description = BdwResources.GetString(value);
			if(description == null)
				description = value;
			return description;
		}
		private string description = null;
  }
}
