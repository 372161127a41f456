/*
 * Shows an image taken from one column of a data source, reached through a DBWebColumnLink, on an
 * ASP.NET page and in its designer. When data is bound, a string value becomes the image URL as it
 * is. A byte array is either written to a temp file under the application root, at design time or
 * when UseCacheFile is set, or kept in session under "Img_" + ID, with the URL pointing back to
 * the same page with an elreviaimageid query parameter. OnPreRender answers that second request by
 * writing the session bytes and ending the response, and on a first request it removes old temp
 * files of this control. SetImageUrlAndFileName must run before CreateImageFile, because it sets
 * physicalImageFile.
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
    [ToolboxBitmap(typeof(DBWebImage), "Elrevia.Data.Web.DBWebImage.bmp"),
    ToolboxData("<{0}:DBWebImage runat=server></{0}:DBWebImage>"),
    DefaultProperty("Text"),
    Designer("Elrevia.Data.Web.DBWebControlDesigner")
    ]
    public class DBWebImage : System.Web.UI.WebControls.Image, IDBWebColumnLink, IDBWebDataLink, System.Web.UI.IPostBackDataHandler {
        /// <summary>
        /// Prefix of every temp file this control writes. DeleteTempFiles finds old files by this
        /// prefix followed by the control ID.
        /// </summary>
        private const string TempImgFile = "_BrlndImg";
        private const string jpgExt = ".jpg";
        private const string bmpExt = ".bmp";
        private const string pngExt = ".png";
        private const string gifExt = ".gif";
        
        // NOTE: use dbWebColumLink to store properties and interface implementation
        private string imageUrl;
        /// <summary>
        /// Full path of the file last named by SetImageUrlAndFileName. CreateImageFile writes to
        /// it, and DeleteTempFile removes it at design time.
        /// </summary>
        private string physicalImageFile;
        
        
        /// <summary>
        /// When false at run time, blob bytes go into session and are served through the query
        /// string instead of a file.
        /// </summary>
        private bool FUseCacheFile;
        /// <summary>
        /// ColumnLink holds the table, column and data source. IColumnLink is the same object typed
        /// as the interface, so its interface members can be called.
        /// </summary>
        private DBWebColumnLink ColumnLink;
        private IDBWebColumnLink IColumnLink;
        public DBWebImage() {
            this.FUseCacheFile = false;
            this.ColumnLink = new DBWebColumnLink(this);
            this.IColumnLink = this.ColumnLink;
        }
        
        protected override void OnInit(System.EventArgs e) {
            base.OnInit(e);
            if ((this.Page != null)) {
                // Makes the page call LoadPostData on every postback, which hands post data to the
                // column link.
                this.Page.RegisterRequiresPostBack(this);
            }
        }
        public override void Dispose() {
            // Only the design-time file is removed here. Run-time files must outlive the control
            // so the browser can fetch them, and they are removed later by DeleteTempFiles or
            // SetImageUrlAndFileName.
            if (ClassUtils.IsDesignTime(Page)) {
                this.DeleteTempFile();
            }
            base.Dispose();
        }
        /// <summary>
        /// Builds a file name unique per control, session, parent row and image index, for example
        /// "_BrlndImg" + "Image1" + the session's cache file key + "3_" + "0" when the parent row
        /// is 3. It then sets both the browser URL and the physical path.
        /// </summary>
        protected void SetImageUrlAndFileName(int ImageIndex) {
            string path;
            string BaseImgName;
            if (ClassUtils.IsDesignTime(Page)) {
                path = (System.IO.Directory.GetCurrentDirectory() + "\\");
                BaseImgName = (TempImgFile + this.ID);
            }
            else {
                // A parent row number stored in session under the table name + "ParentRow" goes
                // into the name, e.g. "3_", so detail rows get separate files. A missing or
                // negative value leaves just "_".
                object parentDataRow = Page.Session[this.TableName + "ParentRow"];
                string fileNameBreaker = "_";
                if ((parentDataRow != null)) {
                    int iVal = System.Convert.ToInt32(parentDataRow);
                    if ((iVal >= 0)) {
                        fileNameBreaker = (System.Convert.ToString(iVal) + "_");
                    }
                }
                path = Page.Request.PhysicalApplicationPath;
                BaseImgName = (TempImgFile + this.ID + ClassUtils.GetCacheFileKey(this.Page) + fileNameBreaker + System.Convert.ToString(ImageIndex));
                // The file this control wrote earlier in the session is deleted before a new name
                // is chosen, so repeated binds do not pile up files.
                object oldFileName = Page.Session[(this.ID + "ElreviaImageFile")];
                if ((oldFileName != null)) {
                    this.DeleteFile(System.Convert.ToString(oldFileName));
                }
            }
            // find last copy
            int fIdx = 1;
            this.physicalImageFile = BaseImgName;
            // If an existing file can be deleted, the next check finds it gone and the loop ends.
            // If not, numeric suffixes are tried in turn: base, base1, base2 and so on.
            while ((System.IO.File.Exists((path + this.physicalImageFile)))) {
                if ((this.DeleteFile((path + this.physicalImageFile)) == false)) {
                    this.physicalImageFile = (BaseImgName + System.Convert.ToString(fIdx));
                    fIdx = (fIdx + 1);
                }
            }
            // At design time the URL points at the local file. At run time it points at the file
            // under the application root, over the request's own scheme.
            if (ClassUtils.IsDesignTime(Page)) {
                this.imageUrl = ("file:///" + path + this.physicalImageFile);
                this.physicalImageFile = (path + this.physicalImageFile);
            }
            else {
                // For example "https" + "://" + "host:8080" + "/app" + "/" + name. TrimEnd keeps a
                // root application path "/" from giving a double slash.
                this.imageUrl = (Page.Request.Url.Scheme + "://" + Page.Request.Url.Authority + Page.Request.ApplicationPath.TrimEnd('/') + "/" + this.physicalImageFile);
                this.physicalImageFile = (path + this.physicalImageFile);
                // Remembered per control ID so the next call can delete this file first.
                this.Page.Session.Add((this.ID + "ElreviaImageFile"), this.physicalImageFile);
            }
        }
        /// <summary>
        /// Passes straight through. The public TableName setter also removes the design-time file
        /// when the name changes.
        /// </summary>
        string IDBWebDataLink.TableName {
            get {
                return IColumnLink.TableName;
            }
            set {
                IColumnLink.TableName = value;
            }
        }
        IDBDataSource IDBWebDataLink.DBDataSource {
            get {
                return IColumnLink.DBDataSource;
            }
            set {
                IColumnLink.DBDataSource = value;
            }
        }
        /// <summary>
        /// A new column makes the cached design-time file stale, so it is deleted. Setting the same
        /// name again keeps it.
        /// </summary>
        string IDBWebColumnLink.ColumnName {
            get {
                return IColumnLink.ColumnName;
            }
            set {
                if (ClassUtils.SameValue(IColumnLink.ColumnName, value) == false) {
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
                // current design-time file.
                if (ClassUtils.SameValue(IColumnLink.TableName, value) == false) {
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
        /// <summary>
        /// Only a visible control loads post data. Returning false tells the page there is no
        /// change, so RaisePostDataChangedEvent is not called.
        /// </summary>
        bool System.Web.UI.IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection) {
            if (this.Visible) {
                this.ColumnLink.LoadPostData(postDataKey, postCollection);
            }
            return false;
        }
        void System.Web.UI.IPostBackDataHandler.RaisePostDataChangedEvent() {
        }
        /// <summary>
        /// A first request removes this session's temp files of this control, and those that
        /// ended sessions left behind.
        /// </summary>
        protected override void OnPreRender(System.EventArgs args) {
            base.OnPreRender(args);
            bool isPostBack = (!ClassUtils.IsDesignTime(Page) && this.Page.IsPostBack);
            // Cleanup runs only on a first request for the page, not on a postback or on an image
            // fetch.
            if (((isPostBack == false) && (this.Page.Request.QueryString["elreviaimageid"] == null))) {
                this.DeleteTempFiles();
            }
            string imgKey = this.Page.Request.QueryString["elreviaimageid"];
            // A matching elreviaimageid marks the browser's fetch of this control's bytes.
            // Response.End stops the rest of the page, so the response body is only the image
            // data. If the session entry is gone, the body is empty.
            if (((imgKey != null) 
                        && (imgKey == this.ID))) {
                Object iBytes = this.Page.Session["Img_" + this.ID];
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
                if ((System.IO.File.Exists(this.physicalImageFile) == true)) {
                    try {
                        System.IO.File.Delete(this.physicalImageFile);
                    }
                    catch {
                        // could be decause of caching, happens when aspnet_wp is loaded...
                        error = true;
                    }
                }
            }
            // NOTE: if there were an error just leave image on page (same as publish location)
            if ((error == false)) {
                // File.Create overwrites any file of that name, and the finally block closes the
                // stream even if Write throws.
                System.IO.FileStream FilePublish = System.IO.File.Create(this.physicalImageFile);
                try {
                    FilePublish.Write(byteBlobData, 0, byteBlobData.Length);
                }
                finally {
                    FilePublish.Close();
                }
            }                    
        }
        /// <summary>
        /// Reads the first 12 bytes as ASCII. Blobs shorter than 12 bytes give itNone with offset
        /// 0.
        /// </summary>
        protected ImageType GetImageType(byte[] blobData, out int iStartBlobBytesAt) {
            iStartBlobBytesAt = 0;
            if ((blobData.Length < 12))
                return ImageType.itNone;
            // now check gif, png, bmp
            string bytesAsString = System.Text.Encoding.ASCII.GetString(blobData, 0, 12);

            string str = bytesAsString.Substring(0, 3);
            
            // GIF start with GIF
            if ((str.ToUpper() == "GIF"))
                return ImageType.itGif;
            
            // PNG has PNG after the first byte
            str = bytesAsString.Substring(1, 3);

            if ((str.ToUpper() == "PNG"))
                return ImageType.itGif;
            
            // BMP start with BM
            str = bytesAsString.Substring(0, 2);

            if ((str.ToUpper() == "BM"))
                return ImageType.itBmp;
            
            // JPG image header check
            str = bytesAsString.Substring(0, 1);

            if ((bytesAsString == "ÿ"))
                return ImageType.itJpg;
            
            // "BM" at bytes 8 and 9 marks a bitmap behind an 8-byte prefix. The offset lets
            // DataBind strip that prefix before the bytes are stored.
            string bm1str = bytesAsString.Substring(8, 1);
            string bm2str = bytesAsString.Substring(9, 1);
            if ((bm1str == "B") 
                        && (bm2str == "M")) {
                iStartBlobBytesAt = 8;
                return ImageType.itBmp;
            }
            // finally default to jpg!!!!!
            return ImageType.itJpg;
        }
        /// <summary>
        /// Returns null for a null row, a DBNull cell, or a value that cannot be cast to byte[].
        /// </summary>
        protected byte[] GetImage(DataRow row) {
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
            // OutputErrors writes any errors of the column link. When there are errors and the
            // data source's ErrorOption is logOnErrorPage, an OK button replaces the image and the
            // response ends.
            bool errorExists = ClassUtils.OutputErrors(this.Page, output, IColumnLink);
            if (((errorExists != true) 
                        || (((IColumnLink.DBDataSource as DBWebDataSource).ErrorOption == ErrorHtmlOption.logOnErrorPage) == false))) {
                base.Render(output);
            }
            else {
                ClassUtils.OutputOKButton(output);
                this.Page.Response.End();
            }
        }

        /// <summary>
        /// Copies the tail starting at iStart. For example, 100 bytes with iStart 8 give a 92-byte
        /// array that starts at the old byte 8.
        /// </summary>
        private byte[] StartAt(byte[] bytes, int iStart) {
            byte[] newBytes = new byte[(bytes.Length - iStart)];
            for (int i = 0; (i < (bytes.Length - iStart)); i++) {
                newBytes[i] = bytes[(i + iStart)];
            }
            if ((newBytes.Length < (bytes.Length - iStart)))
                return bytes;
            else
                return newBytes;
        }
        
        public override void DataBind() {
            try {
                // remove any existing image bytes
                if ((ClassUtils.IsDesignTime(Page) == false)) {
                    // Clears bytes from an earlier bind, so a fetch never returns a stale image
                    // when this bind finds no data.
                    Page.Session.Remove(("Img_" + this.ID));
                }
                if ((ColumnLink.IsDataBound == false)) {
                    // An unbound control shows no image rather than keeping a previous URL.
                    this.ImageUrl = "";
                }
                // The first base.DataBind evaluates binding expressions before the column value is
                // read. The second one runs after ImageUrl has been set.
                base.DataBind();
                if ((ColumnLink.IsDataBound)) {
                    Type columnType;
                    object val = this.IColumnLink.DBDataSource.GetColumnValue(this.Page, this.IColumnLink.TableName, this.IColumnLink.ColumnName, out columnType);
                    if ((val == null)) {
                        this.ImageUrl = "";
                    }
                    else {
                        // A string column is taken as a ready-made URL, and no file or session
                        // entry is made.
                        if ((columnType == System.Type.GetType("System.String"))) {
                            this.ImageUrl = System.Convert.ToString(val);
                        }
                        else {
                            byte[] blobData = null;
                            // get the byte array and out to the cache file
                            try {
                                blobData = ((byte[])(val));
                            }
                            catch (System.Exception) {
                                blobData = null;
                            }
                            if ((blobData != null)) {
                                // is the data actually unsigned integer ints? If so get start byte
                                int imgTypeStartByte;
                                // Only the start offset is used here. The detected type itself is
                                // discarded.
                                this.GetImageType(blobData, out imgTypeStartByte);
                                if ((imgTypeStartByte > 0))
                                    blobData = this.StartAt(blobData, imgTypeStartByte);
                                if ((ClassUtils.IsDesignTime(Page) || (this.FUseCacheFile == true))) {
                                    int ImageIndexForFileName = 0;
                                    if ((ClassUtils.IsDesignTime(Page) == false)) {
                                        // get image index from session variable: this number is unique for all
                                        // images used on this page (different files for each occurrence of image)
                                        Object ImageIndex = Page.Session[(TableName + "_ImageIndex")];
                                        if ((ImageIndex != null)) {
                                            ImageIndexForFileName = (System.Convert.ToInt32(ImageIndex) + 1);
                                        }
                                        Page.Session.Add((TableName + "_ImageIndex"), ImageIndexForFileName);
                                    }
                                    this.SetImageUrlAndFileName(ImageIndexForFileName);
                                    this.CreateImageFile(blobData);
                                    // this is the url path given to the image tag on the asp page
                                    if (ClassUtils.IsDesignTime(Page)) {
                                        this.ImageUrl = imageUrl;
                                    }
                                    else {
                                        this.ImageUrl = imageUrl;
                                    }
                                }
                                else {
                                    // The URL is the current page path plus ?elreviaimageid=ID, so
                                    // the browser's image request comes back to this page and is
                                    // answered in OnPreRender. Other query values are dropped.
                                    this.Page.Session.Add(("Img_" + this.ID), blobData);
                                    this.ImageUrl = (Page.Request.Url.Scheme + "://" + Page.Request.Url.Authority + Page.Request.Url.AbsolutePath + "?elreviaimageid=" + this.ID);
                                }
                            }
                        }
                    }
                    // need to rebind image tag with new url source
                    base.DataBind();
                }
                // indicate that DataBind has instantiate child controls
                this.ChildControlsCreated = true;
            }
            catch (System.Exception ex) {
                // At run time the error is written into the page instead of failing the request.
                // In the designer it is rethrown with only the message.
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
        /// Returns true when the file is absent or was deleted, and false on any exception.
        /// SetImageUrlAndFileName uses false to pick another name.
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
        /// Only the design-time file is removed here. At run time, files are removed by name prefix
        /// and age, or through the session entry.
        /// </summary>
        private void DeleteTempFile() {
            if (ClassUtils.IsDesignTime(Page)) {
                this.DeleteFile(this.physicalImageFile);
            }
        }
        /// <summary>
        /// Lists files in the application root that start with the prefix and control ID, and
        /// deletes those that ClassUtils.IsOldCacheFile reports as old for this session or for
        /// ended sessions.
        /// </summary>
        private void DeleteTempFiles() {
            System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(Page.Request.PhysicalApplicationPath);
            System.IO.FileInfo[] files = dir.GetFiles((TempImgFile + this.ID + "*"));
            foreach (System.IO.FileInfo file in files) {
                if (ClassUtils.IsOldCacheFile(this.Page, file, (TempImgFile + this.ID))) {
                    this.DeleteFile(file.FullName);
                }
            }
        }
    }
}
