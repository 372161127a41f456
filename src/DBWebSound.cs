/*
 * Plays a sound stored in one column of a data source through an HTML embed element inside a
 * Panel, with the same binding scheme as the image control. A string value is used as the URL. A
 * byte array is written to a temp ".mp3" file at design time or when UseCacheFile is set;
 * otherwise it is kept in session under "Snd_" + ID and served by OnPreRender when the page is
 * requested with a matching elreviaimageid. Render writes Text, which binds data, then renders the
 * panel start tag, the embed element with src, autostart and loop attributes, and the end tag.
 * Width and Height are mirrored to the panel and have lower limits of 50 and 20.
 */
namespace Elrevia.Data.Web {
    using System;
    using System.Data;
    using System.Drawing;
    using System.Drawing.Design;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Security.Permissions;
    using System.IO;
    [ToolboxBitmap(typeof(DBWebSound), "Elrevia.Data.Web.DBWebSound.bmp"),
    ToolboxData("<{0}:DBWebSound runat=server></{0}:DBWebSound>"),
    DefaultProperty("Text"),
    Designer("Elrevia.Data.Web.DBWebControlDesigner"),
    ]
    public class DBWebSound : WebControl, IDBWebColumnLink, IDBWebDataLink, System.Web.UI.IPostBackDataHandler {
        
        /// <summary>
        /// Prefix of the sound files. DeleteTempFiles finds old files by this prefix followed by
        /// the control ID.
        /// </summary>
        private const string TempFile = "_BrlndSnd";
        private const string mp3Ext = ".mp3";
        private const string wavExt = ".wav";
        /// <summary>
        /// Width and Height setters ignore values below these limits, leaving the previous size in
        /// place.
        /// </summary>
        protected const int MinWidth = 50;
        protected const int MinHeight = 20;
        
        // NOTE: use dbWebColumLink to store properties and interface implementation
        private string SoundUrl;
        /// <summary>
        /// Full path of the sound file named by SetUrlAndFileName. CreateImageFile writes to it.
        /// </summary>
        private string physicalSoundFile;
        private bool FUseCacheFile;
        private bool bTempFileNameSet;
        private string FExtension;
        private DBWebColumnLink ColumnLink;
        private IDBWebColumnLink IColumnLink;
        /// <summary>
        /// Outer element of the rendered markup. Size and appearance of the control are copied to
        /// it.
        /// </summary>
        private Panel FPanel;
        private bool FLoop;
        private bool FAutoStart;
        public DBWebSound() {
            this.FUseCacheFile = false;
            this.ColumnLink = new DBWebColumnLink(this);
            this.IColumnLink = this.ColumnLink;
            this.bTempFileNameSet = false;
            // Extension of the cache file names built below.
            this.FExtension = mp3Ext;
            this.FPanel = new Panel();
            // A width of 150 passes the MinWidth check in the Width setter. The panel's height is
            // still empty with Value 0, which is below MinHeight, so the Height setter ignores it.
            this.FPanel.Width = ((Unit)150);
            this.Width = this.FPanel.Width;
            this.Height = this.FPanel.Height;
        }
        
        protected override void OnInit(System.EventArgs e){
            base.OnInit(e);
            if ((this.Page != null)) {
                this.Page.RegisterRequiresPostBack(this);
            }
            
        }
        public override void Dispose() {
            if(ClassUtils.IsDesignTime(Page)) {
                this.DeleteTempFile();
            }
            base.Dispose();
        }
        
        [LocalizableCategory("Layout")]
        public override Unit Width {
            get {
                return base.Width;
            }
            set {
                // Value ignores the unit type. For example, 40px is ignored silently, while 50px
                // or 60% are applied to both the control and the panel.
                if ((value.Value >= MinWidth)) {
                    base.Width = value;
                    this.FPanel.Width = value;
                }
            }
        }
        [LocalizableCategory("Layout")]
        public override Unit Height {
            get {
                return base.Height;
            }
            set {
                if ((value.Value >= MinHeight)) {
                    base.Height = value;
                    this.FPanel.Height = value;
                }
            }
        }
        [
        DefaultValue(false), 
        LocalizableDescription("Loop"),
        LocalizableCategory("Sound")
        ]
        public bool Loop {
            get {
                return this.FLoop;
            }
            set {
                this.FLoop = value;
            }
        }
        [
        DefaultValue(false), 
        LocalizableDescription("AutoStart"),
        LocalizableCategory("Sound")
        ]
        public bool AutoStart {
            get {
                return this.FAutoStart;
            }
            set {
                this.FAutoStart = value;
            }
        }
        /// <summary>
        /// Builds a file name unique to the control, session, parent row and index, in the same way
        /// as the image control, but adds FExtension. It sets both SoundUrl and physicalSoundFile.
        /// </summary>
        protected void SetUrlAndFileName(int ImageIndex) {
            string path;
            string BaseSoundName;
            if (ClassUtils.IsDesignTime(this.Page)) {
                path = (System.IO.Directory.GetCurrentDirectory() + "\\");
                BaseSoundName = (TempFile + this.ID);
            }
            else {
                // A parent row number from session goes into the name, e.g. "3_". A missing or
                // negative value leaves just "_".
                object parentDataRow = this.Page.Session[this.TableName + "ParentRow"];
                string fileNameBreaker = "_";
                if ((parentDataRow != null)) {
                    int iVal = System.Convert.ToInt32(parentDataRow);
                    if ((iVal >= 0)) {
                        fileNameBreaker = (System.Convert.ToString(iVal) + "_");
                    }
                }
                path = this.Page.Request.PhysicalApplicationPath;
                BaseSoundName = (TempFile + this.ID + ClassUtils.GetCacheFileKey(this.Page) + fileNameBreaker + System.Convert.ToString(ImageIndex));
                // The previous file of this control is deleted first. The session key is ID +
                // "ElreviaImageFile", the same pattern the image control uses.
                object oldFileName = this.Page.Session[(this.ID + "ElreviaImageFile")];
                if ((oldFileName != null)) {
                    this.DeleteFile(System.Convert.ToString(oldFileName));
                }
            }
            // find last copy
            int fIdx = 1;
            this.physicalSoundFile = (BaseSoundName + this.FExtension);
            // A name whose existing file cannot be deleted is skipped by adding a numeric suffix
            // before the extension.
            // A successful delete ends the loop on the next check.
            while ((System.IO.File.Exists((path + this.physicalSoundFile)))) {
                if ((this.DeleteFile((path + this.physicalSoundFile)) == false)) {
                    this.physicalSoundFile = (BaseSoundName + System.Convert.ToString(fIdx) + this.FExtension);
                    fIdx = (fIdx + 1);
                }
            }
            if (ClassUtils.IsDesignTime(this.Page)) {
                if ((path.IndexOf(":") == 1)) {
                    this.SoundUrl = ("file:///" + path.Substring(3) + this.physicalSoundFile);
                }
                else {
                    this.SoundUrl = ("file:///" + path + this.physicalSoundFile);
                }
                this.physicalSoundFile = (path + this.physicalSoundFile);
            }
            else {
                this.SoundUrl = (this.Page.Request.Url.Scheme + "://" + this.Page.Request.Url.Authority + this.Page.Request.ApplicationPath.TrimEnd('/') + "/" + this.physicalSoundFile);
                this.physicalSoundFile = (path + this.physicalSoundFile);
                // Remembered so the next call can delete this file first.
                this.Page.Session.Add((this.ID + "ElreviaImageFile"), this.physicalSoundFile);
            }
            this.bTempFileNameSet = true;
        }
        /// <summary>
        /// Passes straight through. The public TableName setter also removes the design-time file
        /// on change.
        /// </summary>
        string Elrevia.Data.Web.IDBWebDataLink.TableName {
            get {
                return IColumnLink.TableName;
            }
            set {
                IColumnLink.TableName = value;
            }
        }
        IDBDataSource Elrevia.Data.Web.IDBWebDataLink.DBDataSource {
            get {
                return IColumnLink.DBDataSource;
            }
            set {
                IColumnLink.DBDataSource = value;
            }
        }
        string Elrevia.Data.Web.IDBWebColumnLink.ColumnName {
            get {
                return IColumnLink.ColumnName;
            }
            set {
                // A new column makes the design-time file stale, so it is deleted. An unchanged
                // name keeps it.
                if ((ClassUtils.SameValue(IColumnLink.ColumnName, value) == false)) {
                    this.DeleteTempFile();
                }
                IColumnLink.ColumnName = value;
            }
        }
        #region "Elrevia properties
        [
        LocalizableDescription("TableName"),
        LocalizableCategory("DBWebControl"),
        DefaultValue(null),
        Editor(typeof(TableNamePropEditor), typeof(UITypeEditor))]
        public string TableName {
            get {
                return IColumnLink.TableName;
            }
            set {
                // SameValue guards the delete, so assigning an unchanged table name keeps the
                // current file.
                if ((ClassUtils.SameValue(IColumnLink.TableName, value) == false)) {
                    this.DeleteTempFile();
                }
                IColumnLink.TableName = value;
            }
        }
        [
        DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
        LocalizableCategory("DBWebControl"),
        DefaultValue(null),
        LocalizableDescription("DataSource")
        ]
        public IDBDataSource DBDataSource {
            get {
                return IColumnLink.DBDataSource;
            }
            set {
                IColumnLink.DBDataSource = value;
            }
        }
        
        [
        LocalizableDescription("ColumnName"),
        LocalizableCategory("DBWebControl"),
        DefaultValue(null),
        Editor(typeof(ImageColumnPropEditor), typeof(UITypeEditor))]
        public string ColumnName {
            get {
                return IColumnLink.ColumnName;
            }
            set {
                // Unlike the interface setter, this one does not remove the design-time file.
                IColumnLink.ColumnName = value;
            }
        }
        
        [
        DefaultValue(false), 
        LocalizableDescription("UseCacheFile"),
        LocalizableCategory("DBWebControl")
        ]
        public bool UseCacheFile {
            get {
                return this.FUseCacheFile;
            }
            set {
                this.FUseCacheFile = value;
            }
        }
        #endregion // "Elrevia properties
        bool System.Web.UI.IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection) {
            // Hidden controls skip post data. Returning false means RaisePostDataChangedEvent is
            // not called.
            if (this.Visible) {
                this.ColumnLink.LoadPostData(postDataKey, postCollection);
            }
            return false;
        }
        void System.Web.UI.IPostBackDataHandler.RaisePostDataChangedEvent() {
        }
        /// <summary>
        /// A first request deletes this session's files of this control, and those that ended
        /// sessions left behind.
        /// </summary>
        protected override void OnPreRender(System.EventArgs args) {
            base.OnPreRender(args);
            bool isPostBack = (!ClassUtils.IsDesignTime(Page) && this.Page.IsPostBack);
            // Old files are removed only on a first page request that is not a sound fetch.
            if (((isPostBack == false) && (this.Page.Request.QueryString["elreviaimageid"] == null))) {
                this.DeleteTempFiles();
            }
            string imgKey = this.Page.Request.QueryString["elreviaimageid"];
            // A matching elreviaimageid marks the browser's fetch of this control's sound.
            // Response.End ends the page, so the body is only the stored bytes, or empty if the
            // session entry is gone.
            if (((imgKey != null) 
                        && (imgKey == this.ID))) {
                Object iBytes = this.Page.Session["Snd_" + this.ID];
                if ((iBytes != null)) {
                    this.Page.Response.BinaryWrite(((byte[])(iBytes)));
                }
                this.Page.Response.End();
            }
            else if ((imgKey == null)) {
                this.DataBind();
            }
        }
        protected void CreateImageFile(byte[] byteBlobData) {
            bool error = false;
            // Create a temporary file in the file system.
            if (ClassUtils.IsDesignTime(Page) | (this.FUseCacheFile == true)) {
                if ((System.IO.File.Exists(this.physicalSoundFile) == true)) {
                    try {
                        System.IO.File.Delete(this.physicalSoundFile);
                    }
                    catch {
                        error = true;
                    }
                }
            }
            // NOTE: if there were an error just leave image on page (same as publish location)
            if ((error == false)) {
                System.IO.FileStream FilePublish = System.IO.File.Create(this.physicalSoundFile);
                try {
                    FilePublish.Write(byteBlobData, 0, byteBlobData.Length);
                }
                finally {
                    FilePublish.Close();
                }
            }                    
        }
        /// <summary>
        /// Returns null for a null row, a DBNull cell, or a value that cannot be cast to byte[].
        /// </summary>
        protected byte[] GetSound(DataRow row) {
            if (((row != null) 
                        && (row.IsNull(IColumnLink.ColumnName) == false))) {
                try {
                    return ((byte[])(row[IColumnLink.ColumnName]));
                }
                catch {
                    return null;
                }
            }
            else {
                return null;
            }
        }
        protected override void Render(System.Web.UI.HtmlTextWriter output) {
            // When there are errors and ErrorOption is logOnErrorPage, an OK button replaces the
            // player and the response ends. Otherwise the panel and embed markup from Text is
            // written.
            bool errorExists = ClassUtils.OutputErrors(this.Page, output, IColumnLink);
            if (((errorExists != true) 
                        || (((IColumnLink.DBDataSource as DBWebDataSource).ErrorOption == ErrorHtmlOption.logOnErrorPage) == false))) {
                output.Write(Text);
            }
            else {
                ClassUtils.OutputOKButton(output);
                this.Page.Response.End();
            }
        }
        public override void DataBind() {
            try {
                // remove any existing image bytes
                if ((ClassUtils.IsDesignTime(Page) == false)) {
                    // Drops bytes from an earlier bind, so a fetch cannot return an old sound
                    // after this bind.
                    Page.Session.Remove(("Snd_" + this.ID));
                }
                base.DataBind();
                if ((ColumnLink.IsDataBound)) {
                    Type columnType;
                    object val = IColumnLink.DBDataSource.GetColumnValue(this.Page, IColumnLink.TableName, IColumnLink.ColumnName, out columnType);
                    if ((val == null)) {
                        this.SoundUrl = "";
                    }
                    else {
                        // A string column is used directly as the sound URL.
                        if ((columnType == System.Type.GetType("System.String"))) {
                            this.SoundUrl = System.Convert.ToString(val);
                        }
                        else {
                            byte[] blobData = null;
                            // on these blob variations get the byte array and
                            // and out to the cache file
                            try {
                                blobData = ((byte[])(val));
                            }
                            catch (System.Exception) {
                                blobData = null;
                            }
                            if ((blobData != null)) {
                                // In file mode SetUrlAndFileName sets SoundUrl itself, so no URL
                                // assignment follows the write.
                                if ((ClassUtils.IsDesignTime(Page) || (this.FUseCacheFile == true))) {
                                    int ImageIndexForFileName = 0;
                                    if ((ClassUtils.IsDesignTime(Page) == false)) {
                                        // get image index from session variable: this number is unique for all
                                        // images and sounds used on this page (different files for each occurrence of image or sound)
                                        Object ImageIndex = Page.Session[(TableName + "_ImageIndex")];
                                        if ((ImageIndex != null)) {
                                            ImageIndexForFileName = (System.Convert.ToInt32(ImageIndex) + 1);
                                        }
                                        Page.Session.Add((TableName + "_ImageIndex"), ImageIndexForFileName);
                                    }
                                    this.SetUrlAndFileName(ImageIndexForFileName);
                                    this.CreateImageFile(blobData);
                                }
                                else {
                                    this.Page.Session.Add(("Snd_" + this.ID), blobData);
                                    // The URL is the current page path plus ?elreviaimageid=ID, so
                                    // the embed's request returns to this page and is answered in
                                    // OnPreRender.
                                    this.SoundUrl = (this.Page.Request.Url.Scheme + "://" + this.Page.Request.Url.Authority + this.Page.Request.Url.AbsolutePath + "?elreviaimageid=" + this.ID);
                                }
                            }
                        }
                    }
                    // need to rebind image tag with new url source
                    base.DataBind();
                }
                // indicate that DataBind has instantiate child controls
                this.ChildControlsCreated = true;
                // The size is copied to the panel only above MinWidth, e.g. a width of exactly 50
                // is not copied. Appearance is copied on every successful bind.
                if ((this.Width.Value > MinWidth)) {
                    ClassUtils.SetSizeProperties(this.FPanel, this);
                }
                ClassUtils.SetOuterAppearanceProperties(this.FPanel, this);
            }
            catch (System.Exception ex) {
                // At run time the error text is written into the response. In the designer it is
                // rethrown with only the message.
                if ((ClassUtils.IsDesignTime(Page) == false)) {
                    // standard control error writes to web page
                    this.Page.Response.Write(ClassUtils.GetInternalError(this.Page, IColumnLink, ex, this.ID));
                }
                else {
                    // design time control error throws exception (ide handles it)
                    throw new System.Exception(ex.Message);
                }
            }
        }
        /// <summary>
        /// Returns true when the file is absent or deleted, and false on any exception.
        /// SetUrlAndFileName uses false to try a suffixed name.
        /// </summary>
        private bool DeleteFile(string fileName) {
            try {
                if ((System.IO.File.Exists(fileName) == true)) {
                    System.IO.File.Delete(fileName);
                }
                return true;
            }
            catch {
            }
            return false;
        }
        /// <summary>
        /// Only the design-time file is removed here. Run-time files are removed by prefix and age,
        /// or through the session entry.
        /// </summary>
        private void DeleteTempFile() {
            if (ClassUtils.IsDesignTime(Page)) {
                this.DeleteFile(this.physicalSoundFile);
            }
        }
        /// <summary>
        /// Deletes files in the application root named with the prefix and control ID that
        /// ClassUtils.IsOldCacheFile reports as old.
        /// </summary>
        private void DeleteTempFiles() {
            System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(this.Page.Request.PhysicalApplicationPath);
            System.IO.FileInfo[] files = dir.GetFiles((TempFile + this.ID + "*"));
            foreach (System.IO.FileInfo file in files) {
                if (ClassUtils.IsOldCacheFile(this.Page, file, (TempFile + this.ID))) {
                    this.DeleteFile(file.FullName);
                }
            }
        }
        protected string Text {
            get {
                string sAutoStart;
                string sLoop;
                // Both attributes are always written, with "true" or "false", so the player gets
                // an explicit setting either way.
                if ((this.FLoop == true)) {
                    sLoop = " loop=\"true\"";
                }
                else {
                    sLoop = " loop=\"false\"";
                }
                if ((this.FAutoStart == true)) {
                    sAutoStart = " autostart=\"true\"";
                }
                else {
                    sAutoStart = " autostart=\"false\"";
                }
                StringWriter output = new StringWriter();
                HtmlTextWriter writer = new HtmlTextWriter(output);
                // Renders the panel start tag
                this.DataBind();
                // Copies the control's inline style onto the panel before its start tag is
                // rendered.
                ClassUtils.AddStyleToWebControl(this.FPanel, this.Style);
                this.FPanel.RenderBeginTag(writer);
                // HtmlAttributeEncode keeps quotes and ampersands in the URL from breaking the
                // attribute, e.g. "a=1&b=2" becomes "a=1&amp;b=2".
                writer.Write(("<embed src=\"" + HttpUtility.HtmlAttributeEncode(this.SoundUrl) + "\"" + sAutoStart + sLoop + "></embed>"));
                // Renders the panel end tag
                this.FPanel.RenderEndTag(writer);
                // Outputs HTML form of web control.
                return output.ToString();
            }
        }
    }
}
