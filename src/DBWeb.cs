/*
 * Provides the design-time property editors that the property grid opens for the data-bound web
 * controls. The column editors take the data source and table from the edited control and fill a
 * ColumnListBox with that table's columns. Which columns appear depends on the type names in a
 * limit list or an exclude list, and the subclass constructors fill those lists.
 * TableNamePropEditor and the two data source editors work the same way with their own list boxes.
 * They call OnComponentChanging, drop the list down, and replace the value only when the picked
 * index differs from the list's old index. The file editors show an OpenFileDialog, and any
 * exception inside the drop-down editors leaves the value unchanged.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Drawing.Design;
using System.IO;
using System.Web.UI.WebControls;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Button = System.Web.UI.WebControls.Button;

namespace Elrevia.Data.Web
{
    #region Editor types

    #region DBWebControlTypeEditor
    /// <summary>
    /// Base for the editors that need the control's data source. SetDataSource fills the two
    /// fields, and the subclasses read them in EditValue. The fields live on the editor instance,
    /// so they keep their last values between edits.
    /// </summary>
    public class DBWebControlTypeEditor : UITypeEditor 
    {
        #region Non-public variables
        protected IDBDataSource dataSource;
        protected string tableName;
        #endregion Non-public variables

        #region Public methods
        public DBWebControlTypeEditor() 
            : base()
        {
            dataSource = null;
            tableName = null;
        }
        #endregion Public methods

        #region Internal methods
        /// <summary>
        /// Call this before reading dataSource or tableName. Any result that is not an
        /// IDBDataSource leaves dataSource null. tableName is only assigned when the instance is a
        /// WebControl, so for other instances it keeps whatever an earlier call left.
        /// </summary>
        protected void SetDataSource(ITypeDescriptorContext context)
        {
            object obj = DU.GetPropertyValue(context.Instance, "DBDataSource");

            if (context.Instance is WebControl)
                tableName = GetTableName(context.Instance as WebControl);

            dataSource = obj as IDBDataSource;
        }

        /// <summary>
        /// Only IDBWebDataLink controls and DBWebCalendar have a table name here, and any other
        /// control gives null. The method is virtual so that LookupColumnNamePropEditor can read a
        /// different table name.
        /// </summary>
        virtual protected string GetTableName(WebControl wc)
        {
            if (wc is IDBWebDataLink)
                return (wc as IDBWebDataLink).TableName; 
            else if (wc is Elrevia.Data.Web.DBWebCalendar)
                return (wc as Elrevia.Data.Web.DBWebCalendar).TableName;
            else
                return null;
        }
        #endregion Internal methods
    }
    #endregion DBWebControlTypeEditor

    #region ColumnNamePropEditor

    /// <summary>
    /// Picks one column name from the control's table. By default FLimitTypesTo stays empty, so the
    /// exclude list decides which columns are shown. Subclasses fill FLimitTypesTo in their
    /// constructors to allow only the types they name.
    /// </summary>
    public class ColumnNamePropEditor : DBWebControlTypeEditor 
    {
        #region Public variables and constants

        /// <summary>
        /// Used in two places: the default exclude list, and the limit list that EditValue builds
        /// for memo controls.
        /// </summary>
        public const string LimitTypesChar = "System.Char[]"; 
        public const string LimitTypesStr = "System.String"; 

        #endregion Public variables and constants
        #region Non-public variables
        protected ArrayList FLimitTypesTo;
        protected ArrayList FExcludeTypes;
        #endregion Non-public variables

        #region Public methods

        public ColumnNamePropEditor() 
            : base()
        {
            FLimitTypesTo = new ArrayList();
            FExcludeTypes = new ArrayList();
            // The constructor fills these four type names, and they are removed from the choices
            // whenever neither the aggregate case nor a non-empty limit list applies.
            FExcludeTypes.Add("System.Byte[]");

            FExcludeTypes.Add(LimitTypesChar);

            FExcludeTypes.Add("System.TimeSpan");
            FExcludeTypes.Add("System.Object");  
        }

        /// <summary>
        /// The flow is: get the data source and table, get the table's structure object, build and
        /// filter a ColumnListBox, fill it, drop it down, and then read the choice. If any step
        /// yields nothing, or throws, the incoming value is returned.
        /// </summary>
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value) 
        {
            if (context != null && context.Instance != null && context.Instance is WebControl)
            {
                // Access the Property Browser's UI display service 
                try
                {
                    IWindowsFormsEditorService editorService = 
                        (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));

                    // When OnComponentChanging returns false, the edit is refused and no list is
                    // shown.
                    if (editorService != null && context.OnComponentChanging()) 
                    {
                        // Fill list, select current value. 
                        SetDataSource(context);

                        // Get DB structure information
                        object dbInfo = null;

                        // The data source must also implement IDBDataSourceDesign. Otherwise the
                        // cast gives null, the call throws, and the catch below returns the value
                        // unchanged.
                        if (dataSource != null && !ClassUtils.IsEmpty(tableName))
                        {
                            dbInfo = (dataSource as IDBDataSourceDesign).GetDBObject(tableName);
                        }

                        if (dbInfo != null)
                        {
                            // The list is only created here. It stays empty until InitList runs
                            // below, after the filters have been added.
                            ColumnListBox listBox = new ColumnListBox(provider, dataSource, dbInfo, Convert.ToString(value));
                            WebControl webControl = context.Instance as WebControl;
                            listBox.IsAggregateControl = context.Instance is Elrevia.Data.Web.DBWebAggregateControl;
                        
                            // For memos a limit list of their own is built on each edit, so the
                            // editor's shared list stays as it was for the other controls.
                            ArrayList limitTypesTo = LimitTypesTo;
                            if (webControl is DBWebMemo)
                            {
                                limitTypesTo = new ArrayList();
                                limitTypesTo.Add(LimitTypesChar);

                                // For example, a memo whose ValidColumnType is
                                // actTextBlobAndString accepts both Char[] and String columns,
                                // while other memos accept only Char[].
                                if ((webControl as DBWebMemo).ValidColumnType == AcceptColumnType.actTextBlobAndString)
                                    limitTypesTo.Add(LimitTypesStr);
                            }

                            // The filters take precedence in this order: aggregate controls pass
                            // only their AggregateType, then a non-empty limit list applies, and
                            // the exclude list applies only when both are absent. For instance,
                            // ImageColumnPropEditor's limit list means Byte[] is never excluded
                            // for it.
                            if (listBox.IsAggregateControl)
                                listBox.AggregateType = (context.Instance as DBWebAggregateControl).AggregateType;
                            else if( limitTypesTo.Count > 0)
                            {
                                // Limit possible choices to those types only
                                for( int i = 0; i < limitTypesTo.Count; i++)
                                {
                                    listBox.LimitType.Add(limitTypesTo[i]);
                                }
                            }
                            else if( ExcludeTypes.Count > 0)
                            {
                                // Exclude the given types
                                for( int i = 0; i < ExcludeTypes.Count; i++)
                                {
                                    listBox.ExcludeList.Add(ExcludeTypes[i]);
                                }
                            }


                            // InitList must run after LimitType and ExcludeList are filled,
                            // because it passes them on. The exception thrown on failure is caught
                            // below, so the edit just ends with the value unchanged.
                            if (!listBox.InitList(Convert.ToString(value)))
                            {
                                string msg = BdwResources.GetString("NoMatchingFields");
                                throw new Exception(msg + webControl.ToString());
                            }

                            // Drop the listbox
                            editorService.DropDownControl(listBox);

                            // Get picked connection
                            int idx = listBox.GetSelectedConnectionIndex();

                            // Choosing the entry that was already current changes nothing.
                            // Otherwise value becomes the text of the picked item.
                            if (idx >= 0 && idx != listBox.OldConnectionIndex)
                            {
                                // Convert idx back into the proper original data type and pick it up
                                for (int i = 0; i < listBox.Items.Count; i++)
                                {
                                    if (i == idx)
                                    {
                                        value = listBox.Items[i].ToString();
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Cannot get available connections
                }
            }

            return value;
        }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context) 
        {
            //// Indicate that we have a drop-down UI, rather than a modal dialog box 
            return UITypeEditorEditStyle.DropDown; 
        }

        #endregion Public methods

        #region Non-public properties

        /// <summary>
        /// The property is virtual, so a subclass can supply a list other than FLimitTypesTo.
        /// </summary>
        virtual protected ArrayList LimitTypesTo
        {
            get
            {
                return FLimitTypesTo;
            }
        }

        virtual protected ArrayList ExcludeTypes
        {
            get
            {
                return FExcludeTypes;
            }
        }
        #endregion Non-public properties
    }

    #endregion ColumnNamePropEditor

    #region MemoColumnPropEditor
    /// <summary>
    /// The limit list is left empty as in the base class, so the exclude list applies unless the
    /// edited control is a DBWebMemo, which gets its own limit list in EditValue.
    /// </summary>
    public class MemoColumnPropEditor : ColumnNamePropEditor
    {
        public MemoColumnPropEditor() 
            : base()
        {
             FLimitTypesTo.Clear();
        }
    }

    #endregion MemoColumnPropEditor

    #region ImageColumnPropEditor

    /// <summary>
    /// Allows only Byte[] or String columns. Because this limit list is never empty, the exclude
    /// list is not consulted for this editor.
    /// </summary>
    public class ImageColumnPropEditor : ColumnNamePropEditor 
    {
        #region Public constants

        public const string blobType = "System.Byte[]";
        public const string stringType = "System.String";

        #endregion Public constants

        #region Public methods)
        public ImageColumnPropEditor() 
            : base()
        {
            FLimitTypesTo.Clear();
            FLimitTypesTo.Add(blobType);
            FLimitTypesTo.Add(stringType);
        }
        #endregion Public methods)
    }
    #endregion ImageColumnPropEditor

    #region DateTimeColumnPropEditor

    /// <summary>
    /// Allows only DateTime columns.
    /// </summary>
    public class DateTimeColumnPropEditor : ColumnNamePropEditor 
    {
        #region Public constants

        public const string LimitTypes = "System.DateTime"; 

        #endregion Public constants

        #region Public methods)
        public DateTimeColumnPropEditor() 
            : base()
        {
            FLimitTypesTo.Clear();
            FLimitTypesTo.Add(LimitTypes);
        }
        #endregion Public methods)
    }
    #endregion DateTimeColumnPropEditor

    #region BooleanColumnPropEditor

    /// <summary>
    /// Allows Boolean or String columns.
    /// </summary>
    public class BooleanColumnPropEditor : ColumnNamePropEditor 
    {
        #region Public constants

        public const string LimitTypes1 = "System.Boolean";
        public const string LimitTypes2 = "System.String";

        #endregion Public constants
        #region Public methods)
        public BooleanColumnPropEditor() 
            : base()
        {
            FLimitTypesTo.Clear();
            FLimitTypesTo.Add(LimitTypes1);
            FLimitTypesTo.Add(LimitTypes2);
        }
        #endregion Public methods)
    }
    #endregion BooleanColumnPropEditor

    #region LookupColumnNamePropEditor
    public class LookupColumnNamePropEditor : ColumnNamePropEditor
    {
        public LookupColumnNamePropEditor() 
            : base()
        {
        }
        /// <summary>
        /// Reads LookupTableName instead of TableName. A control that does not implement
        /// IDBWebLookupColumnLink makes this throw, and EditValue's catch then returns the value
        /// unchanged.
        /// </summary>
        protected override string GetTableName(WebControl wc)
        {
            return (wc as IDBWebLookupColumnLink).LookupTableName;
        }
    }

    #endregion LookupColumnNamePropEditor

    #region TableNamePropEditor
    /// <summary>
    /// Picks a table name from the control's data source. For Button instances, the data source
    /// comes from navigation extenders in the container rather than from the control.
    /// </summary>
    public class TableNamePropEditor : DBWebControlTypeEditor 
    {
        #region Non-public methods
        /// <summary>
        /// Buttons get their data source from the navigation extender entry whose button has the
        /// same ID. The break only leaves the inner loop, so a match in a later extender overrides
        /// an earlier one, and with no match there is no data source.
        /// </summary>
        private void SetDataSourceForExtender(ITypeDescriptorContext context)
        {
            Button button = context.Instance as Button;
            dataSource = null;
            
            // Every component in the design container is scanned, so all DBWebNavigationExtender
            // instances are searched.
            for( int i = 0; i < context.Container.Components.Count; i++ )
            {
                if (context.Container.Components[i] is DBWebNavigationExtender)
                {
                    DBWebNavigationExtender dBWebNavigationExtender = context.Container.Components[i] as DBWebNavigationExtender;
                    
                    for (int j = 0; j < dBWebNavigationExtender.NavObjects.Count; j++)
                    {
                        DBWebNavObject dBWebNavObject = dBWebNavigationExtender.NavObjects[j];
                        if (dBWebNavObject.Button != null && dBWebNavObject.Button.ID == button.ID)
                        {
                            dataSource = dBWebNavObject.DBDataSource;
                            break;
                        }
                    }
                }
            }
        }
        #endregion Non-public methods
        #region Public methods
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value) 
        {
            if (context != null && context.Instance != null && context.Instance is WebControl)
            {
                // Access the Property Browser's UI display service 
                try
                {
                    IWindowsFormsEditorService editorService = 
                        (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));

                    if (editorService != null && context.OnComponentChanging()) 
                    {
                        // Buttons are looked up through the extenders, and every other WebControl
                        // uses the base SetDataSource.
                        if (context.Instance is Button)
                            SetDataSourceForExtender(context);
                        else
                            SetDataSource(context);

                        if (dataSource != null)
                        {
                            // For a DBWebDataSource with an XML file name, the data set is loaded
                            // from that file before the list box is built. This order matters
                            // because TableNameListBox fills its items in its constructor.
                            if (dataSource is DBWebDataSource)
                            {
                                object source = dataSource.GetDataSource(null);
                                DataSet ds = (dataSource as IDBDataSourceDesign).DataSetFromDataSource(source);
                                
                                // Dataset will be null for DataView and DataTable
                                if (ds != null && !ClassUtils.IsEmpty((dataSource as DBWebDataSource).XMLFileName))
                                    (dataSource as IDBPageStateManager).LoadDataSetFromXMLFile(null, ds.Tables.Count > 0);
                                
                            }

                            // Fill list, select current value. 
                            TableNameListBox listBox = new TableNameListBox(provider, context, dataSource, Convert.ToString(value));

                            // Drop the listbox
                            editorService.DropDownControl(listBox);

                            // Get picked connection
                            int idx = listBox.GetSelectedConnectionIndex();

                            // As in the column editor, the value only changes when an entry other
                            // than the old one is picked.
                            if (idx >= 0 && idx != listBox.OldConnectionIndex)
                            {
                                // Convert idx back into the proper original data type and pick it up
                                for (int i = 0; i < listBox.Items.Count; i++)
                                {
                                    if (i == idx)
                                    {
                                        value = listBox.Items[i].ToString();
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Cannot get available connections
                }
            }

            return value;
        }
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context) 
        {
            //// Indicate that we have a drop-down UI, rather than a modal dialog box 
            return UITypeEditorEditStyle.DropDown; 
        }
        #endregion Public methods

    }

    #endregion TableNamePropEditor

    #region DBWebSelectFile
    /// <summary>
    /// Modal editor that returns a file name picked in an OpenFileDialog. Subclasses change the
    /// default extension, the filter and whether the full path is kept.
    /// </summary>
    public class DBWebSelectFile : System.Drawing.Design.UITypeEditor 
    {
        #region Non-public variables
        protected bool FFullExtension;

        #endregion Non-public variables
        #region Public properties
        virtual protected string Extension
        {
            get
            {
                return "*.*";
            }
        }
        virtual protected string Filter
        {
            get
            {
                return BdwResources.GetString("AllFilesFilter");
            }
        }
        #endregion Public properties

        #region Public methods
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value) 
        { 
            OpenFileDialog openFileDialog = new OpenFileDialog();
            // File names that do not exist yet are accepted as well.
            openFileDialog.CheckFileExists = false;
            openFileDialog.DefaultExt = Extension;
            openFileDialog.Filter = Filter;

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                string v = openFileDialog.FileName;
                string saved = v;
                string fileName = null;
                // Unless FFullExtension is set, only the part from the last backslash is kept,
                // prefixed with a dot. For example, C:\img\a.jpg gives .\a.jpg as the value and
                // \a.jpg as fileName. A name with no backslash past position 0 is kept whole.
                if (!FFullExtension)
                {
                    int slash = v.LastIndexOf('\\');
                    if (slash > 0)
                    {
                        fileName = v.Substring(slash);
                        v = "." + v.Substring(slash);
                    }
                    else
                    {
                        fileName = v;
                    }
                }
                value = v;
                // For navigators with an images virtual path, the path is resolved to a folder. If
                // the picked file is not in that folder, the user is asked whether to copy it
                // there from the full path saved in saved.
                if (context.Instance is DBWebNavigator)
                {
                    DBWebNavigator nav = context.Instance as DBWebNavigator;
                    if (!ClassUtils.IsEmpty(nav.ImagesVirtualPath))
                    {
                        VirtualDirectory Vdir = new VirtualDirectory("");
                        string imagesPath = Vdir.FindPathForVirtualDir(nav.ImagesVirtualPath);
                        if (!ClassUtils.IsEmpty(imagesPath))
                        {
                            // Continuing the example above, fileName becomes the images folder
                            // followed by \a.jpg.
                            fileName = imagesPath + fileName;
                            if (!File.Exists(fileName))
                            {
                                string s = BdwResources.GetString("LocalIconRequired")+" "+imagesPath+": "+BdwResources.GetString("CopyIconFile");
                                string q = BdwResources.GetString("MissingImages");
                                if( MessageBox.Show(s, q, MessageBoxButtons.YesNo) == DialogResult.Yes )
                                {
                                    File.Copy(saved, fileName);
                                }
                            }
                        }
                    }
                }
            }

            openFileDialog.Dispose();
            return value;
        }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context) 
        {
            //// Indicate that we have a modal dialog box 
            return UITypeEditorEditStyle.Modal; 
        }
        #endregion Public methods
    }

    #endregion DBWebSelectFile
    #region DBWebSelectXML
    /// <summary>
    /// Keeps the full path that the dialog returns, since FFullExtension is true.
    /// </summary>
    public class DBWebSelectXML : DBWebSelectFile 
    {
        public DBWebSelectXML() 
            : base()
        {
            FFullExtension = true;
        }
        #region Non-public properties
        override protected string Extension
        {
            get
            {
                return "*.xml";
            }
        }
        override protected string Filter
        {
            get
            {
                // The XML filter comes before the base all-files filter, so the dialog starts with
                // XML files shown, because OpenFileDialog selects the first filter pair by
                // default.
                return BdwResources.GetString("XmlFilesFilter") + "|" + base.Filter;
            }
        }
        #endregion Non-public methods
    }

    #endregion DBWebSelectXML

    #region DBWebSelectJpg
    /// <summary>
    /// Same as the base editor, except that it defaults to .jpg and the image filter is listed
    /// first.
    /// </summary>
    public class DBWebSelectJpg : DBWebSelectFile 
    {
        #region Non-public properties
        override protected string Extension
        {
            get
            {
                return "*.jpg";
            }
        }
        override protected string Filter
        {
            get
            {
                return BdwResources.GetString("ImageFilesFilter") + "|" + base.Filter;
            }
        }
        #endregion Non-public properties
    }

    #endregion DBWebSelectJpg

    #region DataSourceEditor
    /// <summary>
    /// Lets the user pick a DataSet, DataTable or DataView component from the design container, or
    /// None to set null. The chosen object, not its text, becomes the value.
    /// </summary>
    public class DataSourceEditor : UITypeEditor 
    { 
        #region Public methods

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value) 
        {
            try
            {
                IWindowsFormsEditorService editorService = 
                    (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));

                if (editorService != null && context.OnComponentChanging()) 
                {
                    // Passing false lists the matching container components after the None entry.
                    DataSourceListBox listBox = new DataSourceListBox(provider, context.Container.Components, value, false);

                    // Drop the listbox
                    editorService.DropDownControl(listBox);

                    // Get picked connection
                    int idx = listBox.GetSelectedConnectionIndex();

                    // GetSelectedObject maps the index to the component, or to null for None.
                    if (idx >= 0 && idx != listBox.OldIndex)
                    {
                        // Convert idx back into the proper original data type and pick it up
                        value = listBox.GetSelectedObject(idx);
                    }
                }
            }
            catch
            {
                // Cannot get available connections
            }

            return value;
        }
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context) 
        {
            //// Indicate that we have a drop-down UI, rather than a modal dialog box 
            return UITypeEditorEditStyle.DropDown; 
        }

        #endregion Public methods
    }

    #endregion DataSourceEditor

    #region NoDataSourceEditor
    /// <summary>
    /// Shows a list with only the None entry. That entry sits at index 0, which equals OldIndex, so
    /// the check below leaves value as it was passed in.
    /// </summary>
    public class NoDataSourceEditor : UITypeEditor 
    {
        #region Public methods

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value) 
        { 
            try
            {
                IWindowsFormsEditorService editorService = 
                    (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));

                if (editorService != null && context.OnComponentChanging()) 
                {
                    // Passing true makes DataSourceListBox list the None entry alone.
                    DataSourceListBox listBox = new DataSourceListBox(provider, context.Container.Components, value, true);

                    // Drop the listbox
                    editorService.DropDownControl(listBox);

                    // Get picked connection
                    int idx = listBox.GetSelectedConnectionIndex();

                    if (idx >= 0 && idx != listBox.OldIndex)
                    {
                        // Convert idx back into the proper original data type and pick it up
                        value = listBox.GetSelectedObject(idx);
                    }
                }
            }
            catch
            {
                // Cannot get available connections
            }

            return value;
        }
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context) 
        {
            //// Indicate that we have a drop-down UI, rather than a modal dialog box 
            return UITypeEditorEditStyle.DropDown; 
        }

        #endregion Public methods

    }

    #endregion NoDataSourceEditor 
    #endregion Editor types

    #region class UpdateComponentEventArgs
    /// <summary>
    /// Event data that carries a component together with an object, both fixed in the constructor
    /// and read back through the two read-only properties.
    /// </summary>
    public class UpdateComponentEventArgs: EventArgs
    {
        private IComponent comp;
        private object O;
        public UpdateComponentEventArgs(IComponent c, object o)
        {
            O = o;
            comp = c;
        }
        public object Object
        {
            get
            {
                return O;
            }
        }
        public System.ComponentModel.IComponent Component
        {
            get
            {
                return comp;
            }
        }
    }

    #endregion class UpdateComponentEventArgs
}
