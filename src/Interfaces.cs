/*
 * Declares the contracts that tie the data-aware web controls to one shared data source, split by
 * caller: the controls at run time, the design-time editors and designers, and the page and post
 * state managers. A control holds a data source reference plus table and column names, and for
 * lookups a lookup table with text and value fields. The data source then answers every row,
 * value, error and navigation question by Page and table name. The delegate, enums and localizable
 * description attribute shared by these pieces are declared here too.
 */
namespace Elrevia.Data.Web
{
	using System;
	using System.Collections;
	using System.Collections.Specialized;
	using System.ComponentModel;
	using System.ComponentModel.Design;
	using System.Data;
	using System.Web.UI;
	using System.Web.UI.WebControls;

	//-------------------------------------------------------------------------
	// Links between the data-aware controls and their data source
	//-------------------------------------------------------------------------
	public interface IDBWebDataLink
	{
		/// <summary>
		/// The design-time tests show a change of TableName clearing ColumnName while keeping
		/// DBDataSource.
		/// </summary>
		string TableName { get; set; }
		/// <summary>
		/// The tests show that clearing this also clears TableName, ColumnName and the persisted
		/// binding.
		/// </summary>
		IDBDataSource DBDataSource { get; set; }
	}

	/// <summary>
	/// Adds one column within TableName, for controls that show a single value.
	/// </summary>
	public interface IDBWebColumnLink : IDBWebDataLink
	{
		string ColumnName { get; set; }
	}

	/// <summary>
	/// A lookup control keeps its own ColumnName in TableName and takes its choices from
	/// LookupTableName; the tests pair a name column as DataTextField with an ID column as
	/// DataValueField.
	/// </summary>
	public interface IDBWebLookupColumnLink : IDBWebColumnLink
	{
		string LookupTableName { get; set; }
		string DataTextField { get; set; }
		string DataValueField { get; set; }
	}

	//-------------------------------------------------------------------------
	// What a control asks of its data source at run time
	//-------------------------------------------------------------------------
	public interface IDBDataSource
	{
		void AddControl(WebControl control);
		void RemoveControl(WebControl control);
		string GetDataSourceName(Page page);
		/// <summary>
		/// Takes the page's posted values; the Register methods below tie each navigation button to
		/// a table.
		/// </summary>
		void SetNavigationControls(Page page, NameValueCollection postCollection);
		bool HasDelta(Page page, string tableName);
		bool HasDetailRecords(Page page, string tableName);
		/// <summary>
		/// Every row query is keyed by both Page and table name, so each table keeps its own
		/// position within a page.
		/// </summary>
		int GetCurrentRow(Page page, string tableName);
		int GetRowCount(Page page, string tableName);
		int GetFirstParentRow(Page page, string tableName);
		int GetParentRow(Page page, string tableName);
		int GetDisplayRow(Page page, string tableName);
		object GetDataSource(Page page);
		object GetTableOrView(Page page, string tableName);
		object GetColumnValue(Page page, string tableName, string columnName);
		/// <summary>
		/// Same as the overload above, but also returns the column's type through columnType.
		/// </summary>
		object GetColumnValue(Page page, string tableName, string columnName, out Type columnType);
		/// <summary>
		/// Errors and warnings for a table come back as HTML, ready to render.
		/// </summary>
		string GetErrorHtml(Page page, string tableName);
		string GetWarningHtml(Page page, string tableName);
		void DeleteUserXmlFile(Page page);
		/// <summary>
		/// Each Register method ties one Button to one action on one table; the tests' button
		/// names, such as Customers:Next and Orders:Prev, follow a table:action form.
		/// </summary>
		void RegisterApplyControl(Button button, string tableName);
		void RegisterCancelControl(Button button, string tableName);
		void RegisterDeleteControl(Button button, string tableName);
		void RegisterInsertControl(Button button, string tableName);
		void RegisterFirstControl(Button button, string tableName);
		void RegisterLastControl(Button button, string tableName);
		void RegisterNextControl(Button button, string tableName);
		void RegisterPreviousControl(Button button, string tableName);
		void RegisterRefreshControl(Button button, string tableName);
		void RegisterUndoControl(Button button, string tableName);
		void RegisterUndoAllControl(Button button, string tableName);
		void RegisterUpdateControl(Button button, string tableName);
	}

	//-------------------------------------------------------------------------
	// What the design-time editors and designers ask of the data source
	//-------------------------------------------------------------------------
	public interface IDBDataSourceDesign
	{
		/// <summary>
		/// Takes only a table name and no Page; the tests call the other Page-taking members here
		/// with a null Page.
		/// </summary>
		object GetDBObject(string tableName);
		DataSet DataSetFromDataSource(object dataSource);
		/// <summary>
		/// The tests show the DataTable returned for a known name and null for an unknown one.
		/// </summary>
		object CheckExpression(Page page, string tableName);
		/// <summary>
		/// The tests pass both a DataTable and a DataView as table.
		/// </summary>
		bool CheckColumnName(Page page, object table, string columnName);
		/// <summary>
		/// The tests show columns dropped when their type is in excludeList, kept only if their
		/// type is in limitTypes when that list has entries, and narrowed again by aggregateType
		/// for aggregate controls; exclusion wins over the limit list, and the result is false with
		/// no items when nothing fits.
		/// </summary>
		bool InitColumnList(ColumnListBox listBox, object dbObject, ArrayList excludeList, ArrayList limitTypes,
			string oldValue, out int oldColumnIndex, bool isAggregateControl, AggType aggregateType);
		/// <summary>
		/// The tests show every table listed in order, and oldIndex set to oldValue's position, or
		/// -1 when oldValue is not among them.
		/// </summary>
		void InitDataMemberList(ITypeDescriptorContext context, System.Windows.Forms.ListBox listBox, string oldValue, ref int oldIndex);
		/// <summary>
		/// The tests show the scope: all for the source or its DataSet, tables and columns for the
		/// bound table, columns only for the bound column, lookup columns for the lookup table or
		/// its columns, and no removal for anything else.
		/// </summary>
		eRemoveBindingType UpdateControlForRemoved(IDBWebDataLink webControl, ComponentEventArgs e);
		/// <summary>
		/// The tests show true for a change of the source's XML file or data, and the control's
		/// table and column cleared when the new data lacks that table.
		/// </summary>
		bool UpdateParentControl(IDBWebDataLink webControl, ComponentChangedEventArgs ce);
	}

	//-------------------------------------------------------------------------
	// What the PageStateManager asks of the data source
	//-------------------------------------------------------------------------
	public interface IDBPageStateManager
	{
		DataSet DataSetFromDataSource(object dataSource);
		void LoadDataSetFromXMLFile(Page page, bool hasData);
		bool IsDetailTable(string tableName);
		/// <summary>
		/// Insert and delete counts for a table are read from session state, bounded by toRow.
		/// </summary>
		int GetInsertCountFromSession(Page page, string tableName, int toRow);
		int GetDeleteCountFromSession(Page page, string tableName, int toRow);
		string FirstParent(string tableName);
		object GetTableOrView(Page page, string tableName, bool applyChanges, bool forUpdate, bool updateValues);
		bool UsesHardDeletes(Page page, string tableName);
		DataRelation GetRelation(Page page, string parentTable, string childTable);
		/// <summary>
		/// Both arrays come back through out parameters, for the table named by tableName.
		/// </summary>
		void GetConstraintColumnsForParent(string tableName, out DataColumn[] cols, out DataColumn[] parentCols);
		void ClearSessionChanges(Page page);
		void RemoveLastChange(Page page);
		string ParentTableNameForChildTable(string tableName);
		bool HasAutoApplyEvent();
		void DoOnAutoApplyChanges(Page page);
		void DoOnApplyChanges(Page page);
		void DoOnRefresh(Page page);
		/// <summary>
		/// Gets the table name together with the new and the prior row positions.
		/// </summary>
		void DoOnScroll(string tableName, int currentRow, int priorRow);
		void UpdateTables(Page page, ArrayList tables, NameValueCollection changedValues);
		/// <summary>
		/// Checks a posted string value against a column of the given table for a key already in
		/// use.
		/// </summary>
		bool HasDuplicateKey(Page page, object table, DataColumn column, string value);
	}

	/// <summary>
	/// The ApplyAndErrorTests show three outcomes of these errors: a grid on the normal page, a
	/// separate page with an OK button, or delivery to an event handler only.
	/// </summary>
	public interface IPageStateManager
	{
		ArrayList GetErrors(Page page);
		ArrayList GetWarnings(Page page);
		void DoOnError(Page page);
		bool SetChangedValues(Page page, NameValueCollection postCollection, WebControl control);
	}

	/// <summary>
	/// Its only member moves a table's current row for a page.
	/// </summary>
	public interface IDBPostStateManager
	{
		void SetCurrentRow(Page page, string tableName, int row);
	}

	//-------------------------------------------------------------------------
	// Design time
	//-------------------------------------------------------------------------
	public interface IDBWebControlDesigner
	{
		/// <summary>
		/// Shared design-time logic for a control's designer: it keeps DBDataSource as a data
		/// binding and follows changes and removals of components.
		/// </summary>
		string FindCompForNewValue(object sender, UpdateComponentEventArgs ce);
		void CheckDataSetChanged(IDBWebDataLink webControl, ComponentChangedEventArgs ce);
		bool UpdateParentControl(IDBWebDataLink webControl, ComponentChangedEventArgs ce);
		void UpdateWebControl(IDBWebDataLink webControl, ComponentCollection Components, ComponentChangedEventArgs ce, DataBindingCollection DataBindings);
		string FindCompForTableName(object sender, UpdateComponentEventArgs ce);
		string FindCompForColumnName(object sender, UpdateComponentEventArgs ce);
		void PreFilterProperties(IDictionary properties, IDBWebDataLink control);
		/// <summary>
		/// removeType takes the eRemoveBindingType scopes that
		/// IDBDataSourceDesign.UpdateControlForRemoved returns.
		/// </summary>
		void RemoveBindings(IDBWebDataLink webControl, eRemoveBindingType removeType);
		bool OnComponentRemoving(IDBWebDataLink webControl, ComponentEventArgs e);
		void SetProperties(DataBindingCollection DataBindings, IDBWebDataLink webControl, ComponentCollection Components);
		void UpdateComp(ComponentChangedEventArgs ce, ComponentCollection Components, string propertyName, Type propType, DataBindingCollection DataBindings);
	}

	/// <summary>
	/// Gives navigator designers a virtual path for default images and a button file name.
	/// </summary>
	public interface INavigatorDesignAccess
	{
		string GetDefaultImagesVirtualPath();
		string GetButtonFileName();
	}

	/// <summary>
	/// Matches the FindCompFor methods of IDBWebControlDesigner, which return a string for a
	/// component change.
	/// </summary>
	public delegate string OnComponentChangedEvent(object sender, UpdateComponentEventArgs ce);

	public enum InsertState
	{
		InsertNone,
		InsertStart,
		InsertEnd
	}

	public enum LabelPosition
	{
		LabelAbove,
		LabelBelow,
		LabelToLeft
	}

	public enum ImageType
	{
		itNone,
		itGif,
		itBmp,
		itJpg
	}

	/// <summary>
	/// The scopes run from widest to narrowest; erbtNoRemovalTypeApplied means nothing is cleared.
	/// </summary>
	public enum eRemoveBindingType
	{
		erbtAll,
		erbtTablesAndColumns,
		erbtColumnsOnly,
		erbtLookupColumnsOnly,
		erbtNoRemovalTypeApplied
	}

	/// <summary>
	/// The description is resolved through BdwResources on first read, then cached.
	/// </summary>
	[AttributeUsage(AttributeTargets.All)]
	public class LocalizableDescriptionAttribute : DescriptionAttribute
	{
		public LocalizableDescriptionAttribute(string key) : base(key)
		{
		}

		/// <summary>
		/// Looked up like LocalizableCategoryAttribute: BdwResources first, then the key itself.
		/// </summary>
		public override string Description
		{
			get
			{
				// The key given to the constructor is stored as the base Description and is used
				// as the resource key.
				if (description == null)
					description = BdwResources.GetString(base.Description);
				// With no resource for the key, the key itself is shown.
				if (description == null)
					description = base.Description;
				return description;
			}
		}
		/// <summary>
		/// Cache of the resolved text; while both lookups give null it stays null, and they run
		/// again on the next read.
		/// </summary>
		private string description = null;
	}
}
