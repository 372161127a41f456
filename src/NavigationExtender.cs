/*
 * Lets a designer attach a table name, a data-source action and a data source to Button controls,
 * keeping one DBWebNavObject entry per button in a NavObjectCollection. The Get/Set pairs find a
 * button's entry by its ID, and the setters create the entry when none exists, so the three
 * properties can be set in any order. When initialization ends, each entry with an action other
 * than None, a table name accepted by ClassUtils.IsEmpty and a data source is registered with that
 * data source through the Register*Control method for its action. A type converter lets
 * design-time code serialization rebuild entries through the four-argument constructor, and the
 * enums at the end give the action and option values the data web controls use.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Reflection;
using System.Collections;
using System.Globalization;
using System.Security.Permissions;
using System.Web;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Imaging;
using System.Security;


namespace Elrevia.Data.Web
{
	// -----------------------------------------------------------------------
	[TypeConverter(typeof(DBWebNavObject.NavObjectConverter))]
	public sealed class DBWebNavObject :  MarshalByRefObject
	{

		/// <summary>
		/// Turns a DBWebNavObject into an InstanceDescriptor so code serialization can emit a call
		/// to the four-argument constructor; any other destination type goes to the base
		/// TypeConverter.
		/// </summary>
		internal class NavObjectConverter : TypeConverter
		{
			public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
			{
				if (destinationType == typeof(InstanceDescriptor))
				{
					return true;
				}
				return base.CanConvertTo(context, destinationType);
			}

			[PermissionSet(SecurityAction.LinkDemand, Name="FullTrust")]
			public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
			{
				if (destinationType == typeof(InstanceDescriptor))
				{
					// The type array must match the public constructor's parameter list exactly
					// and in order; if that signature changes, GetConstructor returns null.
					ConstructorInfo ci = typeof(DBWebNavObject).GetConstructor(new Type[]{typeof(System.Web.UI.WebControls.Button), typeof(Elrevia.Data.Web.DataSetAction), typeof(IDBDataSource),
																						  typeof(string)});	
					DBWebNavObject dbWNO = (DBWebNavObject)value;
					// The argument values follow the constructor's parameter order: button,
					// action, data source, table name.
					return new InstanceDescriptor(ci, new Object[]{dbWNO.Button, dbWNO.Actiontype, dbWNO.DBDataSource, dbWNO.TableName});
				}
				return base.ConvertTo(context, culture, value, destinationType);
			}
		}

		/// <summary>
		/// Used by the converter's InstanceDescriptor and by the collection's four-argument Add, so
		/// its parameter order is part of the serialized form.
		/// </summary>
		public DBWebNavObject(System.Web.UI.WebControls.Button button, DataSetAction actionType, IDBDataSource dataSource, string tableName)
		{
			FButton = button;
			FActionType = actionType;
			FDBDataSource = dataSource;
			FTableName = tableName;
		}	

		/// <summary>
		/// Leaves the data source at its field default of null; with no button, this entry is never
		/// matched by the collection's button lookup.
		/// </summary>
		public DBWebNavObject()
		{
			FButton = null;
			FActionType = DataSetAction.None;
			FTableName = "";
		}

		// -----------------------------------------------------------------------
		public Button Button
		{
			get { return FButton; }
		}

		// -----------------------------------------------------------------------
		public DataSetAction Actiontype
		{
			get { return FActionType; }
			set { FActionType = value; }
		}

		// -----------------------------------------------------------------------
		public string TableName
		{
			get { return FTableName; }
			set { FTableName = value; }
		}

		// -----------------------------------------------------------------------
		public IDBDataSource DBDataSource
		{
			get { return FDBDataSource; }
			set { FDBDataSource = value; }
		}

		// -----------------------------------------------------------------------
		private DataSetAction FActionType;
		private Button FButton;
		private IDBDataSource FDBDataSource;
		private string FTableName;
	}

	// -----------------------------------------------------------------------
	public class NavObjectCollection : MarshalByRefObject, IList
	{

		// -----------------------------------------------------------------------
		/// <summary>
		/// Defines the type stored in this collection.
		/// </summary>
		public System.Type ItemType
		{
			get{return typeof(DBWebNavObject);}
		}

		// -----------------------------------------------------------------------
		public bool IsFixedSize
		{
			get{return false;}
		}
		public bool IsReadOnly
		{
			get{return false;}
		}

		// -----------------------------------------------------------------------
		/// <summary>
		/// Clears the collection entirely.
		/// </summary>
		public void Clear()
		{
			m_items.Clear();
		}

		// -----------------------------------------------------------------------
		/// <summary>
		/// Indexer.
		/// </summary>
		public DBWebNavObject this[int index]
		{
			// The cast throws InvalidCastException if Insert or an indexer setter stored an object
			// of another type at this index.
			get{return (DBWebNavObject)m_items[index];}
			set{m_items[index] = value;}
		}
		public DBWebNavObject this[string index]
		{
			// For a table name with no entry, IndexOf returns -1 and the ArrayList indexer throws
			// ArgumentOutOfRangeException.
			get{return (DBWebNavObject)m_items[IndexOf(index)];}
			set{m_items[IndexOf(index)] = value;}
		}
		object IList.this[int index]
		{
			get{return m_items[index];}
			set{m_items[index] = value;}
		}

		// -----------------------------------------------------------------------
		public object SyncRoot
		{
			get{return this;}
		}
		public bool IsSynchronized
		{
			get{return false;}
		}

		// -----------------------------------------------------------------------
		/// <summary>
		/// Gets the number of items in the collection.
		/// </summary>
		public int Count
		{
			get{return m_items.Count;}
		}

		// -----------------------------------------------------------------------
		/// <summary>
		/// Shallow copy of the collection to another one.
		/// </summary>
		public void CopyTo(System.Array array, int index)
		{
			m_items.CopyTo(array, index);
		}

		// -----------------------------------------------------------------------
		/// <summary>
		/// Returns the enumerator.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			return m_items.GetEnumerator();
		}

		// -----------------------------------------------------------------------
		/// <summary>
		/// Inserts an object at a specific index.
		/// </summary>
		public void Insert(int index, object value)
		{
			m_items.Insert(index, value);
		}

		// -----------------------------------------------------------------------
		/// <summary>
		/// Determines whether or not a certain object is in the set.
		/// </summary>
		public bool Contains(object value)
		{
			// Resolves to IndexOf(object), so this tests reference identity, not matching button
			// or table name.
			return -1 != IndexOf(value);
		}

		// -----------------------------------------------------------------------
		/// <summary>
		/// One of an assortment of methods for determining the index of a certain item.
		/// </summary>
		public int Indexof(Button value)
		{
			// Buttons are matched by ID rather than by reference, and the first matching entry
			// wins. Entries without a button never match, and value.ID is read, so a null value
			// throws once an entry with a button is reached.
			for (int i = 0; i < m_items.Count; ++i)
			{
				DBWebNavObject item = m_items[i] as DBWebNavObject;
				if (item.Button != null && item.Button.ID == value.ID) return i;
			}
			return -1;
		}	
		/// <summary>
		/// The first entry for the table, the name compared as _cultureAwareCompare does; -1 for
		/// none. The string indexer finds its entry through this.
		/// </summary>
		private int IndexOf(string tableName)
		{
			for (int i = 0; i < m_items.Count; ++i)
			{
				// Compares the stored name first; for example, "ORDERS" matches "orders" because
				// case is ignored.
				if (_cultureAwareCompare(((DBWebNavObject)m_items[i]).TableName, tableName) == 0)
					return i;
			}
			return -1;
		}
		public int IndexOf(object value)
		{
			for (int i = 0; i < m_items.Count; ++i)
			{
				// Object == compares references, so a separately built DBWebNavObject with the
				// same values is not found; Remove(object) relies on this too.
				if (value == m_items[i])
					return i;
			}
			return -1;
		}

		// ---------------------------------------------------------------------------
		/// <summary>
		/// Removes the object at the specified index number.
		/// </summary>
		public void RemoveAt(int index)
		{
			m_items.RemoveAt(index);
		}

		// ---------------------------------------------------------------------------
		/// <summary>
		/// Will remove the designated item from the collection.
		/// </summary>
		public void Remove(object value)
		{
			// An object that is not in the list gives -1, and the collection is left unchanged.
			int index = IndexOf(value);
			if (index != -1)
			{
				m_items.RemoveAt(index);
			}
		}
		public void Remove(Button value)
		{
			// Removes only the first entry whose button ID matches; any later entry with the same
			// ID stays.
			int index = Indexof(value);
			if (index != -1)
			{
				m_items.RemoveAt(index);
			}
		}

		// -----------------------------------------------------------------------
		/// <summary>
		/// Adds an object to the collection.  This is not a strongly typed method
		/// and it will do nothing if the type of \"value\" is not \"DBWebNavObject\".
		/// </summary>
		public int Add(object value)
		{
			// Returns the index from ArrayList.Add, or -1 when value is not a DBWebNavObject,
			// leaving the list unchanged.
			if (value is DBWebNavObject)
			{
				return m_items.Add(value);
			}
			return -1;
		}
		public int Add(Button button, DataSetAction action, IDBDataSource dbDataSource, string tableName)
		{
			// Builds the entry and passes it through Add(object), so the returned index is its
			// position at the end of the list.
			DBWebNavObject navObject = new DBWebNavObject(button, action, dbDataSource, tableName);
			return Add(navObject);
		}

		// -----------------------------------------------------------------------
		/// <summary>
		/// Will compare two strings, appropriately.
		/// </summary>
		private int _cultureAwareCompare(string strA, string strB)
		{
			// Returns 0 for a match. Case, character width and kana type are ignored, so
			// full-width and half-width forms of the same letters compare equal.
			return System.Globalization.CultureInfo.CurrentCulture.CompareInfo.Compare(
				strA, strB, CompareOptions.IgnoreCase | CompareOptions.IgnoreWidth | CompareOptions.IgnoreKanaType);
		}

		// -----------------------------------------------------------------------
		// Member variable for the collection.
		private ArrayList m_items = new ArrayList();
	}


	// -----------------------------------------------------------------------
	[ProvideProperty("TableName", typeof(Button))]
	[ProvideProperty("DataSourceAction", typeof(Button))]
	[ProvideProperty("DBDataSource", typeof(Button))]
	[Designer("Elrevia.Data.Web.DBWebNavExtenderDesigner")]
	[ToolboxBitmap(typeof(DBWebNavigationExtender), "Elrevia.Data.Web.DBWebNavigationExtender.bmp")]
	public class DBWebNavigationExtender : System.ComponentModel.MarshalByValueComponent, IExtenderProvider, ISupportInitialize
	{
		private System.ComponentModel.Container components = null;
	
		public DBWebNavigationExtender()
		{
			// Starts with an empty collection and Enabled true, which matches the
			// DefaultValue(true) declared on Enabled.
			FNavObjects = new NavObjectCollection();
			FEnabled = true;
 		}

		// ------------------------------------------------------------------- 
		private void RegisterControl(Button button, DataSetAction action, IDBDataSource DBDataSource, string TableName)
		{
			// Each action calls the matching Register*Control method with the button and table
			// name; None, and any value not listed, registers nothing. DBDataSource must be
			// non-null, which EndInit checks before calling.
			switch (action)
			{
				case DataSetAction.Apply:
					DBDataSource.RegisterApplyControl(button, TableName);
					break;
				case DataSetAction.Cancel:
					DBDataSource.RegisterCancelControl(button, TableName);
					break;
				case DataSetAction.Delete:
					DBDataSource.RegisterDeleteControl(button, TableName);
					break;
				case DataSetAction.Insert:
					DBDataSource.RegisterInsertControl(button, TableName);
					break;
				case DataSetAction.MoveFirst:
					DBDataSource.RegisterFirstControl(button, TableName);
					break;
				case DataSetAction.MoveLast:
					DBDataSource.RegisterLastControl(button, TableName);
					break;
				case DataSetAction.MoveNext :
					DBDataSource.RegisterNextControl(button, TableName);
					break;
				case DataSetAction.MovePrev	:
					DBDataSource.RegisterPreviousControl(button, TableName);
					break;
				case DataSetAction.Refresh	:
					DBDataSource.RegisterRefreshControl(button, TableName);
					break;
				case DataSetAction.Undo:
					DBDataSource.RegisterUndoControl(button, TableName);
					break;
				case DataSetAction.UndoAll:
					DBDataSource.RegisterUndoAllControl(button, TableName);
					break;
				case DataSetAction.Update:
					DBDataSource.RegisterUpdateControl(button, TableName);
					break;
			}
			return;	
		}

		// -------------------------------------------------------------------
		void ISupportInitialize.BeginInit()
		{
		}
        
		// -------------------------------------------------------------------
		void ISupportInitialize.EndInit()
		{
			DBWebNavObject navObject;

			// Registration waits until EndInit so it sees every value set between BeginInit and
			// EndInit, whatever order the setters ran in; BeginInit itself does nothing.
			for(int i = 0; i < FNavObjects.Count; i++)
			{
				navObject = FNavObjects[i];
				// Entries created by SetTableName or SetDBDataSource alone keep the action None
				// and are skipped here. So are entries with an empty table name, and those without
				// a data source to register with.
				if((navObject.Actiontype != DataSetAction.None) && (!ClassUtils.IsEmpty(navObject.TableName)) &&
					(navObject.DBDataSource != null))
				{
					RegisterControl(navObject.Button, navObject.Actiontype, navObject.DBDataSource, navObject.TableName);
				}
			}
			return;
		}
		
		// -------------------------------------------------------------------
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				// components is only disposed when it has been assigned.
				if(components != null)
				{
						components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		
		// -------------------------------------------------------------------
		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
		}
		#endregion

		// -------------------------------------------------------------------
		bool IExtenderProvider.CanExtend(object target)
		{
			// Only Button targets receive the TableName, DataSourceAction and DBDataSource
			// properties named by the ProvideProperty attributes; each name maps to the Get/Set
			// pair below.
			return (target is Button);
		}

		// -------------------------------------------------------------------
		[LocalizableCategory("Data")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[LocalizableDescription("NavObjects")]
		public NavObjectCollection NavObjects
		{
			// Content visibility makes the designer serialize the items in the collection, which
			// go through NavObjectConverter, rather than replacing the collection reference.
			get{ return FNavObjects; }
			set{ FNavObjects = value; } 
		}
		
		// -------------------------------------------------------------------
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[LocalizableCategory("DBWebControl")]
		[DefaultValue(DataSetAction.None)]
		public DataSetAction GetDataSourceAction(Button control)
		{
			// A button with no entry reports None, which is the DefaultValue declared for this
			// property.
			int position = FNavObjects.Indexof(control);
			if (position == -1)
			{
				return DataSetAction.None;
			}
			else
			{
				return FNavObjects[position].Actiontype;
			}
		}
		public void SetDataSourceAction(Button control, DataSetAction value)
		{
			DBWebNavObject navObject;
			
			// Updates the existing entry if there is one. Otherwise a new entry is added only for
			// a non-None action; for example, MoveNext on a button with no entry adds (button,
			// MoveNext, null, ""), while None adds nothing.
			int position = FNavObjects.Indexof(control);
			if (position >= 0) 
			{
				navObject = FNavObjects[position];
				navObject.Actiontype = value;
			}
			else if (value != DataSetAction.None)
			{
				FNavObjects.Add(new DBWebNavObject(control, value, null, ""));
			}
			return;	
		}

		// -------------------------------------------------------------------
		[ DefaultValue("")]
		[LocalizableCategory("DBWebControl")]
		[Editor(typeof(Elrevia.Data.Web.TableNamePropEditor), typeof(UITypeEditor))]
		public string GetTableName(Button control)
		{
			// A button with no entry reports an empty string, which is the declared DefaultValue.
			int position = FNavObjects.Indexof(control);
			if (position == -1)
			{
				return "";
			}
			else
			{
				return FNavObjects[position].TableName;
			}
		}
		public void SetTableName(Button control, string value)
		{
			DBWebNavObject navObject;

			// Unlike SetDataSourceAction, this always creates an entry when none exists, even for
			// an empty name; the new entry keeps the action None until one is set.
			int position = FNavObjects.Indexof(control);
			if (position >= 0) 
			{
				navObject = FNavObjects[position];
				navObject.TableName = value;
			}
			else
			{
				FNavObjects.Add(new DBWebNavObject(control, DataSetAction.None, null, value));
			}
			return;
		}
		
		// -------------------------------------------------------------------
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[DefaultValue(null)]
		[LocalizableCategory("DBWebControl")]
		public IDBDataSource GetDBDataSource(Button control)
		{
			// A button with no entry reports null, which is the declared DefaultValue.
			int position = FNavObjects.Indexof(control);
			if (position == -1)
			{
				return null;
			}
			else
			{
				return FNavObjects[position].DBDataSource;
			}
		}
		public void SetDBDataSource(Button control, IDBDataSource value)
		{
			DBWebNavObject navObject;

			// This also creates an entry when none exists, even for a null value, so the button
			// keeps an entry with no action.
			int position = FNavObjects.Indexof(control);
			if (position >= 0) 
			{
				navObject = FNavObjects[position];
				navObject.DBDataSource = value;
			}
			else
			{
				FNavObjects.Add(new DBWebNavObject(control, DataSetAction.None, value, ""));
			}
			return;	
		}
		
		// -------------------------------------------------------------------
		[Browsable(true)]
		[DefaultValue(true)]
		[LocalizableDescription("NavEnabled")]
		[LocalizableCategory("sCategoryBehaviour")]
		public bool Enabled
		{
			get { return FEnabled; }
			set { FEnabled = value; }
		}
		private bool EffectiveEnabled()
		{
			// Returns Enabled and checks nothing else.
			return Enabled;
		}

		// ------------------------------------------------------------------- 
		private void UpdateConnectedComponents(DataSetAction action, string oldText, string newText)
		{
			// Renames the buttons bound to one action: each entry with that action and a button
			// whose Text equals oldText exactly gets newText. For example, MoveNext with ">" to
			// "Next" changes only MoveNext buttons whose text is exactly ">".
			for(int i = 0; i < FNavObjects.Count; i++)
			{
				DBWebNavObject navObject;
				
				navObject = FNavObjects[i];
				if(navObject.Actiontype == action && navObject.Button != null && navObject.Button.Text == oldText)
				{
					navObject.Button.Text = newText;
				}
			}
		}
		
		// -------------------------------------------------------------------
		private bool FEnabled;
		/// <summary>
		/// Replaced wholesale by the NavObjects setter; all the Get/Set methods read whichever
		/// collection is current.
		/// </summary>
		private NavObjectCollection FNavObjects;
	}

	// -------------------------------------------------------------------
	public enum AcceptColumnType
	{
		actTextBlobOnly,
		actTextBlobAndString
	}

	// -------------------------------------------------------------------
	public enum AggType
	{
		aggAvg,
		aggCount,
		aggMax,
		aggMin,
		aggSum
	}

	// -------------------------------------------------------------------
	public enum CascadingDeleteOption
	{
		noMasterDelete,
		serverCascadeDelete,
		serverNoForeignKey
	}

	// -------------------------------------------------------------------
	public enum CascadingUpdateOption
	{
		noMasterKeyUpdate,
		serverCascadeUpdate,
		serverNoForeignKey
	}

	// ------------------------------------------------------------------------
	public enum ClientAction
	{
		ecaNone,
		ecaNext,
		ecaPrevious,
		ecaFirst,
		ecaLast,
		ecaDelete,
		ecaInsert,
		ecaApply,
		ecaRefresh,
		ecaUndo,
		ecaUndoAll,
		ecaSetRow,
		ecaDeleteRow,
		ecaCancel
	}

	// -------------------------------------------------------------------
	public enum ClipStartMode
	{
		ePageOpen,
		eMouseOver
	}

	// -------------------------------------------------------------------
	public delegate void DBWebNavigatorEvent(object sender, DBWebButtonClickArgs e);

	// -------------------------------------------------------------------
	public enum DataSetAction
	{
		/// <summary>
		/// None means no action; every other value has its own case in RegisterControl.
		/// </summary>
		None,
		MoveNext,
		MovePrev,
		MoveFirst,
		MoveLast,
		Cancel,
		Update,
		Delete,
		Insert,
		Apply,
		Refresh,
		Undo,
		UndoAll
	}

	// -------------------------------------------------------------------
	public enum ErrorHtmlOption
	{
		logOnSamePage,
		logOnErrorPage,
		logWithErrorEvent
	}

}
