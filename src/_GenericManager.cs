/*
 * Holds a collection of page state managers and the list boxes that the property editors drop
 * down. Each list box gets the editor service from its provider, closes the drop-down on a click
 * or Enter, and exposes SelectedIndex along with the index that was current when it opened. The
 * editors compare those two indexes to decide whether to change the value. ColumnListBox is filled
 * by an explicit InitList call after its filters are set, while the other list boxes fill
 * themselves in their constructors.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace Elrevia.Data.Web
{
    #region PageStateManagerCollection

    /// <summary>
    /// A list of PageStateManager objects that skips duplicates. Pages are found by asking each
    /// manager in turn.
    /// </summary>
    public class PageStateManagerCollection : ArrayList 
    {
       #region Public methods

        /// <summary>
        /// Returns the new position, or -1 when an equal item is already in the list, in which case
        /// nothing is added.
        /// </summary>
        public int Add(PageStateManager o)
        {
            if (IndexOf(o) < 0)
                return base.Add(o);

            return -1;
        }

        #endregion Public methods

        #region Public properties

        /// <summary>
        /// Reading gives null for any element that is not a PageStateManager.
        /// </summary>
        new public PageStateManager this[int index]
        {
            get
            {
                return base[index] as PageStateManager;
            }
            set
            {
                base[index] = value;
            }
        }

        #endregion Public properties

        #region Public functions

        /// <summary>
        /// Returns the first manager, in insertion order, whose CheckPage accepts the page, or null
        /// when none does.
        /// </summary>
        public PageStateManager FindPageStateManager(System.Web.UI.Page page)
        {
            for (int i = 0; i < this.Count; i++)
            {
                if (this[i].CheckPage(page))
                    return this[i];
            }
            return null;
        }

        #endregion Public functions
    }

    #endregion PageStateManagerCollection

    /// <summary>
    /// Column list for ColumnNamePropEditor. The caller fills LimitType and ExcludeList and then
    /// calls InitList, which asks the data source's design interface to load the columns and report
    /// the old index.
    /// </summary>
    public class ColumnListBox : System.Windows.Forms.ListBox
    {
        #region Non-public variables

        IServiceProvider serviceProvider;
        IDBDataSourceDesign dataSourceDesign;

        IWindowsFormsEditorService editorService;
        private object FDBObject;
        private string FOldValue;
        /// <summary>
        /// Set only through InitList's out parameter. Before InitList runs it is 0.
        /// </summary>
        protected int oldColumnIndex;

        // Limit to column type
        private ArrayList FLimitType;
        private ArrayList FExcludeList;

        private bool FIsAggregateControl;
        private AggType FAggregateType;

        #endregion Non-public variables

        #region Public methods

        /// <summary>
        /// The items are not filled here. The editor has to call InitList after adding its filters.
        /// </summary>
        public ColumnListBox(IServiceProvider serviceProvider, 
                      IDBDataSource dataSource, 
                      object dbObject, string oldValue)
            : base()
        {
            this.serviceProvider = serviceProvider;
            FDBObject = dbObject;
            dataSourceDesign = dataSource as IDBDataSourceDesign;
            FOldValue = oldValue;

            // The service is fetched once and used by the click and Enter handlers to close the
            // drop-down.
            editorService = ((IWindowsFormsEditorService)serviceProvider.GetService(typeof(IWindowsFormsEditorService)));

            this.SelectionMode = SelectionMode.One;

            FExcludeList = new ArrayList();
            FLimitType = new ArrayList();

            this.SelectedIndexChanged +=new EventHandler(OnSelectionChanged);
            this.Click += new EventHandler(OnListClick);
            this.KeyDown += new KeyEventHandler(this.OnListKeyDown);
        }

        #endregion Public methods

        #region Public properties

        public bool IsAggregateControl
        {
            get
            {
                return FIsAggregateControl;
            }
            set
            {
                FIsAggregateControl = value;
            }
        }

        public AggType AggregateType
        {
            get
            {
                return FAggregateType;
            }
            set
            {
                FAggregateType = value;
            }
        }

        public ArrayList LimitType
        {
            get
            {
                return FLimitType;
            }
        }

        public ArrayList ExcludeList
        {
            get
            {
                return FExcludeList;
            }
        }

        #endregion Public properties

        #region Private, protected, internal methods
        private bool Excluded(string typeName)
        {
            for( int i = 0; i < FExcludeList.Count; i++)
            {
                if (FExcludeList[i].ToString() == typeName)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Passes the filters, the aggregate settings and the old value on to InitColumnList, which
        /// fills the items and sets oldColumnIndex. Its boolean result becomes this method's
        /// result, and ColumnNamePropEditor treats false as no matching columns.
        /// </summary>
        public virtual bool InitList(string oldValue)
        {
            return dataSourceDesign.InitColumnList(this, FDBObject, FExcludeList, FLimitType, oldValue, out oldColumnIndex, 
                FIsAggregateControl, FAggregateType);
        }

        /// <summary>
        /// A click closes the drop-down. DropDownControl then returns, and the editor reads
        /// SelectedIndex.
        /// </summary>
        private void OnListClick(object sender, System.EventArgs e)
        {
            editorService.CloseDropDown();
        }
        
    
        /// <summary>
        /// Enter works like a click, so a choice can also be made with the keyboard.
        /// </summary>
        private void OnListKeyDown(object sender, KeyEventArgs args)
        {
            if (args.KeyCode == Keys.Enter)
            {
                OnListClick(sender, EventArgs.Empty);
            }
        }

        private void OnSelectionChanged(object sender, EventArgs e)
        {
        }

        #endregion Private, protected, internal methods

        #region Selection

        /// <summary>
        /// Returns -1 when nothing is selected, which the editors treat as no choice.
        /// </summary>
        public int GetSelectedConnectionIndex()
        {
            return SelectedIndex;
        }

        public int OldConnectionIndex
        {
            get
            {
                return oldColumnIndex;
            }
        }
        #endregion Selection
    }


    #region TableNameListBox

    /// <summary>
    /// Table name list for TableNamePropEditor, filled at construction by the data source's
    /// InitDataMemberList.
    /// </summary>
    internal class TableNameListBox : System.Windows.Forms.ListBox
    {
        #region Non-public variables
        IServiceProvider serviceProvider;

        private IWindowsFormsEditorService editorService;
        private IDBDataSource FDataSource;
        private string FOldValue;
        private int oldIndex;

        #endregion Non-public variables

        #region Internal methods

        internal TableNameListBox(IServiceProvider serviceProvider,
                                  ITypeDescriptorContext context,
                                  IDBDataSource DataSource,
                                  string oldValue)
            : base()
        {
            this.serviceProvider = serviceProvider;
            FDataSource = DataSource;
            FOldValue = oldValue;

            editorService = ((IWindowsFormsEditorService)serviceProvider.GetService(typeof(IWindowsFormsEditorService)));

            this.SelectionMode = SelectionMode.One;

            // The list is filled before the event handlers are attached. Any data the data source
            // needs, such as the XML load in TableNamePropEditor, must be ready before the list
            // box is constructed.
            InitList( context, oldValue );

            this.SelectedIndexChanged +=new EventHandler(OnSelectionChanged);
            this.Click += new EventHandler(OnListClick);
            this.KeyDown += new KeyEventHandler(this.OnListKeyDown);
        }

        #endregion Internal methods

        #region Non-public methods

        /// <summary>
        /// The data source must implement IDBDataSourceDesign or this throws. oldIndex is
        /// passed by ref and is only changed if the data source sets it, so it stays 0 otherwise.
        /// </summary>
        private void InitList(ITypeDescriptorContext context, string oldValue)
        {
            (FDataSource as IDBDataSourceDesign).InitDataMemberList(context, this,
                                    oldValue,
                                    ref oldIndex);
        }

        private void OnListClick(object sender, System.EventArgs e)
        {
            editorService.CloseDropDown();
        }
    
        private void OnListKeyDown(object sender, KeyEventArgs args)
        {
            if (args.KeyCode == Keys.Enter)
            {
                OnListClick(sender, EventArgs.Empty);
            }
        }

        private void OnSelectionChanged(object sender, EventArgs e)
        {
        }

        #endregion Non-public methods

        #region Public methods

        public int GetSelectedConnectionIndex()
        {
            return SelectedIndex;
        }

        public int OldConnectionIndex
        {
            get
            {
                return oldIndex;
            }
        }
        #endregion Public methods

    }
    #endregion TableNameListBox

    #region DataSourceListBox

    /// <summary>
    /// Lists the DataSet, DataTable and DataView components of the design container, with None
    /// first. Components runs in parallel with Items and holds the object behind each entry.
    /// </summary>
    internal class DataSourceListBox : System.Windows.Forms.ListBox
    {
        #region Non-public variables

        IServiceProvider serviceProvider;

        private IWindowsFormsEditorService editorService;
        /// <summary>
        /// Components[i] is the object behind Items[i]. This pairing lets GetSelectedObject turn a
        /// picked index back into a component.
        /// </summary>
        ArrayList Components;
        private object FOldValue;
        private int oldIndex;

        #endregion Non-public variables

        #region Internal methods

        internal DataSourceListBox( IServiceProvider serviceProvider,
                                    System.ComponentModel.ComponentCollection components,
                                    object oldValue, bool bAllowNone)
            : base()
        {
            this.serviceProvider = serviceProvider;
            FOldValue = oldValue;

            editorService = ((IWindowsFormsEditorService)serviceProvider.GetService(typeof(IWindowsFormsEditorService)));

            this.SelectionMode = SelectionMode.One;
            Components = new ArrayList();

            InitList( oldValue, components, bAllowNone );

            this.SelectedIndexChanged +=new EventHandler(OnSelectionChanged);
            this.Click += new EventHandler(OnListClick);
            this.KeyDown += new KeyEventHandler(this.OnListKeyDown);
        }

        #endregion Internal methods

        #region Non-public methods

        /// <summary>
        /// Index 0 is always a "None" entry backed by null in Components, so choosing it clears the
        /// property. With bAllowNone only that entry is listed and oldIndex stays 0.
        /// </summary>
        private void InitList(object oldValue,  System.ComponentModel.ComponentCollection components,
            bool bAllowNone)
        {
            bool found = false;

            // Clear the list just in case it wasn't cleared already.
            Items.Clear();
            Components.Clear();

            // Index 0 in both lists is the None entry, so picking it gives null.
            Components.Add(null);
            Items.Add(BdwResources.GetString("None"));

            if ( bAllowNone )
            {
                // Make sure that the first item in the list is always selected, by default
                SelectedIndex = 0;

                return;
            }

            oldIndex = -1;
            if (components != null)
            {
                for (int i = 0; i < components.Count; i++)
                {
                    // Only these three component types are listed, and all other components are
                    // skipped.
                    if (components[i] is DataSet || components[i] is DataTable || components[i] is DataView)
                    {
                        string item = components[i].ToString();
                        // The text is cut before the first bracket, dropping the character in
                        // front of it as well. For example, "Orders [x]" has idx 7 and becomes
                        // "Orders".
                        int idx = item.IndexOf('[');
                        if (idx > 0)
                        {
                            item = item.Substring(0, idx - 1);
                        }
                        Items.Add(item);
                        Components.Add(components[i]);

                        // Matching is by reference, so only the very object that is the current
                        // value gets selected and recorded as oldIndex.
                        if ((oldValue != null) && (components[i] == oldValue))
                        {
                            SelectedIndex = Components.Count - 1;
                            oldIndex = SelectedIndex;
                            found = true;
                        }
                    }
                }

                // Without a match "None" is selected, while oldIndex stays -1, so closing
                // the list unchanged still counts as a change to null.
                if (!found)
                {
                    // Make sure that the first item in the list is always selected, by default
                    SelectedIndex = 0;
                }
            }
        }

        private void OnListClick(object sender, System.EventArgs e)
        {
            editorService.CloseDropDown();
        }

        private void OnListKeyDown(object sender, KeyEventArgs args)
        {
            if (args.KeyCode == Keys.Enter)
            {
                OnListClick(sender, EventArgs.Empty);
            }
        }

        private void OnSelectionChanged(object sender, EventArgs e)
        {
        }

        #endregion Non-public methods

        #region Public methods


        public int GetSelectedConnectionIndex()
        {
            return SelectedIndex;
        }

        public int OldIndex
        {
            get
            {
                return oldIndex;
            }
        }

        /// <summary>
        /// The index comes from the list box's selection and is used directly on the parallel
        /// Components list.
        /// </summary>
        public object GetSelectedObject(int index)
        {
            return Components[index];
        }

        #endregion Public methods
    }
    #endregion DataSourceListBox

    #region RowListBox
    /// <summary>
    /// Lists the row indexes of a DataTable as strings, "0" to "Count-1", and selects the one that
    /// equals the old value.
    /// </summary>
    internal class RowListBox : System.Windows.Forms.ListBox
    {
        #region Non-public variables
        IServiceProvider serviceProvider;

        private IWindowsFormsEditorService editorService;
        private DataTable FDataSource;
        private string FOldValue;
        private int oldIndex;
        #endregion Non-public variables

        #region Internal methods

        internal RowListBox(IServiceProvider serviceProvider,
                                   DataTable DataSource,
                                   string oldValue)
            : base()
        {
            this.serviceProvider = serviceProvider;
            FDataSource = DataSource;
            FOldValue = oldValue;

            editorService = ((IWindowsFormsEditorService)serviceProvider.GetService(typeof(IWindowsFormsEditorService)));

            this.SelectionMode = SelectionMode.One;

            InitList(oldValue);

            this.SelectedIndexChanged +=new EventHandler(OnSelectionChanged);
            this.Click += new EventHandler(OnListClick);
            this.KeyDown += new KeyEventHandler(this.OnListKeyDown);
        }
        #endregion Internal methods

        #region Non-public methods

        /// <summary>
        /// oldValue is matched as the decimal string of a row index, so "2" selects row 2. A null
        /// table or one with no rows gives an empty list with no selection and oldIndex -1.
        /// </summary>
        private void InitList(string oldValue)
        {
            bool found = false;

            // Clear the list just in case it wasn't cleared already.
            Items.Clear();
            oldIndex = -1;

            if (FDataSource != null)
            {
                for (int i = 0; i < FDataSource.Rows.Count; i++)
                {
                    Items.Add(Convert.ToString(i));

                    // The match is by string, so an old value of "02" or " 2" selects nothing and
                    // row 0 gets the default selection.
                    if (Convert.ToString(i) == oldValue)
                    {
                        SelectedIndex = i;
                        oldIndex = i;
                        found = true;
                    }
                }
            }

            // With rows present but no match, row 0 is selected while oldIndex stays -1, so
            // closing the list unchanged still differs from oldIndex.
            if (!found && Items.Count > 0)
            {
                // Make sure that the first item in the list is always selected, by default
                SelectedIndex = 0;
            }
        }

        private void OnListClick(object sender, System.EventArgs e)
        {
            editorService.CloseDropDown();
        }

        private void OnListKeyDown(object sender, KeyEventArgs args)
        {
            if (args.KeyCode == Keys.Enter)
            {
                OnListClick(sender, EventArgs.Empty);
            }
        }

        private void OnSelectionChanged(object sender, EventArgs e)
        {
        }

        #endregion Non-public methods

        #region Public methods


        /// <summary>
        /// Returns -1 for an empty table, since nothing was selected.
        /// </summary>
        public int GetSelectedConnectionIndex()
        {
            return SelectedIndex;
        }

        public int OldConnectionIndex
        {
            get
            {
                return oldIndex;
            }
        }
        #endregion Public methods
    }
    #endregion RowListBox
}
