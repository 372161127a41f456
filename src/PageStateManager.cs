/*
 * Keeps the per-table navigation and edit state of a web data source across postbacks, storing
 * current row, row count, last row and pending edits in the ASP.NET session under keys built from
 * table names. The public SetChangedValues is the entry point for a postback: it visits the
 * DataSet's tables parents first, works out which navigation or edit button was posted for each,
 * and routes to HandleClientAction, UpdateApplicationState and the insert, delete and undo
 * helpers. Pending edits are session entries whose keys start with "DbxDelta" and either end in
 * "dbxInsert" or "dbxDelete" or carry a column ordinal and value. In-memory arrays of inserted and
 * deleted row indexes mirror those keys and are rebuilt lazily by SetupCurrentRow. Aggregates are
 * cached in session and dropped when their columns change, and errors and warnings collect in
 * lists that ErrorHtml and WarningsHtml render as grids and then clear.
 */
namespace Elrevia.Data.Web
{
	using System;
	using System.Data;
	using System.Web;
	using System.Web.UI;
	using System.Collections.Specialized;
	using System.Collections;
	using System.Collections.Generic;
	using System.Web.UI.HtmlControls;
	using System.Web.UI.WebControls;
	using System.IO;

	/// <summary>
	/// One instance serves one page and one DBWebDataSource. Per-table arrays are indexed sometimes
	/// through dataSource.IndexOfTable and sometimes by position in RelatedTables, so the two
	/// orderings have to agree for the arrays to line up.
	/// </summary>
	public class PageStateManager
	{
		/// <summary>
		/// HandleException cuts a message at this marker, keeping only the text before it, when the
		/// marker appears after the first 15 characters.
		/// </summary>
		private const string AtSysError = " at System.";
		/// <summary>
		/// Starting value of FRowChangeController. Every table index is at or below it, so until a
		/// row change lowers the controller, HandleClientAction resets the current row of every
		/// table it handles.
		/// </summary>
		private const int MaxTablesInDataSet = 999999;
		private Page page;
		private DBWebDataSource dataSource;
		private IDBDataSource idataSource;
		private IDBPageStateManager dataSourceAccess;
		/// <summary>
		/// Per table, the row whose posted values ForceUpdate writes back. It is set from session
		/// "LastRow" or the current row at the start of each table's processing. A value of -1
		/// makes ForceUpdate skip the update.
		/// </summary>
		private int[] FLastRow;
		/// <summary>
		/// Per-table row count. This count includes rows marked deleted, which is why callers
		/// subtract GetDeleteCount to get the number of live rows.
		/// </summary>
		private int[] FRowCount;
		/// <summary>
		/// Per-table current row, seeded from session "&lt;table&gt;RowIndex". -1 means no row is
		/// current.
		/// </summary>
		private int[] FCurrentRow;
		private int[] FNextRowAsParent;
		/// <summary>
		/// Jagged arrays of row indexes with pending deletes (here) and inserts (below). A null
		/// entry means the table has none. Entries are kept in the order they were added, not
		/// sorted.
		/// </summary>
		private int[][] FDeletedRows;
		private int[][] FInsertedRows;
		/// <summary>
		/// Scratch current row for the table being processed. SetChangedValues loads it from
		/// session and HandleClientAction moves it before it is committed through ResetCurrentRow.
		/// </summary>
		private int FCurrentRowHolder;
		private ArrayList FErrors;
		private ArrayList FWarnings;
		/// <summary>
		/// Column names that more than one posted control mapped to during the current ForceUpdate.
		/// UpdateChanges logs a warning for each of them.
		/// </summary>
		private ArrayList FDuplicateColumns;
		/// <summary>
		/// Copy of the last posted form, made in SetChangedValues. ForceUpdate reads posted cell
		/// values from it.
		/// </summary>
		private NameValueCollection postCollectionValues;
		/// <summary>
		/// Non-empty values written by UpdateChanges, keyed by table and column ordinal.
		/// CheckForNullForeignKeyValue checks foreign keys against it and clears it when all of
		/// them are present.
		/// </summary>
		private NameValueCollection tableChanges;
		/// <summary>
		/// Action of the table currently being processed. It is reset to ecaNone at the end of each
		/// per-table SetChangedValues, and ForceUpdate and the undo logic branch on it.
		/// </summary>
		public ClientAction clientAction;
		/// <summary>
		/// Index of the last table whose row changed in this request. Tables at a higher index skip
		/// the current-row reset in HandleClientAction.
		/// </summary>
		private int FRowChangeController;
		/// <summary>
		/// Per-table "cache is current" flags sized to RelatedTables. Most edits clear them so that
		/// data is fetched again.
		/// </summary>
		private bool[] FDatasetUpdated;
		/// <summary>
		/// One slot per DataSet table. SetTableOrView fills a slot and GetTableOrView searches the
		/// slots by table name.
		/// </summary>
		private ArrayList FTableOrView;
		/// <summary>
		/// Read-and-set flags: the first getter call on an instance returns false, and every later
		/// call returns true.
		/// </summary>
		private bool FHiddenRowsSet;
		private bool FPostCollectionValuesSet;
		private string FAspGridId;
		/// <summary>
		/// Set when turning on EnforceConstraints fails after editing a new row. Later Insert posts
		/// in the same request then become ecaCancel.
		/// </summary>
		private bool FDisallowInsert;

		public PageStateManager( Page p, DBWebDataSource ds, string gridIdentifier)
		{
			page = p;
			dataSource = ds;
			dataSourceAccess = ds;
			idataSource = ds;
			FCurrentRow = null;
			FNextRowAsParent = null;
			clientAction = ClientAction.ecaNone;
			postCollectionValues = new NameValueCollection();
			tableChanges = new NameValueCollection();
			FCurrentRowHolder = 0;
			FRowChangeController = MaxTablesInDataSet;
			FErrors = new ArrayList();
			FWarnings = new ArrayList();
			FDuplicateColumns = new ArrayList();
			// Outside design time and with AutoRefresh off, the source's data object is stored in
			// session once, under the data source name plus a suffix. An existing entry is never
			// overwritten.
			if (!ClassUtils.IsDesignTime(page) && !ds.AutoRefresh)
			{
				if (page.Session[this.idataSource.GetDataSourceName(page) +
					"DBWebControlDataSource"] == null)
				{
					if (ds.DataSource != null)
					{
						page.Session[this.idataSource.GetDataSourceName(page) +
							"DBWebControlDataSource"] = ds.DataSource;
					}
				}
			}
			FAspGridId = gridIdentifier;

			// The slot list is sized to the table count so SetTableOrView can assign by index. If
			// no DataSet is available, the list stays empty.
			DataSet dataSet = dataSourceAccess.DataSetFromDataSource(dataSource.DataSource);
			FTableOrView = new ArrayList();
			FDisallowInsert = false;
			if (dataSet != null && dataSet.Tables != null)
			{
				for (int i = 0; i < dataSet.Tables.Count; ++i)
				{
					FTableOrView.Add(null);
				}
			}
		}

		/// <summary>
		/// Returns false and changes nothing when the table name is not found. A slot can hold
		/// either a DataTable or a DataView.
		/// </summary>
		public bool SetTableOrView(string TableName, Object o)
		{
			int i = dataSource.IndexOfTable(TableName);
			if (i >= 0)
			{
				FTableOrView[i] = o;
			}
			return (i >= 0);
		}

		/// <summary>
		/// Linear search that matches a view by its underlying table's name and a table by its own
		/// name. It returns null when no registered object matches.
		/// </summary>
		public Object GetTableOrView(string TableName)
		{
			for (int i = 0; i < FTableOrView.Count; ++i)
			{
				if (FTableOrView[i] != null)
				{
					if (FTableOrView[i] is DataView)
					{
						if (((DataView)FTableOrView[i]).Table.TableName == TableName)
						{
							return FTableOrView[i];
						}
					}
					else if (FTableOrView[i] is DataTable)
					{
						if (((DataTable)FTableOrView[i]).TableName == TableName)
						{
							return FTableOrView[i];
						}
					}
				}
			}
			return null; // error
		}

		protected void SetInsertState( string TableName, InsertState value)
		{
			page.Session[TableName + "_InsertingRow"] = value;
		}

		/// <summary>
		/// True when any related table has InsertStart recorded in session. SetChangedValues uses
		/// this to hold back auto-apply while a new row is still open.
		/// </summary>
		protected bool InsertInProgress()
		{
			for (int i = 0; i < this.RelatedTables.Count; ++i)
			{
				if (GetInsertState(this.RelatedTables[i].ToString()) == InsertState.InsertStart)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Compares the stored value as an integer, so it works whether the session holds the enum
		/// or a number. Any value other than Start or End maps to InsertNone.
		/// </summary>
		public InsertState GetInsertState(string TableName)
		{
			object res = page.Session[TableName + "_InsertingRow"];
			if (res == null)
			{
				return InsertState.InsertNone;
			}
			else 
			{
				if (Convert.ToInt32(res) == Convert.ToInt32(InsertState.InsertStart))
				{
					return InsertState.InsertStart;
				}
				if (Convert.ToInt32(res) == Convert.ToInt32(InsertState.InsertEnd))
				{
					return InsertState.InsertEnd;
				}
			}
			return InsertState.InsertNone;
		}

		/// <summary>
		/// True when any related table is in InsertStart. Always false at design time.
		/// </summary>
		public bool IsInsertingRow()
		{
			if (ClassUtils.IsDesignTime(page))
			{
				return false;
			}

			for (int i = 0; i < RelatedTables.Count; ++i)
			{
				if (IsInsertingRow(RelatedTables[i].ToString()))
				{
					return true;
				}
			}
			return false;
		}

		public bool IsInsertingRow(string TableName)
		{
			if (ClassUtils.IsDesignTime(page))
			{
				return false;
			}

			object res = page.Session[TableName + "_InsertingRow"];
			if (res == null)
			{
				return false;
			}
			else
			{
				return (Convert.ToInt32(res) == Convert.ToInt32(InsertState.InsertStart));
			}
		}

		/// <summary>
		/// Anything that is not a DataView is cast to DataTable, so passing another type throws
		/// InvalidCastException rather than returning false.
		/// </summary>
		public bool IsInsertingRow(object ATableOrView)
		{
			if (ClassUtils.IsDesignTime(page))
			{
				return false;
			}

			if (ATableOrView == null)
			{
				return false;
			}

			String sTableName;
			if (ATableOrView is DataView)
			{
				sTableName = ((DataView)ATableOrView).Table.TableName;
			}
			else
			{
				sTableName = ((DataTable)ATableOrView).TableName;
			}

			return IsInsertingRow(sTableName);
		}

		public Page GetPage() 
		{
			return page;
		}

		/// <summary>
		/// Reference comparison: the check is true only for the exact Page instance given to the
		/// constructor.
		/// </summary>
		public bool CheckPage(Page p) 
		{
			return page == p;
		}

		public ArrayList Errors 
		{
			get { return FErrors; }
		}

		public ArrayList Warnings 
		{
			get { return FWarnings; }
		}

		/// <summary>
		/// Net row change below iToRow. For example, 3 inserts and 1 delete below the row gives 2.
		/// An iToRow of -1 counts every entry.
		/// </summary>
		protected int ChangedRowCount(string TableName, int iToRow)
		{
			return GetInsertCount( TableName,  iToRow) - GetDeleteCount( TableName,  iToRow);
		}

		/// <summary>
		/// iToRow -1 returns the whole list length. Otherwise it counts indexes strictly below
		/// iToRow, so inserts at {2, 5, 7} with iToRow 6 give 2.
		/// </summary>
		protected int GetInsertCountFromArray(int tableIndex, int iToRow)
		{
			if (iToRow == -1)
			{
				return FInsertedRows[tableIndex].Length;
			}

			int j = 0;
			for( int i = 0; i < FInsertedRows[tableIndex].Length; ++i)
			{
				if (FInsertedRows[tableIndex][i] < iToRow) 
				{
					j++;
				}
			}
			return j;
		}

		/// <summary>
		/// Builds the arrays on first use. An unknown table name gives index -1, which the array
		/// access does not accept.
		/// </summary>
		public int GetInsertCount(string TableName, int iToRow)
		{
			if (ClassUtils.IsDesignTime(page))
			{
				return 0;
			}
			if (FInsertedRows == null)
			{
				SetupCurrentRow();
			}
			int i = dataSource.IndexOfTable(TableName);
			if (FInsertedRows[i] == null)
			{
				return 0;
			}
			// Master tables count from the in-memory array. Detail tables ask the data source for
			// a session-based count, but only when the array entry is non-null; otherwise the
			// earlier return gives 0.
			if (!dataSourceAccess.IsDetailTable(TableName))
			{
				return GetInsertCountFromArray(i, iToRow );
			}
			else
			{
				return dataSourceAccess.GetInsertCountFromSession(page, TableName, iToRow );
			}
		}

		/// <summary>
		/// Lets callers emit hidden fields once per instance: the first call returns false and
		/// marks them written.
		/// </summary>
		public bool GetPageFieldsWritten()
		{
			bool val;
			val =  FHiddenRowsSet;
			FHiddenRowsSet = true;
			return val;

		}

		public bool GetDatasetUpdated(string TableName)
		{
			int i = dataSource.IndexOfTable(TableName);
			if (i < 0)
			{
				return false;
			}
			return DatasetUpdated[i];
		}

		public NameValueCollection PostCollectionValues
		{
			get { return postCollectionValues; }
		}

		/// <summary>
		/// Same read-and-set pattern as GetPageFieldsWritten, for the posted-values flag.
		/// </summary>
		public bool GetPostCollectionValuesSet()
		{
			bool val;
			val = FPostCollectionValuesSet;
			FPostCollectionValuesSet = true;
			return val;
		}

		public void ClearUpdated()
		{
			for (int i = 0; i < DatasetUpdated.Length; ++i)
			{
				DatasetUpdated[i] = false;
			}
		}

		public void SetDatasetUpdated(string TableName, bool value)
		{
			int i = dataSource.IndexOfTable(TableName);
			if (i >= 0)
			{
				DatasetUpdated[i] = value;
			}
		}


		/// <summary>
		/// Converts a visible row index, which skips deleted rows, into a physical index. For
		/// example, with five rows, row 1 deleted and iToRow 2: k=0 live (i=1), k=1 deleted (j=3),
		/// k=2 live (i=2), k=3 live (i=3 &gt; 2, stop). The result is 3, which is the third live
		/// row.
		/// </summary>
		protected int AddDeletedToRowCount(string TableName, int iToRow)
		{
			int i = 0;
			int j = iToRow;

			for (int rowCount = GetRowCount(TableName), k = 0; k < rowCount - 1; ++k)
			{
				if (IsRowDeleted( TableName,  k) == false)
				{
					i++;
				}
				else
				{
					j++;
				}

				if (i > iToRow)
				{
					break;
				}
			}
			return j;
		}

		/// <summary>
		/// Same counting rule as GetInsertCountFromArray, applied to the deleted list.
		/// </summary>
		protected int GetDeleteCountFromArray(int tableIndex, int iToRow)
		{
			int j = 0;
			if (iToRow == -1)
			{
				return FDeletedRows[tableIndex].Length;
			}

			for( int i = 0; i < FDeletedRows[tableIndex].Length; ++i)
			{
				if (FDeletedRows[tableIndex][i] < iToRow) 
				{
					j++;
				}
			}
			return j;
		}

		/// <summary>
		/// Unlike GetInsertCount, this does not build the arrays, so FDeletedRows must already
		/// exist when it is called.
		/// </summary>
		public int GetDeleteCount(string TableName, int iToRow)
		{
			if (ClassUtils.IsDesignTime(page))
			{
				return 0;
			}
			int i = dataSource.IndexOfTable(TableName);
			if (FDeletedRows[i] == null)
			{
				return 0;
			}
			if (!dataSourceAccess.IsDetailTable(TableName))
			{
				return GetDeleteCountFromArray( i, iToRow );
			}
			else
			{
				return dataSourceAccess.GetDeleteCountFromSession(page, TableName, iToRow );
			}
		}

		/// <summary>
		/// Stores the current row's values in session under DataMember + "_CurrentObj". When the
		/// current row is outside 0..count-1, for example -1 after the last live row is deleted, it
		/// stores null.
		/// </summary>
		public void SetCurrentObject(object tableOrView, string DataMember)
		{
			int i = getCurrentRow(DataMember);
			object o = null;

			if (i >= 0 && i < GetRowCount(DataMember))
			{
                o = dataSource.GetRowValues(tableOrView, i, true);
			}
			page.Session[DataMember + "_CurrentObj"] = o;
		}

		public object GetCurrentObject(string DataMember)
		{
			if (ClassUtils.IsDesignTime(page))
			{
				return null;
			}

			return page.Session[DataMember + "_CurrentObj"];
		}

		/// <summary>
		/// Built lazily. It stays null when the source has no DataSet or the DataSet has no tables.
		/// </summary>
		public int[] CurrentRow
		{
			get
			{
				if (FCurrentRow == null)
				{
					this.SetupCurrentRow();
				}
				return FCurrentRow;
			}
		}

		public int[] RowCount
		{
			get
			{
				if (FRowCount == null)
				{
					this.SetupCurrentRow();
				}
				return FRowCount;
			}
		}

		/// <summary>
		/// Returns the raw list, which may be null. Callers share the array rather than getting a
		/// copy.
		/// </summary>
		public int[] GetDeleteRows(string TableName)
		{
			if (FDeletedRows == null)
			{
				this.SetupCurrentRow();
			}
			int j = dataSource.IndexOfTable(TableName);
			return FDeletedRows[j];
		}

		/// <summary>
		/// Builds the key from table, row, ordinal 0, no value and the parent-only current rows,
		/// then adds the delete suffix. The key must match the one UpdateApplicationStateForDelete
		/// writes, so the two constructions have to stay in step.
		/// </summary>
		public bool IsRowDeleted(string TableName, int iRow)
		{
			string val = ClassUtils.GenKeyName("DbxDelta", TableName, 
				iRow, 0, null,
				this.RegularizeParentRows( TableName ) ) + "dbxDelete" ;
			return !(page.Session[val] == null);
		}

		/// <summary>
		/// Same key construction as IsRowDeleted, with the insert suffix that
		/// UpdateApplicationStateForInsert writes.
		/// </summary>
		public bool IsRowInserted(string TableName, int iRow)
		{
			string val = ClassUtils.GenKeyName("DbxDelta", TableName, 
				iRow, 0, null,
				this.RegularizeParentRows( TableName ) ) + "dbxInsert" ;
			return !(page.Session[val] == null);
		}

		/// <summary>
		/// Grows the array by one and copies the old entries, appending the new value at the end.
		/// Duplicate values are not filtered out.
		/// </summary>
		protected void AddDeletedRow(string TableName, int value)
		{
			if (FDeletedRows == null)
			{
				this.SetupCurrentRow();
			}
			int j = dataSource.IndexOfTable(TableName);
			if (FDeletedRows[j] == null)
			{
				FDeletedRows[j] = new int[1];
				FDeletedRows[j][0] = value;
			}
			else
			{
				int[] iRows = new int[FDeletedRows[j].Length + 1 ];
				for (int i = 0; i < FDeletedRows[j].Length; ++i)
				{
					iRows[i] = FDeletedRows[j][i];
				}
				iRows[FDeletedRows[j].Length] = value;
				FDeletedRows[j] = iRows;
			}
		}

		protected void AddInsertedRow(string TableName, int value)
		{
			if (FInsertedRows == null)
			{
				this.SetupCurrentRow();
			}
			int j = dataSource.IndexOfTable(TableName);
			if (FInsertedRows[j] == null)
			{
				FInsertedRows[j] = new int[1];
				FInsertedRows[j][0] = value;
			}
			else
			{
				int[] iRows = new int[FInsertedRows[j].Length + 1 ];
				for (int i = 0; i < FInsertedRows[j].Length; ++i)
				{
					iRows[i] = FInsertedRows[j][i];
				}
				iRows[FInsertedRows[j].Length] = value;
				FInsertedRows[j] = iRows;
			}
		}

		/// <summary>
		/// Builds an array one entry shorter that skips position iRemove; iShift moves later
		/// entries down. For example, {4, 6, 9} with position 1 removed becomes {4, 9}. The
		/// position must exist in the array.
		/// </summary>
		protected void RemoveDelRow(int index, int iRemove)
		{
			if (FDeletedRows == null)
			{
				this.SetupCurrentRow();
			}
			int[] iRows = new int[FDeletedRows[index].Length - 1];
			int iShift = 0;
			for (int i = 0; i < FDeletedRows[index].Length; ++i)
			{
				if (i != iRemove)
				{
					iRows[i - iShift] = FDeletedRows[index][i];
				}
				else 
				{
					iShift = 1;
				}
			}

			FDeletedRows[index] = iRows;
		}

		protected void RemoveInsRow(int index, int iRemove)
		{
			if (FInsertedRows == null)
			{
				this.SetupCurrentRow();
			}
			int[] iRows = new int[FInsertedRows[index].Length - 1];
			int iShift = 0;
			for (int i = 0; i < FInsertedRows[index].Length; ++i)
			{
				if (i != iRemove)
				{
					iRows[i - iShift] = FInsertedRows[index][i];
				}
				else 
				{
					iShift = 1;
				}
			}

			FInsertedRows[index] = iRows;
		}

		/// <summary>
		/// Searches the table's deleted list for the value iRow and removes the matching position.
		/// It does nothing when no deletes are recorded.
		/// </summary>
		protected void RemoveDeletedRow(string TableName, int iRow)
		{
			if (FDeletedRows == null)
			{
				return;
			}
			int j = dataSource.IndexOfTable(TableName);
			if (FDeletedRows[j] == null)
			{
				return;
			}
			for (int i = 0; i < FDeletedRows[j].Length; ++i)
			{
				if (FDeletedRows[j][i] == iRow) 
				{
					this.RemoveDelRow( j, i );
				}
			}
		}

		/// <summary>
		/// Removes only the first entry equal to iRow, then returns.
		/// </summary>
		protected void RemoveInsertedRow(string TableName, int iRow)
		{
			if (FInsertedRows == null)
			{
				return;
			}
			int j = dataSource.IndexOfTable(TableName);
			if (FInsertedRows[j] == null)
			{
				return;
			}
			for (int i = 0; i < FInsertedRows[j].Length; ++i)
			{
				if (FInsertedRows[j][i] == iRow) 
				{
					this.RemoveInsRow( j, i );
					return;
				}
			}
		}

		/// <summary>
		/// Drops the whole deleted list for the table. The session delta keys are left alone.
		/// </summary>
		public void RemoveDeletedRows(string TableName)
		{
			if (FDeletedRows == null)
			{
				return;
			}
			int j = dataSource.IndexOfTable(TableName);
			if (FDeletedRows[j] == null)
			{
				return;
			}
			FDeletedRows[j] = null;
		}

		public void RemoveInsertedRows(string TableName)
		{
			if (FInsertedRows == null)
			{
				return;
			}
			int j = dataSource.IndexOfTable(TableName);
			if (FInsertedRows[j] == null)
			{
				return;
			}
			FInsertedRows[j] = null;
		}



		protected int[] LastRow
		{
			get 
			{
				if (FLastRow == null)
				{
					this.SetupCurrentRow();
				}
				return FLastRow;
			}
		}

		/// <summary>
		/// Scans every session key. Keys that start with "DbxDelta" and contain a delete or insert
		/// marker are parsed for table and row, and matches for this table are appended to the
		/// arrays. Column-value deltas are ignored.
		/// </summary>
		private void GetDeletedAndInsertedRowsForTable( string TableName )
		{
			if (ClassUtils.IsDesignTime(page))
			{
				return;
			}

			int j = page.Session.Count;
			for (int i = 0; i < j; ++i)
			{
				string sKey = page.Session.Keys[i];
				if ((sKey.StartsWith("DbxDelta") 
					&& sKey.IndexOf("dbxDelete") > 0) 
					|| (sKey.StartsWith("DbxDelta") 
					&& sKey.IndexOf("dbxInsert") > 0))
				{
					string sTableName;
					int iRow, iOrdinal;
					string sValue;
					ClassUtils.GetRowColFromKey(sKey, out sTableName, out iRow, out iOrdinal, out sValue);

					if (sTableName == TableName )
					{
						if (sKey.IndexOf("dbxDelete") > 0)
						{
							AddDeletedRow( TableName, iRow );
						}
						else
						{
							AddInsertedRow( TableName, iRow );
						}	
					}
				}
			}

		}

		/// <summary>
		/// Allocates every per-table array sized to the table count. For each table it seeds the
		/// current row from session, rebuilds the insert and delete lists from session keys, and
		/// picks a row count. If the source has no DataSet or no tables, the fields stay null.
		/// </summary>
		protected void SetupCurrentRow()
		{
			DataSet dataSet = dataSourceAccess.DataSetFromDataSource(dataSource.DataSource);
			if (dataSet != null && dataSet.Tables.Count > 0)
			{
				FCurrentRow = new int[dataSet.Tables.Count];
				FRowCount = new int[dataSet.Tables.Count];
				FNextRowAsParent = new int[dataSet.Tables.Count];
				FLastRow = new int[dataSet.Tables.Count];
				FDeletedRows = new int[dataSet.Tables.Count][];
				FInsertedRows = new int[dataSet.Tables.Count][];
				// At design time and when no "RowIndex" is stored, the current row starts at 0.
				for (int i = 0; i < FCurrentRow.Length; ++i)
				{
					FNextRowAsParent[i] = -1;
					if (ClassUtils.IsDesignTime(page))
					{
						FCurrentRow[i] = 0;
					}
					else if (page.Session[dataSet.Tables[i].TableName + "RowIndex"] == null) 
					{
						FCurrentRow[i] = 0;
					}
					else
					{
						FCurrentRow[i] = Convert.ToInt32(page.Session[dataSet.Tables[i].TableName + "RowIndex"]);
					}

					FLastRow[i] = 0;
					FDeletedRows[i] = null;
					FInsertedRows[i] = null;
					// Must run after the entries are reset to null and before the row count is
					// chosen, because GetInsertCount below reads FInsertedRows.
					this.GetDeletedAndInsertedRowsForTable( dataSet.Tables[i].TableName );
					// Row count precedence: stored session "RowCount", then the DataView count
					// when the source is a view over this table, then child rows plus inserts for
					// detail tables, then Rows.Count plus inserts. For example, 10 rows, 2 pending
					// inserts and no stored count give 12.
					if (!ClassUtils.IsDesignTime(page) && page.Session[dataSet.Tables[i].TableName + "RowCount"] != null)
					{
						FRowCount[i] = Convert.ToInt32(page.Session[dataSet.Tables[i].TableName + "RowCount"]);
					}
                    else if ((dataSource.DataSource is DataView) && ((DataView)dataSource.DataSource).Table.TableName == dataSet.Tables[i].TableName)
                    {
                        FRowCount[i] = ((DataView)dataSource.DataSource).Count;
                    }
					else if (dataSourceAccess.IsDetailTable(dataSet.Tables[i].TableName))
					{
						FRowCount[i] = GetChildRowCount(dataSet.Tables[i].TableName) + GetInsertCount( dataSet.Tables[i].TableName, -1 );
					}
					else 
					{
						FRowCount[i] = dataSet.Tables[i].Rows.Count + GetInsertCount( dataSet.Tables[i].TableName, -1 );
					}

				}
			}
		}

		protected ArrayList RelatedTables 
		{
			get 
			{
				return dataSource.RelatedTables;
			}

		}

		/// <summary>
		/// Sized lazily to RelatedTables and starting all false. It stays null if RelatedTables is
		/// null.
		/// </summary>
		protected bool[] DatasetUpdated 
		{
			get 
			{
				if ((FDatasetUpdated == null) && (dataSource.RelatedTables != null))
				{
					FDatasetUpdated = new bool[dataSource.RelatedTables.Count];
					for (int i = 0; i < FDatasetUpdated.Length; ++i)
					{
						FDatasetUpdated[i] = false;
					}
				}
				return FDatasetUpdated;
			}

		}

		/// <summary>
		/// Returns -1 for a table name not in RelatedTables.
		/// </summary>
		public int GetRowCount(string TableName)
		{
			for (int i = 0; i < RelatedTables.Count; ++i)
			{
				if (TableName == RelatedTables[i].ToString())
				{
					return RowCount[i];
				}
			}
			return -1; // error
		}

		/// <summary>
		/// Negative values are clamped to 0, so -3 is stored as 0. The value is saved in session,
		/// except at design time, so the next request's SetupCurrentRow reads it back.
		/// </summary>
		public void SetRowCount(string TableName, int value)
		{
			for (int i = 0; i < RelatedTables.Count; ++i)
			{
				if (TableName == RelatedTables[i].ToString())
				{
					if (value < 0)
						value = 0;

					RowCount[i] = value;
					if (ClassUtils.IsDesignTime(page) )
						break;
					page.Session[TableName + "RowCount"] = value;
					break;
				}
			}
		}

		public int GetParentRowForChild(string TableName)
		{
			return getCurrentRow(TableName);
		}

		/// <summary>
		/// Returns -1 both for an unknown table and for a table with no current row.
		/// </summary>
		public int getCurrentRow(string TableName)
		{
			int val = -1;
			for (int i = 0; i < RelatedTables.Count; ++i)
			{
				if (RelatedTables[i].ToString() == TableName)
				{
					val = CurrentRow[i];
					break;
				}
			}
			return val; // error
		}

		/// <summary>get first parent via datasource</summary>
		public int getFirstParentRow(string TableName)
		{
			string sParentTable = dataSourceAccess.FirstParent(TableName);
			return getCurrentRow(sParentTable);
		}

		public int getLastRow(string TableName)
		{
			for (int i = 0; i < RelatedTables.Count; ++i)
			{
				if (RelatedTables[i].ToString() == TableName)
				{
					return LastRow[i];
				}
			}
			return -1; // error
		}

		/// <summary>
		/// Saves the value to session "RowIndex" as well, so the next request's SetupCurrentRow
		/// starts from it. At design time only the array is changed.
		/// </summary>
		public void setCurrentRow(string TableName, int value)
		{
			for (int i = 0; i < RelatedTables.Count; ++i)
			{
				if (RelatedTables[i].ToString() == TableName)
				{
					CurrentRow[i] = value;
					if (ClassUtils.IsDesignTime(page))
						break;
					page.Session[TableName + "RowIndex"] = value;
					break;
				}
			}
		}

		/// <summary>
		/// Only the in-memory array is changed; nothing is written to session.
		/// </summary>
		public void setLastRow(string TableName, int value)
		{
			for (int i = 0; i < RelatedTables.Count; ++i)
			{
				if (RelatedTables[i].ToString() == TableName)
				{
					LastRow[i] = value;
					break;
				}
			}
		}

		/// <summary>
		/// Returns -1 when the data source gives back null or an object that is neither a DataTable
		/// nor a DataView.
		/// </summary>
		protected int CalcRowCount(string TableName)
		{
			Object tableOrView = dataSourceAccess.GetTableOrView(page, TableName, true, false, false);
			if (tableOrView != null) 
			{
				if (tableOrView is DataTable)
				{
					DataTable table = tableOrView as DataTable;
					return table.Rows.Count;
				}
				else if (tableOrView is DataView)
				{
					DataView view = tableOrView as DataView;
					return view.Count;
				}
			}
			return -1;
		}

		/// <summary>
		/// When hard deletes are used, deleted rows are gone from the view, so the recorded deletes
		/// are added back to match how other methods subtract GetDeleteCount from GetRowCount. For
		/// example, a view of 5 rows with 2 deletes gives 7.
		/// </summary>
		protected int GetChildRowCount(string TableName)
		{
			int ARowCount = this.CalcRowCount( TableName );
			if (dataSourceAccess.UsesHardDeletes( page, TableName ))
			{
				ARowCount = ARowCount + GetDeleteCount( TableName, -1);
			}
			return ARowCount;
		}

		/// <summary>
		/// Walks the relation chain downward, one child per step, until GetRelation returns null.
		/// Each child's old current row is saved to session "LastRow" before it changes.
		/// </summary>
		protected void AdjustChildCurrentRow(String TableName, bool bNewRow)
		{
			DataRelation dr = dataSourceAccess.GetRelation(page, TableName, "");

			while (dr != null) 
			{
				DataTable dtChild = dr.ChildTable;
				page.Session[dtChild.TableName + "LastRow"] = this.getCurrentRow( dtChild.TableName );
				if (bNewRow)
				{
					// For a new parent row, children start with no current row and zero rows.
					this.setCurrentRow( dtChild.TableName, -1 );
					this.SetRowCount( dtChild.TableName, 0 );
				}
				else
				{
					DataView view = dataSourceAccess.GetTableOrView(page, dtChild.TableName,
						true, false, false) as DataView;
					if (view != null)
					{
						this.SetRowCount( dtChild.TableName, view.Count);
					}

					// Otherwise the child count comes from its view. The current row becomes -1
					// without a view, 0 with hard deletes, and otherwise the first live row
					// searching forward from 0.
					if (view == null || view.Count < 0) 
					{
						this.setCurrentRow( dtChild.TableName, -1);
					}
					else if (dataSourceAccess.UsesHardDeletes(page, dtChild.TableName))
					{
						this.setCurrentRow( dtChild.TableName, 0 );
					}
					else 
					{
						this.ResetCurrentRow( 0, dtChild.TableName, 1);
					}
				}

				// An empty column name matches every registered aggregate, so all cached
				// aggregates are dropped at each step.
				this.RemoveAggKeyForColumn( TableName, ""); 
				dr = dataSourceAccess.GetRelation(page, dtChild.TableName, "");
			}
		}

		/// <summary>
		/// Picks a live current row near iRow, moving in iDirection. For example, with 4 rows, rows
		/// 2 and 3 deleted, iRow 2 and direction +1: 2 is deleted, 3 is deleted, 4 is out of range
		/// so it wraps to 0, and 0 is live, giving a current row of 0.
		/// </summary>
		public void ResetCurrentRow(int iRow, string TableName, int iDirection)
		{
			bool bDetailTable = dataSourceAccess.IsDetailTable( TableName );
			bool bHardDeletes = dataSourceAccess.UsesHardDeletes(page, TableName);
			// in case we are deleting the last row in detail table
			// when cascade deletes are in place we need to reset current row 
			int iTotalRows = this.GetRowCount( TableName );
			// With no live rows the current row becomes -1. The exception is a detail table with
			// hard deletes and a nonzero total, which still goes through the search below.
			if (iTotalRows - this.GetDeleteCount( TableName, -1 ) <= 0)
			{
				if (!(bDetailTable && bHardDeletes && iTotalRows != 0) ) 
				{
					this.setCurrentRow( TableName, -1 );
					return;
				}
			}
			// An out-of-range start wraps: at or past the count it becomes 0, and below 0 it
			// becomes the last row.
			if (iRow >= this.GetRowCount( TableName ))
				iRow = 0;
			else if (iRow < 0)
				iRow = this.GetRowCount( TableName ) - 1;

			bool bSecondPass = false;
			// The search may wrap to the opposite end only once. A second run off an end gives -1,
			// which also ends the loop.
			while ((iRow >= 0) && this.IsRowDeleted(TableName, iRow))
			{
				iRow = iRow + iDirection;
				if (iRow >= this.GetRowCount( TableName ) || iRow < 0)
				{
					if (bSecondPass) 
					{
						iRow = -1;
					}
					else  
					{
						if (iRow < 0)
							iRow = this.GetRowCount( TableName ) - 1;
						else
							iRow = 0;

						bSecondPass = true;
					}
				}
			}
			this.setCurrentRow( TableName, iRow );				

		}

		/// <summary>
		/// Builds the key prefix for this table and row and returns the first session key with that
		/// prefix that contains the insert marker. It returns null if there is none.
		/// </summary>
		private string FindInsertKeyToRemove(String TableName, int iRow)
		{
			// cruise the session state until we find a match
			string rowKeyStart = ClassUtils.GetStartKeyName("DbxDelta", TableName, Convert.ToString( iRow), 0);
			for (int i = 0 ; i < page.Session.Count ; ++ i)
			{
				string sKey = page.Session.Keys[i];
				if (sKey.StartsWith(rowKeyStart))
				{
					if (sKey.IndexOf("dbxInsert") > 0) 
					{
						return sKey;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Re-keys the session deltas after row iRow is removed. Deltas for this table above iRow
		/// move down one row, keeping ordinal, value and parent rows. Other keys are re-added
		/// unchanged, and keys for iRow itself are dropped. For example, with deltas on rows 3 and
		/// 4 and iRow 3, row 3's key goes and row 4's becomes row 3.
		/// </summary>
		protected void AdjustDeltaRows(string TableName, int iRow)
		{
			// two step process -  
			// 1) go through the session state until we find a match
			//    if found, add to list of removals
			ArrayList removalKeys = new ArrayList();
			string sPeerTable;
			int iPeerRow;
			int iPeerOrdinal;
			string sPeerValue;
			int i;
			int sessionCount = page.Session.Count;
			NameValueCollection adds = new NameValueCollection();
			for (i = 0; i < sessionCount; ++i)
			{
				string sKey = page.Session.Keys[i];
				if (sKey.StartsWith("DbxDelta"))
				{
					// Values are carried over in string form, so a true flag comes back as the
					// string "True". Presence checks elsewhere only test for non-null, so they are
					// unaffected.
					string sValue = page.Session[i].ToString();
					ArrayList currentRows = ClassUtils.GetRowColFromKey(sKey, out sPeerTable, out iPeerRow, out iPeerOrdinal, out sPeerValue);
					if (sPeerTable == TableName && iPeerRow > iRow)
					{
						// The insert and delete arrays are shifted in step with the re-keyed
						// session entries.
						removalKeys.Add(sKey);

						string newKey = ClassUtils.GenKeyName("DbxDelta", TableName,
							iPeerRow - 1, iPeerOrdinal, sPeerValue, currentRows);
						adds.Add( newKey , sValue);

						// adjust deletes/inserts collection indexes
						if (sKey.IndexOf("dbxDelete") > 0 )
						{
							this.RemoveDeletedRow(TableName, iPeerRow);
							this.AddDeletedRow(TableName, iPeerRow - 1);
						}
						else if (sKey.IndexOf("dbxInsert") > 0 )
						{
							this.RemoveInsertedRow(TableName, iPeerRow);
							this.AddInsertedRow(TableName, iPeerRow - 1);
						}
					}
					else if (sPeerTable != TableName || iPeerRow != iRow)
					{
						// nothing to do - we do not change this key so add it
						removalKeys.Add(sKey);
						adds.Add( sKey , sValue);
					}
					else 
					{
						// final special case and not really a "special" case at all 
						// normal case - delta for this row
						removalKeys.Add(sKey);
					}
					
				}
			}

			// 2) remove the ones we must remove; replace the ones we must replace
			for (i = 0; i < removalKeys.Count; ++i)
			{
				// All removals happen before any add. A re-keyed name can equal a key on the
				// removal list, and removing afterwards would delete the new entry.
				page.Session.Remove(removalKeys[i].ToString());
			}
			for (i = 0; i < adds.Count; ++i)
			{
				page.Session.Add(adds.GetKey(i), adds[i]);
			}
		}

		/// <summary>
		/// After an insert delta for iRow is dropped, the current row moves to the nearest live row
		/// before it, or forward when iRow is 0.
		/// </summary>
		protected void UpdateForRemovedKey(Page page, string TableName, int iRow)
		{
			// if there is an "insert" delta key for this row, remove it and
			// adjust other keys in session state which may be affected
			string sKey = this.FindInsertKeyToRemove(TableName, iRow);
			if (sKey != null)
			{
				this.RemoveInsert(sKey, TableName, iRow);
				this.AdjustDeltaRows( TableName, iRow );
			}

			if (iRow > 0)
			{
				ResetCurrentRow(iRow - 1, TableName, -1);
			}
			else 
			{
				ResetCurrentRow(iRow + 1, TableName, +1);
			}
		}

		/// <summary>
		/// Builds the current-row list used inside delta keys. Every slot but the parents' is
		/// forced to 0 so a key depends on the parent positions only, not on where this table or
		/// its detail tables are scrolled.
		/// </summary>
		protected ArrayList RegularizeParentRows( string TableName )
		{
			ArrayList currentRows = new ArrayList();
			ArrayList parents = new ArrayList();
			// Climbs from the table's parent up to the root and collects table indexes. For
			// example, for C under B under A, only B's and A's slots keep their current rows. The
			// chain has to end with a null parent.
			for (string p = dataSourceAccess.ParentTableNameForChildTable(TableName); p != null; p = dataSourceAccess.ParentTableNameForChildTable(p))
				parents.Add(dataSource.IndexOfTable(p));
			for (int i = 0; i < this.CurrentRow.Length; ++i)
			{
				if (parents.IndexOf(i) < 0)
				{
					currentRows.Add(0);
				}
				else 
				{
					currentRows.Add(this.CurrentRow[i]);
				}
			}
			return currentRows;
		}

		/// <summary>
		/// A one-shot flag: reading it removes it, so a second call returns false until the flag is
		/// set again.
		/// </summary>
		protected bool IsRowInvalid( string TableName )
		{
			bool bInvalid = false;
			object keyObj = page.Session["_InvRow_" + TableName];
			if (keyObj != null)
			{
				bInvalid = true;
				page.Session.Remove("_InvRow_" + TableName);
			}
			return bInvalid;
		}

		/// <summary>
		/// Records a delete delta, marks the row in the deleted array, and clears the table's
		/// updated flag before choosing a new current row.
		/// </summary>
		protected void UpdateApplicationStateForDelete(int iRow, string TableName)
		{
			if (IsRowInvalid( TableName ))
				return;

			// Same key construction as IsRowDeleted. The stored value is only ever tested for
			// presence.
			string sKey = ClassUtils.GenKeyName("DbxDelta", TableName, 
				iRow, 0, null,
				this.RegularizeParentRows( TableName ) ) + "dbxDelete" ;
			page.Session[sKey] = true;

			this.AddDeletedRow( TableName, iRow );
			this.SetDatasetUpdated( TableName, false );
	
			int iRowCount = this.GetRowCount(TableName) - this.GetDeleteCount( TableName, -1);
			// With no live rows left the current row becomes -1. Otherwise it moves back when the
			// previous row is live, and forward otherwise.
			if (iRowCount <= 0)
			{
				setCurrentRow( TableName, -1 );
			}
			else if (iRow > 0 && !this.IsRowDeleted( TableName, iRow - 1))
			{
				this.ResetCurrentRow(iRow, TableName, -1);
			}
			else 
			{
				this.ResetCurrentRow(iRow, TableName, +1);
			}
			// A last row of -1 makes ForceUpdate skip writing posted values into the row just
			// deleted.
			this.setLastRow( TableName, -1 );

			this.AdjustChildCurrentRow( TableName, false );

			this.RemoveAggKeyForColumn( TableName, ""); 

			// Remembering the key lets ClearLastError roll back exactly this delete.
			page.Session["_LastKey"] = sKey;

		}

		/// <summary>
		/// Also decrements the stored row count by one, since an undone insert removes the appended
		/// row.
		/// </summary>
		private void RemoveInsert(string sKey, string TableName, int iRow)
		{
			this.RemoveInsertedRow( TableName, iRow );
			page.Session.Remove(sKey);
			this.SetRowCount( TableName, this.GetRowCount(TableName) - 1 );
		}

		/// <summary>
		/// Returns null when iRow is past the end or the object is neither a table nor a view.
		/// </summary>
		private DataRow RowFromObject(Object tableOrView, int iRow)
		{
			if (tableOrView is DataTable)
			{
				if (iRow < ((DataTable)tableOrView).Rows.Count)
				{
					return ((DataTable) tableOrView).Rows[iRow];
				}
			}
			else if (tableOrView is DataView)
			{
				if (iRow < ((DataView) tableOrView).Count)
				{
					return ((DataView) tableOrView)[iRow].Row;
				}
			}
			return null;
		}

		private void RemoveDelete(string sKey, string TableName, int iRow)
		{
			this.RemoveDeletedRow( TableName, iRow );
			page.Session.Remove(sKey);
		}

		/// <summary>
		/// iRow is the current row count, so the new row is appended. For example, with 5 rows the
		/// new row gets index 5, the count becomes 6, and ResetCurrentRow keeps 5 as current
		/// because it is live.
		/// </summary>
		protected void UpdateApplicationStateForInsert(int iRow, string TableName)
		{
			string sKey = ClassUtils.GenKeyName("DbxDelta", TableName, 
				iRow, 0,   null,
				this.RegularizeParentRows( TableName ) ) + "dbxInsert" ;

			this.AddInsertedRow( TableName, iRow );
			page.Session[sKey] = true;

			this.SetDatasetUpdated( TableName, false );
	
			// The count is set before ResetCurrentRow so the new index is in range and not wrapped
			// to 0.
			this.SetRowCount( TableName, iRow + 1);
			this.ResetCurrentRow(iRow, TableName, -1);

			page.Session["_LastKey"] = sKey;
		}

		/// <summary>
		/// Looks the column up by ordinal in the table, or in the view's underlying table. It
		/// returns null for any other object.
		/// </summary>
		protected DataColumn ColumnFromColumnName(Object table, int iColumn)
		{
			if (table is DataTable)
			{
				return ((DataTable) table).Columns[iColumn];
			}
			else if (table is DataView)
			{
				return ((DataView) table).Table.Columns[iColumn];
			}

			return null;
		}

		/// <summary>
		/// True when the column is a child column of a relation in which its table is the child, or
		/// a parent column of a relation in which its table is the parent.
		/// </summary>
		protected bool IsKeyColumn(DataColumn column)
		{
			DataRelation dr = dataSourceAccess.GetRelation(page, "", column.Table.TableName);
			if (dr != null)
			{
				for (int i = 0; i < dr.ChildColumns.Length; ++i)
				{
					if (dr.ChildColumns[i].ColumnName == column.ColumnName)
					{
						return true;
					}
				}
			}
			dr = dataSourceAccess.GetRelation(page, column.Table.TableName, "");
			if (dr != null)
			{
				for (int i = 0; i < dr.ParentColumns.Length; ++i)
				{
					if (dr.ParentColumns[i].ColumnName == column.ColumnName)
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// True when the column is one of the table's own constraint columns toward its parent, as
		/// reported by the data source.
		/// </summary>
		protected bool IsParentColumn(DataColumn column, string TableName)
		{
			DataColumn[] cols, parentCols;
			dataSourceAccess.GetConstraintColumnsForParent( TableName, out cols, out parentCols);
			if (cols != null)
			{
				for (int i = 0; i < cols.Length; ++i)
				{
					if (cols[i].ColumnName == column.ColumnName)
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// The data source checks detail records for the current row, so the current row is moved
		/// to iRow temporarily. The finally block restores it, including the session copy, even if
		/// the check throws.
		/// </summary>
		protected bool HasDetailRecords(String TableName, int iRow)
		{
			bool bResult = false;
			int iCurrentRow = getCurrentRow(TableName);
			this.setCurrentRow( TableName, iRow);
			try 
			{
				bResult = idataSource.HasDetailRecords( page, TableName );
			}
			finally
			{
				setCurrentRow(TableName, iCurrentRow);
			}

			return bResult;
		}

		protected void UpdateApplicationStateForUndo(string TableName)
		{
			// Undo-all on a master table discards every session change and the user XML file, then
			// clears aggregate caches and updated flags for all related tables. Detail tables fall
			// through to the per-key path below.
			if (this.clientAction == ClientAction.ecaUndoAll && !dataSourceAccess.IsDetailTable( TableName))
			{
				/// <summary>when Undoing all we remove all sessionchanges</summary>
				dataSourceAccess.ClearSessionChanges( page );
				idataSource.DeleteUserXmlFile(page);
				page.Session["_LastKey"] = null;
				for (int j = 0; j < this.RelatedTables.Count; j++)
				{
					this.RemoveAggKeyForColumn( this.RelatedTables[j].ToString(), "");
					this.SetDatasetUpdated( this.RelatedTables[j].ToString(), false);
				}
				return;
			}
			bool bSetState = false;
			Object tableOrView = dataSourceAccess.GetTableOrView( page, TableName, false, false, false );

			int iNoOfSessionKeys = page.Session.Count;
			// Scans from the last session entry backward. The count is checked again on each step
			// because removals shrink the session.
			for (int i = iNoOfSessionKeys - 1; i >= 0; --i)
			{
				if (page.Session.Count > i && page.Session.Keys[i].StartsWith("DbxDelta"))
				{
					int iCol, iRow;
					string sKey = page.Session.Keys[i];
					string sKeyTable = null; // prime the pump in case it is blank
					string sColValue;
                    ClassUtils.GetRowColFromKey(sKey, out sKeyTable, out iRow, out iCol, out sColValue);
					if (sKeyTable == TableName)
					{
						// Delete deltas are simply removed. Insert deltas are refused with a
						// warning, and the scan stops, when the row already has detail records.
						if (sKey.IndexOf("dbxDelete") > 0)
						{
							this.RemoveDelete( sKey, TableName, iRow);
							this.RemoveAggKeyForColumn( TableName, "");
						}
						else if (sKey.IndexOf("dbxInsert") > 0)
						{
							if (HasDetailRecords(TableName, iRow))
							{
								LogWarning(BdwResources.GetString("CantUndoParentInsert"));
								break;
							}						
							this.RemoveInsert( sKey, TableName, iRow);
							this.RemoveAggKeyForColumn( TableName, ""); 
						}
						else
						{
							// A column delta is refused when the column links to the parent and
							// the row has detail records. Otherwise the delta and that column's
							// aggregate caches are removed.
							DataColumn column = ColumnFromColumnName(tableOrView, iCol);
							if (IsParentColumn(column, TableName) && HasDetailRecords(TableName, iRow))
							{
								LogWarning(BdwResources.GetString("CantUndoParentInsert"));
								break;
							}						
							page.Session.Remove(sKey);
							this.RemoveAggKeyForColumn( TableName, column.ColumnName); 

							// A plain undo that removes an empty-value key column of an inserted
							// row reopens insert mode for the table. This is recorded in bSetState
							// and applied to clientAction below.
							if (this.clientAction == ClientAction.ecaUndo  && 
								ClassUtils.IsEmpty(sColValue) && this.IsRowInserted(TableName, iRow))
							{
								if (this.dataSource.IsKeyColumn( tableOrView, iCol ))
								{
									page.Session[TableName + "_InsertingRow"] = InsertState.InsertStart;
									bSetState = true;
								}
							}
						}
	
						// "< 1" selects non-insert deltas, which re-settle the current row
						// backward. An undone insert that was the current row moves to a neighbour
						// instead, and the last row is cleared so no posted values are written to
						// it.
						if (this.clientAction == ClientAction.ecaUndo && sKey.IndexOf("dbxInsert") < 1)
						{
							ResetCurrentRow(iRow, TableName, -1);
						}
						else if (sKey.IndexOf("dbxInsert") > 1 && iRow == this.getCurrentRow(TableName))
						{
							if (iRow > 0)
							{
								ResetCurrentRow(iRow - 1, TableName, 1);
							}
							else 
							{
								ResetCurrentRow(iRow + 1, TableName, 1);
							}
							this.setLastRow(TableName, -1);
						}
						
						this.SetDatasetUpdated( TableName, false );
						
						// Plain undo removes only the newest matching delta, after reopening insert
						// mode when it asked for that. Undo-all keeps looping.
						if (this.clientAction == ClientAction.ecaUndo)
						{
							if (bSetState)
							{
								this.clientAction = ClientAction.ecaInsert;
							}
							break;
						}

						if (bSetState)
						{
							this.clientAction = ClientAction.ecaInsert;
						}

						page.Session["_LastKey"] = null;
					}
				}
			}

			// remove the update
			dataSourceAccess.RemoveLastChange( page );

			// After undo-all the current row is the first live row. Otherwise, if no row is
			// current but rows exist, row 0 becomes current.
			if (this.clientAction == ClientAction.ecaUndoAll)
			{
				ResetCurrentRow(0, TableName, 1);
			}
			else if (this.getCurrentRow(TableName) < 0 && this.GetRowCount(TableName) > 0)
			{
				setCurrentRow(TableName, 0);
			}
			this.SetDatasetUpdated( TableName, false );
			AdjustChildCurrentRow(TableName, false);
		}

		/// <summary>
		/// Records each table's current row in RelatedTables order, then moves every table to its
		/// last row, so the GetTableOrView call that follows sees each table at the row its posted
		/// values came from.
		/// </summary>
		protected void SaveCurrentRows( ArrayList currentRows )
		{
			for (int i = 0; i < this.RelatedTables.Count; ++i)
			{
				string TableName = Convert.ToString( RelatedTables[i] );
				currentRows.Add( getCurrentRow( TableName ) );
				this.setCurrentRow( TableName, this.getLastRow( TableName ) );
			}
		}

		/// <summary>
		/// Expects the list built by SaveCurrentRows, in the same order. It also clears every
		/// updated flag.
		/// </summary>
		protected void RestoreCurrentRows( ArrayList currentRows  )
		{
			for (int i = 0; i < this.RelatedTables.Count; ++i)
			{
				string TableName = Convert.ToString( RelatedTables[i] );
				this.setCurrentRow( TableName, Convert.ToInt32( currentRows[i] ) );
				this.SetDatasetUpdated( TableName, false );
			}
		}

		/// <summary>
		/// Returns null for any object that is neither a view nor a table.
		/// </summary>
		protected DataTable TableFromObject(object o)
		{
			if (o is DataView)
			{
				return ((DataView) o).Table;
			}
			return o as DataTable;
		}

		/// <summary>
		/// Writes the posted values of the table's last row into the data. It returns at once,
		/// consuming the flag, if the row was marked invalid.
		/// </summary>
		public void UpdateApplicationState(string TableName, int ParentRow)
		{
			if (this.IsRowInvalid( TableName )) 
				return;

			object dataObj = null;

			// Once an insert has reached InsertEnd, the fetch is asked not to update values.
			bool bUpdateValues = (this.GetInsertState(TableName) != InsertState.InsertEnd );

			// Finds the top-most ancestor. sTopParent stays null for a table without a parent.
			String sRelatedTableName = dataSourceAccess.ParentTableNameForChildTable(TableName);
			String sTopParent = sRelatedTableName;
			while (sRelatedTableName != null)
			{
				sTopParent = sRelatedTableName;
				sRelatedTableName = dataSourceAccess.ParentTableNameForChildTable(sTopParent);
			}

			// Root tables, and calls with ParentRow -1, update directly. Child tables have every
			// current row swapped to its last row for the update, and the finally block restores
			// them even on failure.
			if (sTopParent == null || ParentRow == -1)
			{
				dataObj = dataSourceAccess.GetTableOrView(page, TableName, true, true, bUpdateValues);
				ForceUpdate( dataObj, TableName);
			}
			else
			{
				ArrayList currentRows = new ArrayList();
				this.SaveCurrentRows( currentRows );
				try 
				{
					dataObj = dataSourceAccess.GetTableOrView(page, TableName, true, true, bUpdateValues);
					if (dataObj != null)
					{
						this.ForceUpdate( dataObj, TableName );
					}
				}
				finally 
				{
					this.RestoreCurrentRows( currentRows);
				}
			}
		}


		/// <summary>
		/// True as soon as any related table reports pending changes. Always false at design time.
		/// </summary>
		public bool HasDelta()
		{
			for (int i = 0; i < RelatedTables.Count; ++i)
			{
				if (this.HasDelta( RelatedTables[i].ToString() ))
					return true;
			}
			return false;
		}

		public bool HasDelta(String TableName)
		{
			if (ClassUtils.IsDesignTime(page))
			{
				return false;
			}

			return idataSource.HasDelta(page, TableName); 
		}

		/// <summary>
		/// Starts the index at the number of existing "_AggKey:" entries and steps up to a free
		/// name. For example, with "_AggKey:0" and "_AggKey:2" present, it starts at 2, finds it
		/// taken, and uses 3.
		/// </summary>
		protected void RegisterAggKey(string AggKey)
		{
			int i = 0;
			for (int j = 0; j < page.Session.Count; ++j)
			{
				string key = page.Session.Keys[j];
				if (key.StartsWith("_AggKey:"))
				{
					++i;
				}
			}
			string s1 = "_AggKey:" + Convert.ToString(i);

			while (page.Session[s1] != null)
			{
				++i;
				s1 = "_AggKey:" + Convert.ToString(i);
			}
			page.Session.Add(s1, AggKey);
		}

		/// <summary>
		/// Iterates backward because entries are removed inside the loop. An empty ColumnName
		/// matches every registered key.
		/// </summary>
		protected void RemoveAggKeyForColumn(string TableName, string ColumnName)
		{
			for (int i = page.Session.Count - 1; i >= 0; --i)
			{
				string key = page.Session.Keys[i];
				if (key.StartsWith("_AggKey:"))
				{
					string sess = Convert.ToString(page.Session[key]);
					// A substring test, so column "Price" also matches the cache key of a column
					// whose name starts with "Price".
					if (sess.IndexOf("_Aggs" + TableName + ":" + ColumnName) >= 0
						|| ClassUtils.IsEmpty(ColumnName))
					{
						// Removes both the cached aggregate, which is named by the registry value,
						// and the registry entry itself.
						page.Session.Remove(sess);
						page.Session.Remove(key);
					}
				}
			}
		}

		/// <summary>
		/// Visits every row but the deleted ones; j is the row count minus deletes.
		/// With ignoreNullValues the average divides by the non-null count. For example, values 2,
		/// 4 and null give 6/2=3, and 6/3=2 without it. A divisor of 0 leaves the sum unchanged.
		/// </summary>
		protected double UpdateAggregateTotal(string TableName, string ColumnName, bool getAvg, bool ignoreNullValues)
		{
			Object tableOrView = dataSourceAccess.GetTableOrView( page, TableName, true, false, false );
			double d = 0.0D;
			object obj = null;
			int i = 0;
			int j = this.GetRowCount( TableName ) - this.GetDeleteCount( TableName, -1);

			for(int k = 0; k < this.GetRowCount( TableName ); ++k)
			{
				// At design time the deleted check is skipped, so every row counts. Nulls among
				// the counted rows are tallied in i for the average's divisor.
				if (!(!ClassUtils.IsDesignTime(page) && this.IsRowDeleted( TableName, k )))
				{
					if (tableOrView is DataTable)
					{
						obj = ((DataTable) tableOrView).Rows[k][ColumnName];
					}
					else
					{
						obj = ((DataView) tableOrView)[k].Row[ColumnName];
					}

					if ((obj != null) && (!(obj is DBNull)))
					{
						d += Convert.ToDouble(obj);
					}
					else
					{
						++i;
					}
				}
			}
			if (getAvg)
			{
				if (ignoreNullValues)
				{
					if (j - i > 0)
					{
						d = d / ((double) (j - i));
					}
				}
				else if (j > 0)
				{
					d = d / ((double) (j));
				}
			}
			return d;
		}

		/// <summary>
		/// Null sorts before any value, and two nulls compare equal. Column types not listed, such
		/// as Boolean or Guid, compare as equal (0). Numeric types compare by value, so on an Int32
		/// column 10 &gt; 9, where a string comparison would put "10" first.
		/// </summary>
		protected int ObjectCompare(object o1, object o2, DataColumn column)
		{
			int i = 0;
			if (o1 == null)
			{
				if (o2 != null)
				{
					i = -1;
				}
			}
			else if (o2 == null)
			{
				if (o1 != null)
				{
					i = 1;
				}
			}
			else if (column.DataType == System.Type.GetType("System.String"))
			{
				i = o1.ToString().CompareTo(o2.ToString());
			}
			else if (column.DataType == System.Type.GetType("System.Double"))
			{
				i = Convert.ToDouble(o1).CompareTo(Convert.ToDouble(o2));
			}
			else if (column.DataType == System.Type.GetType("System.Int32"))
			{
				i = Convert.ToInt32(o1).CompareTo(Convert.ToInt32(o2));
			}
			else if (column.DataType == System.Type.GetType("System.Int16"))
			{
				i = Convert.ToInt16(o1).CompareTo(Convert.ToInt16(o2));
			}
			else if (column.DataType == System.Type.GetType("System.UInt32"))
			{
				i = Convert.ToUInt32(o1).CompareTo(Convert.ToUInt32(o2));
			}
			else if (column.DataType == System.Type.GetType("System.UInt16"))
			{
				i = Convert.ToUInt16(o1).CompareTo(Convert.ToUInt16(o2));
			}
			else if (column.DataType == System.Type.GetType("System.Int64"))
			{
				i = Convert.ToInt64(o1).CompareTo(Convert.ToInt64(o2));
			}
			else if (column.DataType == System.Type.GetType("System.DateTime"))
			{
				i = Convert.ToDateTime(o1).CompareTo(Convert.ToDateTime(o2));
			}
			else if (column.DataType == System.Type.GetType("System.Decimal"))
			{
				i = Convert.ToDecimal(o1).CompareTo(Convert.ToDecimal(o2));
			}
			else if (column.DataType == System.Type.GetType("System.Single"))
			{
				i = Convert.ToSingle(o1).CompareTo(Convert.ToSingle(o2));
			}
			else if (column.DataType == System.Type.GetType("System.Char"))
			{
				i = Convert.ToChar(o1).CompareTo(Convert.ToChar(o2));
			}
			return i;
		}

		/// <summary>
		/// With ignoreNull false, a null after a candidate resets a minimum to null, while a
		/// maximum keeps its candidate. A null before any candidate is skipped. For example, a
		/// minimum over 5, null, 3 goes 5, then null, then 3, giving 3.
		/// </summary>
		protected object UpdateAggregateMinOrMax(string TableName, string ColumnName, bool bMin, bool ignoreNull)
		{
			Object tableOrView = dataSourceAccess.GetTableOrView( page, TableName, true, false, false );
			object obj = null;
			DataColumn column;
			object obj1;

			int j = this.GetRowCount( TableName ) - this.GetDeleteCount( TableName, -1);
			if (tableOrView is DataTable)
			{
				column = ((DataTable) tableOrView).Columns[ColumnName];
			}
			else 
			{
				column = ((DataView) tableOrView).Table.Columns[ColumnName];
			}
			for(int k = 0; k < this.GetRowCount( TableName ); ++k)
			{
				if (!(!ClassUtils.IsDesignTime( page ) && this.IsRowDeleted( TableName, k )))
				{
					if (tableOrView is DataTable)
					{
						obj1 = ((DataTable) tableOrView).Rows[k][ColumnName];
					}
					else
					{
						obj1 = ((DataView) tableOrView)[k].Row[ColumnName];
					}

					// With ignoreNull set, null and DBNull cells are skipped entirely.
					if (!(((obj1 == null) || (obj1 is DBNull)) && ignoreNull))
					{
						if (obj == null)
						{
							if (!(obj1 is DBNull))
							{
								obj = obj1;
							}
						}
						else if ((obj1 == null) || (obj1 is DBNull))
						{
							if (bMin)
							{
								obj = null;
							}
						}
						else
						{
							int i = ObjectCompare(obj, obj1, column);
							if (bMin && (i > 0))
							{
								obj = obj1;
							}
							else if (!bMin && (i < 0))
							{
								obj = obj1;
							}
						}
					}
				}
			}

			return obj;
		}

		/// <summary>
		/// The result is cached in session and registered so RemoveAggKeyForColumn can drop it. A
		/// stored null reads as a cache miss, so a null minimum is recomputed on every call.
		/// </summary>
		protected object GetMinForField(string TableName, string ColumnName, bool ignoreNullValues)
		{
			string key =  "_Aggs" + TableName + ":" + ColumnName + ":_AggMin";

			object obj;
			if (!ClassUtils.IsDesignTime(page))
			{
				obj = page.Session[key];
			}
			else
			{
				obj = null;
			}

			if (obj == null)
			{
				obj = UpdateAggregateMinOrMax( TableName, ColumnName, true, ignoreNullValues);
				if (!ClassUtils.IsDesignTime(page))
				{
					RegisterAggKey( key );
					page.Session[key] =  obj;
				}
			}

			return obj;
		}

		protected object GetMaxForField(string TableName, string ColumnName, bool ignoreNullValues)
		{
			string key =  "_Aggs" + TableName + ":" + ColumnName + ":_AggMax";

			object obj;
			if (!ClassUtils.IsDesignTime(page))
			{
				obj = page.Session[key];
			}
			else
			{
				obj = null;
			}

			if (obj == null)
			{
				obj = UpdateAggregateMinOrMax( TableName, ColumnName, false, ignoreNullValues);
				if (!ClassUtils.IsDesignTime(page))
				{
					RegisterAggKey( key );
					page.Session[key] =  obj;
				}
			}

			return obj;
		}

		/// <summary>
		/// The cache key includes the ignoreNulls flag, so the two modes are cached separately.
		/// </summary>
		protected object GetTotalOrAvgForField(string TableName, string ColumnName, bool getAvg, bool ignoreNulls)
		{
			string key;
			if (getAvg)
			{
				key = ClassUtils.GenKeyForAggregate( TableName, ColumnName, ignoreNulls, "_AggAvg");
			}
			else 
			{
				key = ClassUtils.GenKeyForAggregate( TableName, ColumnName, ignoreNulls, "_AggTotal");
			}

			object obj;
			if (!ClassUtils.IsDesignTime(page))
			{
				obj = page.Session[key];
			}
			else 
			{
				obj = null;
			}
			if (obj == null)
			{
				obj = UpdateAggregateTotal(TableName, ColumnName, getAvg, ignoreNulls);
				if (!ClassUtils.IsDesignTime( page ))
				{
					RegisterAggKey(key);
					page.Session[key] = obj;
				}
			}
			return obj;
		}

		/// <summary>
		/// Counts live rows, minus nulls when nulls are ignored. For example, 6 rows with 1 deleted
		/// and 2 nulls among the live rows gives 3. This count is not cached.
		/// </summary>
		protected object AggCount(string TableName, string ColumnName, bool ignoreNullValues)
		{
			int i = this.GetRowCount( TableName ) - this.GetDeleteCount( TableName, -1);
			if (ignoreNullValues) 
			{
				object tableOrView = dataSourceAccess.GetTableOrView( page, TableName, true, false, false );
				for (int k = 0; k < this.GetRowCount( TableName ); ++k)
				{
					object obj = null; // obj ref
					if (ClassUtils.IsDesignTime(page) || !this.IsRowDeleted( TableName, k ))
					{
						if (tableOrView is DataTable)
						{
							obj = ((DataTable) tableOrView).Rows[k][ColumnName];
						}
						else 
						{
							obj = ((DataView) tableOrView)[k].Row[ColumnName];
						}
						if ((obj == null) || (obj is DBNull))
						{
							i--;
						}
					}
				}
			}
			return i; 
		}

		/// <summary>
		/// Sum and average come back as double, count as int, and min and max as the column's own
		/// value. An unlisted AggType returns null.
		/// </summary>
		public object GetAggregateValue(string TableName, string ColumnName, AggType aggType, 
			bool ignoreNullValues )
		{
			object obj = null;
			switch (aggType) 
			{
				case AggType.aggAvg : 
					obj = Convert.ToDouble(this.GetTotalOrAvgForField(TableName, ColumnName, 
						true, ignoreNullValues));
					break;
				case AggType.aggSum :
					obj = Convert.ToDouble(this.GetTotalOrAvgForField(TableName, ColumnName, 
						false, ignoreNullValues));
					break;
				case AggType.aggCount :
					obj = this.AggCount(TableName, ColumnName, ignoreNullValues );
					break;
				case AggType.aggMin : 
					obj = this.GetMinForField(TableName, ColumnName, ignoreNullValues );
					break;
				case AggType.aggMax :
					obj = this.GetMaxForField(TableName, ColumnName, ignoreNullValues );
					break;
			}

			return obj;
		}

		/// <summary>
		/// True when any column disallows DBNull.
		/// </summary>
		private bool HasConstraints(DataTable table)
		{
			for (int i = 0; i < table.Columns.Count; ++i)
			{
				if (!table.Columns[i].AllowDBNull)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Moves FCurrentRowHolder according to the action and commits it through ResetCurrentRow.
		/// The return value is true for navigation, ecaDeleteRow and ecaSetRow, which tells the
		/// caller the row changed.
		/// </summary>
		protected bool HandleClientAction(ClientAction clientAction, int ARowCount, 
			string TableName, int ParentRow, int RowToSet)
		{
			// The starting row is kept so that, when errors were logged, ResetCurrentRow returns
			// to it.
			int iCurrentRow = this.FCurrentRowHolder;
			int iDirection = 1;
			bool bNewRow = false;
			bool bUndoRow = false;

			switch (clientAction)
			{
				case ClientAction.ecaPrevious :
					page.Session[TableName + "_LastButtonSelected"] = "Prev";
					// Prev steps over deleted rows and stays on the first live row instead of
					// wrapping to the last.
					do this.FCurrentRowHolder--; while (this.FCurrentRowHolder >= 0 && this.IsRowDeleted(TableName, this.FCurrentRowHolder));
					if (this.FCurrentRowHolder < 0)
						this.FCurrentRowHolder = iCurrentRow;
					iDirection = -1;

					bNewRow = true;
					break;

				// If there is no live row ahead, the holder goes back to where it started. For
				// example, at row 3 of 4 with no live row after it, the current row stays 3.
				case ClientAction.ecaNext :
					page.Session[TableName + "_LastButtonSelected"] = "Next";
					do this.FCurrentRowHolder++; while (this.FCurrentRowHolder < ARowCount && this.IsRowDeleted(TableName, this.FCurrentRowHolder));
					if (this.FCurrentRowHolder >= ARowCount)
						this.FCurrentRowHolder = iCurrentRow;
					// has to always be true so we don't leave the view before firing the event
					bNewRow = true; 
					break;

				case ClientAction.ecaFirst :
					page.Session[TableName + "_LastButtonSelected"] = "First";
					this.FCurrentRowHolder = 0;

					bNewRow = true;
					break;

				// Direction -1 makes ResetCurrentRow walk back over trailing deleted rows to the
				// last live one.
				case ClientAction.ecaLast :
					page.Session[TableName + "_LastButtonSelected"] = "Last";
					iDirection = -1;
					this.FCurrentRowHolder = ARowCount - 1;

					bNewRow = true;
					break;

				case ClientAction.ecaUndo :
					page.Session[TableName + "_LastButtonSelected"] = "Undo";
					bUndoRow = true;

					break;

				case ClientAction.ecaUndoAll :
					page.Session[TableName + "_LastButtonSelected"] = "UndoAll";
					bUndoRow = true;
					break;

				case ClientAction.ecaInsert :
					page.Session[TableName + "_LastButtonSelected"] = "Insert";

					// The current row's pending edits are applied, and auto-applied if a handler
					// exists, before the new row is appended at index ARowCount.
					this.UpdateApplicationState( TableName, ParentRow );

					if (dataSourceAccess.HasAutoApplyEvent())
					{
						dataSourceAccess.DoOnAutoApplyChanges( page );
						SetTablesUpdated(TableName, false);
					}

					this.UpdateApplicationStateForInsert( ARowCount, TableName );
					this.FCurrentRowHolder = this.getCurrentRow( TableName );
					bNewRow = false;
					page.Session[TableName + "_InsertingRow"] = InsertState.InsertStart;
					break;

				case ClientAction.ecaDelete :
				case ClientAction.ecaDeleteRow :
					page.Session[TableName + "_LastButtonSelected"] = "Delete";

					// ecaDeleteRow comes from a grid with a visible row index, which
					// AddDeletedToRowCount converts to a physical index before deleting.
					if (clientAction == ClientAction.ecaDeleteRow)
					{
						bNewRow = true;
					}
					if (clientAction == ClientAction.ecaDeleteRow)
					{
						this.FCurrentRowHolder = this.AddDeletedToRowCount( TableName, RowToSet);
					}
					this.UpdateApplicationStateForDelete( this.FCurrentRowHolder, TableName );
					this.FCurrentRowHolder = this.getCurrentRow( TableName );
					break;


				// Converts the posted visible index to a physical row without writing any delta.
				case ClientAction.ecaSetRow :
					bNewRow = true;
					this.FCurrentRowHolder = this.AddDeletedToRowCount( TableName, RowToSet);
					break;
			}


			// Row moves and no-action postbacks write the posted values into the last row before
			// moving on.
			if (bNewRow || clientAction == ClientAction.ecaNone)
			{
				this.UpdateApplicationState( TableName, ParentRow );
			}

			// Only tables up to the one that last changed row in this request are reset, since
			// later tables were already adjusted by AdjustChildCurrentRow.
			if (dataSource.IndexOfTable(TableName) <= FRowChangeController)
			{
				if (FErrors.Count > 0)
					ResetCurrentRow(iCurrentRow, TableName, iDirection);
				else
					ResetCurrentRow(this.FCurrentRowHolder, TableName, iDirection);
			}

			// Undo runs after the reset so it can place the current row itself.
			if (bUndoRow)
			{
				this.UpdateApplicationStateForUndo( TableName );
			}

			// Detail table counts are refreshed from their views, except after delete, insert and
			// undo, which maintain the count themselves.
			if (dataSourceAccess.IsDetailTable( TableName )  && clientAction != ClientAction.ecaDelete 
				&& clientAction != ClientAction.ecaInsert && clientAction != ClientAction.ecaUndo )
			{
				this.SetRowCount( TableName, this.GetChildRowCount( TableName ) );
			}

			return bNewRow;
		}

		/// <summary>
		/// Maps posted buttons to an action. The first match wins, in this order: cancel (per table
		/// or global), Next, Prev, First, Last, Apply, Refresh, Delete, Insert, Undo, UndoAll, set
		/// row, delete row.
		/// </summary>
		private ClientAction GetClientAction(NameValueCollection postCollection, string TableName, ref int RowToSet, ref bool bNewRow)
		{
			int iRowCount = Convert.ToInt32(page.Session[TableName + "RowCount"]);
			ClientAction clientAction = ClientAction.ecaNone;
			// The global "_DBWebCancelAll" session flag cancels every table's action.
			if (ClassUtils.PostCollectionHasValue( postCollection, TableName, "_CancelChange")
				|| page.Session["_DBWebCancelAll"] != null)
			{
				clientAction = ClientAction.ecaCancel;
			}
			else if (ClassUtils.PostCollectionHasValue( postCollection, TableName, "Next"))
			{
				clientAction = ClientAction.ecaNext;
			}
			else if (ClassUtils.PostCollectionHasValue( postCollection, TableName, "Prev"))
			{
				clientAction = ClientAction.ecaPrevious;
			}
			else if (ClassUtils.PostCollectionHasValue( postCollection, TableName, "First"))
			{
				clientAction = ClientAction.ecaFirst;
			}
			else if (ClassUtils.PostCollectionHasValue( postCollection, TableName, "Last"))
			{
				clientAction = ClientAction.ecaLast;
			}
			else if (ClassUtils.PostCollectionHasValue( postCollection, TableName, "ApplyToServer"))
			{
				clientAction = ClientAction.ecaApply;
			}
			else if (ClassUtils.PostCollectionHasValue( postCollection, TableName, "RefreshData"))
			{
				clientAction = ClientAction.ecaRefresh;
			}
			else if (ClassUtils.PostCollectionHasValue( postCollection, TableName, "Delete"))
			{
				// Delete is cancelled when no live rows remain, or when the row has detail records
				// and master deletes are disallowed.
				if (iRowCount - GetDeleteCount( TableName, -1 ) == 0 )
				{
					clientAction = ClientAction.ecaCancel;
				}
				else if (this.idataSource.HasDetailRecords(page, TableName ) && this.dataSource.CascadingDeletes == CascadingDeleteOption.noMasterDelete)
				{
					clientAction = ClientAction.ecaCancel;
				}
				if (clientAction != ClientAction.ecaCancel)
					clientAction = ClientAction.ecaDelete;
			}
			else if (ClassUtils.PostCollectionHasValue( postCollection, TableName, "Insert"))
			{
				// Insert is cancelled after a constraint failure in this request, or when the
				// source is a sorted DataView. bNewRow is set in every case.
				if (FDisallowInsert)
				{
					clientAction = ClientAction.ecaCancel;
				}
				if (this.dataSource.DataSource is DataView && !ClassUtils.IsEmpty( (this.dataSource.DataSource as DataView).Sort ))
				{
					clientAction = ClientAction.ecaCancel;
				}
				if (clientAction != ClientAction.ecaCancel)
					clientAction = ClientAction.ecaInsert;
				bNewRow = true;
			}
			else if (ClassUtils.PostCollectionHasValue( postCollection, TableName, "Undo"))
			{
				clientAction = ClientAction.ecaUndo;
			}
			else if (ClassUtils.PostCollectionHasValue( postCollection, TableName, "UndoAll"))
			{
				clientAction = ClientAction.ecaUndoAll;
			}
			else if (ClassUtils.PostCollectionHasValue( postCollection, TableName, "_SetCurrentRow"))
			{
				// The posted value is the target row index; HandleClientAction converts it from a
				// visible to a physical index.
				RowToSet = Convert.ToInt32(postCollection[TableName + ":_SetCurrentRow"]); 
				clientAction = ClientAction.ecaSetRow;
			}
			else if (ClassUtils.PostCollectionHasValue( postCollection, TableName, "_DeleteRow"))
			{
				if (iRowCount - GetDeleteCount( TableName, -1 ) == 0 )
				{
					clientAction = ClientAction.ecaCancel;
				}
				else if (this.idataSource.HasDetailRecords(page, TableName ) && this.dataSource.CascadingDeletes == CascadingDeleteOption.noMasterDelete)
				{
					clientAction = ClientAction.ecaCancel;
				}
				if (clientAction != ClientAction.ecaCancel)
					clientAction = ClientAction.ecaDeleteRow;
				RowToSet = Convert.ToInt32(postCollection[TableName + ":_DeleteRow"]); 
			}
			return clientAction;
		}

		/// <summary>
		/// The named table always gets false, whatever the value is. Only its descendants receive
		/// value.
		/// </summary>
		private void SetTablesUpdated(string TableName, bool value)
		{
			this.SetDatasetUpdated(TableName, false);

			DataRelation dr = dataSourceAccess.GetRelation(page, TableName, "");
			while (dr != null) 
			{
				this.SetDatasetUpdated(dr.ChildTable.TableName, value);
				dr = dataSourceAccess.GetRelation(page, dr.ChildTable.TableName, "");
			}
		}

		/// <summary>
		/// True as soon as a foreign key column has no recorded entry for this table. For example,
		/// with two foreign keys and only one entered, it returns true and keeps the changes.
		/// tableChanges is cleared only when every key is present.
		/// </summary>
		private bool CheckForNullForeignKeyValue(string TableName)
		{
			DataColumn[] keys = dataSource.GetForeignKeys( page, TableName );
			if (keys != null)
			{
				for (int i = 0; i < keys.Length; ++i)
				{
					if (this.tableChanges[ClassUtils.GenKeyForChangedColumn( TableName, keys[i].Ordinal )] == null)
					{
						return true;
					}
				}
			}
			tableChanges.Clear();
			return false;
		}

		/// <summary>
		/// Takes the first unprocessed table, climbs to its highest unprocessed ancestor, marks
		/// that one processed and returns it, so parents come before children. It returns null once
		/// every table is processed.
		/// </summary>
		private string NextTable(DataSet ds, ArrayList processedTables)
		{
			DataRelation parentRelation, childRelation;
			childRelation = null;
			for (int i = 0; i < ds.Tables.Count; ++i)
			{
				string sTableName = ds.Tables[i].TableName;
				if (processedTables.IndexOf(sTableName) < 0)
				{
					// The loop also stops when the relation found equals the one seen on the
					// previous step, which ends a relation cycle.
					parentRelation = dataSourceAccess.GetRelation(page, "", sTableName);
					while (parentRelation != null)
					{
						if (processedTables.IndexOf(parentRelation.ParentTable.TableName) < 0)
						{
							sTableName = parentRelation.ParentTable.TableName;
						}
						parentRelation = dataSourceAccess.GetRelation(page, "", 
							parentRelation.ParentTable.TableName);

						// we know we have cycled when we return back to an original childRelation
						if (parentRelation == childRelation)
						{
							break;
						}
						childRelation = parentRelation;
					}

					processedTables.Add(sTableName);
					return sTableName;
				}
			}
			return null;
		}

		/// <summary>
		/// Calls the per-table overload once per table, parents first. Auto-apply runs once at the
		/// end unless an insert is still open, and then clears updated flags from the first,
		/// top-level table downward.
		/// </summary>
		public void SetChangedValues(NameValueCollection postCollection)
		{
			DataSet dataSet = dataSourceAccess.DataSetFromDataSource(dataSource.DataSource);

			ArrayList processedTables = new ArrayList();
			string firstTable = null;

			// Assumes a DataSet is present; each pass adds exactly one table to processedTables.
			while (processedTables.Count < dataSet.Tables.Count)
			{
				string TableName = this.NextTable(dataSet, processedTables);
				/// <summary>loop through tables starting at highest parent that is not yet completed</summary>
				if (firstTable == null)
				{
					firstTable = TableName;
				}
				this.SetChangedValues(postCollection, TableName);
			}

			if (dataSourceAccess.HasAutoApplyEvent() && !this.InsertInProgress())
			{
				dataSourceAccess.DoOnAutoApplyChanges( page );
				SetTablesUpdated(firstTable, false);
			}
		}


		/// <summary>
		/// Handles one table's postback: restores its saved state, decodes the action, applies
		/// values or the action, checks foreign keys, and fires apply, refresh or scroll events.
		/// </summary>
		protected void SetChangedValues(NameValueCollection postCollection, string TableName)
		{
			bool bRowChanged = false;
			bool bNewRow = false;
			int iRowToSet = -1;
			int iParentRow = -1;
			int iLastRow = -1;

			// Convert.ToInt32 turns a missing session value into 0, so absent row count, row
			// index, parent row and last row all read as 0.
			int iRowCount = Convert.ToInt32(page.Session[TableName + "RowCount"]);
			this.FCurrentRowHolder = Convert.ToInt32(page.Session[TableName + "RowIndex"]);
			int iCurrentRow = this.FCurrentRowHolder; 

			iParentRow = Convert.ToInt32(page.Session[TableName + "FirstParentRow"]);

			iLastRow = Convert.ToInt32(page.Session[TableName + "LastRow"]);
			page.Session.Remove(TableName + "_LastButtonSelected");

			// An insert started on the previous request moves to InsertEnd here, so this
			// postback's values fill the new row and the foreign key check below applies.
			if (GetInsertState(TableName) == InsertState.InsertStart)
			{
				this.SetInsertState(TableName, InsertState.InsertEnd);
			}
			// Only an explicitly stored -1 falls back to the current row as the row to update.
			if (iLastRow == -1)
			{
				setLastRow( TableName, this.FCurrentRowHolder );
			}
			else
			{
				setLastRow( TableName, iLastRow );
			}

			// note: update of values based upon changes posted and 
			// value of last button clicked

			postCollectionValues.Clear();
			// Copies the form so ForceUpdate, which runs inside the calls below, can read the
			// posted values.
			for (int i = 0; i < postCollection.Count; ++i)
			{
				postCollectionValues.Add(postCollection.GetKey(i), postCollection.Get(i));
			}

			clientAction = this.GetClientAction(postCollection, TableName, ref iRowToSet, ref bNewRow);

			// A cancelled action leaves the table untouched, with no value update at all.
			if (clientAction == ClientAction.ecaCancel)
			{
				return;
			}

			if (clientAction == ClientAction.ecaNone || clientAction == ClientAction.ecaApply)
			{
				this.UpdateApplicationState(TableName, iParentRow);
			}
			else 
			{
				bRowChanged = this.HandleClientAction( clientAction, iRowCount, TableName, iParentRow, iRowToSet);
			}

			// A finished insert with a missing foreign key value is reported as an error. The row
			// is restored and the last change is rolled back before the method returns early.
			if (GetInsertState(TableName) == InsertState.InsertEnd && clientAction != ClientAction.ecaDelete &&
				clientAction != ClientAction.ecaUndo && clientAction != ClientAction.ecaUndoAll && 
				this.CheckForNullForeignKeyValue( TableName ))
			{
				Exception exp = new Exception(BdwResources.GetString("NoNullForeignKey"));
				this.HandleException(exp, "", false);
				this.ResetCurrentRow(iCurrentRow, TableName, 1);
				clientAction = ClientAction.ecaInsert;
				page.Session[TableName + "_InsertingRow"] = InsertState.InsertStart;
				this.ClearLastError(TableName, false);
				this.SetInsertState(TableName, InsertState.InsertNone);
				return;
			}

			// Apply fires the data source's apply event. Updated flags are cleared only when the
			// row did not move, since a row move already cleared them below.
			if (clientAction == ClientAction.ecaApply)
			{
				page.Session[TableName + "_LastButtonSelected"] = "ApplyToServer";
				dataSourceAccess.DoOnApplyChanges(page);
				if (!bRowChanged)
				{
					SetTablesUpdated(TableName, false);
				}
			}
			else if (clientAction == ClientAction.ecaRefresh)
			{
				// Refresh fires the refresh event and clears every updated flag so all tables are
				// fetched again.
				page.Session[TableName + "_LastButtonSelected"] = "RefreshData";
				dataSourceAccess.DoOnRefresh(page);
				this.ClearUpdated();
			}

			// After a row move or insert, the scroll event gets the new and previous rows,
			// children are repositioned, and FRowChangeController is set to this table's index for
			// the tables that follow.
			if (bRowChanged || clientAction == ClientAction.ecaInsert)
			{
				if (clientAction == ClientAction.ecaInsert)
				{
					page.Session[TableName + "_LastButtonSelected"] = "Insert";
				}
				dataSourceAccess.DoOnScroll(TableName, getCurrentRow(TableName), getLastRow(TableName));
				AdjustChildCurrentRow(TableName, bNewRow);
				SetTablesUpdated(TableName, false); // clear all change caches
				for (int i = 0; i < dataSource.RelatedTables.Count; ++i)
				{
					if (dataSource.RelatedTables[i].ToString() == TableName)
					{
						FRowChangeController = i; // for subsequent tables
					}
				}
			}
			// The inserting flag survives only when this request started an insert.
			if (clientAction != ClientAction.ecaInsert)
			{
				page.Session.Remove(TableName + "_InsertingRow");
			}
			// Master tables save the current row's values in session for GetCurrentObject.
			if (!dataSourceAccess.IsDetailTable(TableName))
			{
				this.SetCurrentObject( dataSourceAccess.GetTableOrView(page, TableName, false, false, false), TableName );
			}
			clientAction = ClientAction.ecaNone;
		}

		/// <summary>
		/// A substring test on the type name: binary, TimeSpan and Object columns cannot take
		/// posted text.
		/// </summary>
		protected bool UnwritableColumn(string dataType)
		{
			if (dataType.IndexOf("System.Byte[]") >= 0 || dataType.IndexOf("System.TimeSpan") >= 0 || 
				dataType.IndexOf("System.Object") >= 0 )
			{
				return true;
			}
			return false;
		}

		protected void UpdateTable(Object table, string Key, string Value)
		{
			ArrayList tables = new ArrayList();
			NameValueCollection changedValues = new NameValueCollection();

			changedValues.Add(Key, Value);
			tables.Add( table );
			dataSourceAccess.UpdateTables(page, tables, changedValues);
		}

		/// <summary>
		/// Writes posted values into one row. Unknown, unwritable and read-only columns are
		/// skipped. It returns true if any column counted as changed, even if its later validation
		/// failed.
		/// </summary>
		public bool UpdateChanges(Object table, DataTable TableMetaData, NameValueCollection changedValues, 
			string TableName, int iRow, int iPhysicalRow, bool bImmediateUpdate)
		{
			string sColumnName;
			string sColumnValue = null;
			string dataType;
			string sValue;
			bool bChanged = false;

			for (int i = 0; i < changedValues.Count; ++i)
			{
				try 
				{
					sColumnName = changedValues.GetKey(i);
					// The column was already posted by another control in this pass, so a warning
					// is logged, but the value is still processed.
					if (!(FDuplicateColumns.IndexOf(sColumnName) < 0)) 
					{
						String sWarning = BdwResources.GetString("DuplicateColumn");
						this.LogWarning(sColumnName + ": " + sWarning);
					}
					DataColumn column = TableMetaData.Columns[sColumnName];
					if (column == null) // eek - not found
					{
						continue;
					}

					dataType = column.DataType.ToString();
					if (UnwritableColumn(dataType)) // binary data, time, object, etc
					{
						continue;
					}
					if (this.ReadOnlyColumn( column ))
					{
						continue;
					}
					// The current cell is read at the physical row, while the delta key uses the
					// logical row and the full FCurrentRow list.
					sColumnValue = Convert.ToString(dataSource.GetColumnValue(table, iPhysicalRow, column.ColumnName, out Type valueDataType));

					string sKey = ClassUtils.GenKeyName("DbxDelta", TableName, 
						iRow, column.Ordinal, sColumnValue,
						this.FCurrentRow);

					sValue = changedValues[sColumnName];
					bool valueChanged = !ClassUtils.CompareObjects(sColumnValue, sValue, dataType);
					// A value counts as changed when it differs from the cell, or when a delta
					// with this exact key already exists.
					if ((valueChanged) || (page.Session[sKey] != null))
					{
						// The duplicate-key exception is caught by the outer handler, which logs
						// it; the column's change is not recorded.
						if (dataSourceAccess.HasDuplicateKey(page, table, column, sValue))
						{
							throw new Exception(BdwResources.GetString("InvalidKey") + " " + sValue + " " + BdwResources.GetString("AlreadyExists") + " " + column.ColumnName);
						}
						bChanged = true;
						try 
						{
							/// <summary>will throw exception if invalid</summary>
							ClassUtils.ObjectFromString(column.DataType, sValue);

							// Only non-empty values are recorded for the foreign key check, so a
							// blank entry counts as missing.
							if (!ClassUtils.IsEmpty(sValue))
							{
								tableChanges.Add(ClassUtils.GenKeyForChangedColumn( TableName, column.Ordinal), sValue );
							}

							// first time for this row - do update

							if (!bImmediateUpdate)
							{
								// Without immediate update the value stays as a session delta and
								// the table is marked stale. Otherwise it is written straight to
								// the table.
								SetDatasetUpdated(TableName, false);
							}
							else 
							{
								UpdateTable( table, sKey, sValue);
							}

							// When the value matches the cell but the key exists, "+" is appended
							// until the name is free, so each repeated edit gets its own entry.
							if (!valueChanged)
							{
								while (page.Session[sKey] != null)
								{
									sKey += "+";
								}
							}

							page.Session[sKey] =  changedValues[sColumnName];
							this.RemoveAggKeyForColumn( TableName, column.ColumnName); 
							page.Session["_LastKey"] = sKey;
						}
						catch (System.Exception exp)
						{
							// A value that fails to parse is reported, and its delta key is
							// removed.
							this.HandleException(exp, sKey, false);
							page.Session.Remove(sKey);
						}
					}
				}
				catch (Exception exp)
				{
					this.HandleException( exp, "", false);
				}
			}

			return bChanged;
		}

		/// <summary>
		/// Bound single-field controls post a hidden "DBWid_" + id field whose value is
		/// "Table:Column". The text after the first colon is returned when the table prefix
		/// matches. For example, "Orders:Qty" for table Orders gives "Qty".
		/// </summary>
		protected string FindColumnNameForColumnControl(string postKey, NameValueCollection postCollection, string TableName)
		{
			// The row bookkeeping fields and the hidden name fields themselves never map to
			// columns.
			if (postKey == TableName + "RowIndex" || 
				postKey == TableName + "RowCount" || postKey.StartsWith( "DBWid_" ))
			{
				return null;
			}

			string sColumnName = null;
			for (int i = 0; i < postCollection.Count; ++i)
			{
				string key = postCollection.GetKey(i);
				if (key == "DBWid_" + postKey)
				{
					sColumnName = postCollection.Get(i);
					if (sColumnName.StartsWith(TableName + ":")) // ":" is delimiter
					{
						return sColumnName.Substring(sColumnName.IndexOf(":") + 1);
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Foreign key columns flagged in session become writable while an insert is finishing.
		/// Otherwise the DataColumn's ReadOnly setting decides.
		/// </summary>
		protected bool ReadOnlyColumn(DataColumn column)
		{
			object val = page.Session[ClassUtils.GenKeyForForeignKeyColumn(column.Table.TableName, column.ColumnName)];
			if (val != null && Convert.ToBoolean(val))
			{
				if (GetInsertState( column.Table.TableName ) == InsertState.InsertEnd)
				{
					return false;
				}
			}

			return column.ReadOnly;
		}

		protected bool GridColumnNotUsed(DataColumn column)
		{
			string dataType = column.DataType.ToString();
			if (this.ReadOnlyColumn( column ) 
				|| UnwritableColumn(dataType) || dataType.IndexOf("System.Char[]") >= 0)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Explicitly bound grids store their column names in session under the grid id plus a
		/// running index. Each hit advances the index.
		/// </summary>
		protected string FindBoundColumnNameForGrid(string GridId, ref int iGridColumns)
		{
			object objColName = page.Session[GridId + Convert.ToString(iGridColumns)];
			if (objColName != null)
			{
				iGridColumns = iGridColumns + 1;
				return objColName.ToString();
			}

			return null;
		}

		protected string FindColumnNameForGrid(DataTable table, string sKey, string TableName, ref int iGridColumns)
		{
			if (sKey.IndexOf(this.FAspGridId) > 0) // must be not zero
			{
				for (int i = 0; i < 2000; i++) // right now limited to 2000 columns
				{
					if (sKey.EndsWith(FAspGridId + Convert.ToString(i)) || sKey.EndsWith(FAspGridId + i.ToString("00")))
					{
						//when a grid has auto-generate columns = true, ecValue, key and ecType aren't rendered
						//skip the readonly ones until we feel we've found a column that was rendered
						while ((iGridColumns < table.Columns.Count) &&  (GridColumnNotUsed(table.Columns[iGridColumns])))
						{
							iGridColumns = iGridColumns + 1;
						}
						// Once the index passes the last column, no name is returned.
						iGridColumns = iGridColumns+1;

						if (iGridColumns <= table.Columns.Count)
						{
							return table.Columns[iGridColumns - 1].ColumnName;
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Form fields named "DBWebDataGrid:" + table hold a grid id. Each id is stored with
		/// FAspGridId appended, to serve as a prefix for matching cell keys.
		/// </summary>
		private ArrayList GetGridControls(NameValueCollection postCollection, string TableName)
		{
			ArrayList gridArray = new ArrayList();
			for (int i = 0; i < postCollection.Count; ++i)
			{
				string key = postCollection.GetKey(i);
				string val = postCollection.Get(i).ToString();
				if (key.StartsWith("DBWebDataGrid:" + TableName))
				{
					gridArray.Add( val + FAspGridId );
				}
			}
			return gridArray;
		}

		/// <summary>
		/// On a match, GridID is the part of the stored prefix before FAspGridId.
		/// </summary>
		private bool IsGridColumn(string sKey, ArrayList AList, out string GridID)
		{
			GridID = null;
			for (int i = 0; i < AList.Count; ++i)
			{
				string val = AList[i].ToString();
				if (sKey.StartsWith(val))
				{
					GridID = val.Substring( 0, val.IndexOf(this.FAspGridId) );
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the stored count plus one, or 0 when there is no count, at design time, or when
		/// FAspGridId is missing from the key or at its start.
		/// </summary>
		protected int GridColumnCount(string sKey)
		{
			if (ClassUtils.IsDesignTime( page ))
			{
				return 0;
			}

			int idx = sKey.IndexOf(FAspGridId);
			if (idx > 0) // cannot be 0
			{
				string gridId = sKey.Substring( 0, idx);

				object gridCount = page.Session[ gridId + FAspGridId];
				if (gridCount != null)
				{
					return Convert.ToInt32(gridCount) + 1;
				}		
			}
			return 0;
		}

		/// <summary>
		/// The control index is the number after the last FAspGridId. Indexes below the stored
		/// push-button count belong to buttons, not data cells.
		/// </summary>
		protected int GetPushButtonCount(string sKey, out int iCurrentIndex)
		{
			iCurrentIndex = 0;
			if (ClassUtils.IsDesignTime( page ))
			{
				return 0;
			}

			int idx = sKey.IndexOf(FAspGridId);
			if (idx > 0) // cannot be 0
			{
				string gridId = sKey.Substring( 0, idx);
				object pushButtonCount = page.Session[ gridId + "_GridPushButtonCount"];
				if (pushButtonCount != null)
				{
					// The index is the digits after the last FAspGridId. For example, a key ending
					// in FAspGridId followed by 3 gives index 3, which is a data cell when the
					// stored push-button count is 2.
					string sIdx = sKey.Substring(sKey.LastIndexOf(FAspGridId) + FAspGridId.Length );
					iCurrentIndex = Convert.ToInt32(sIdx);
					return Convert.ToInt32(pushButtonCount);
				}
			}
			return 0;
		}

		/// <summary>
		/// False when no push-button count is stored, because both values are then 0.
		/// </summary>
		protected bool IsPushButton(string sKey)
		{
			int iCurrentIndex;
			int iPushButtonCount = GetPushButtonCount( sKey, out iCurrentIndex);
			if (iCurrentIndex < iPushButtonCount) 
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Maps a posted key to a column name, returning null for keys that are not data fields.
		/// </summary>
		protected String FindColumnName(DataTable Table, string postKey, string TableName, ArrayList GridList, NameValueCollection postCollection, ref int iColumns)
		{
			string sGridID;
			if (IsGridColumn(postKey, GridList, out sGridID))
			{
				// Grid cells count only for the grid registered for this table in the form.
				if (postCollection["DBWebDataGrid:" + TableName] != sGridID)
				{
					return null; 
				}
				// The invalid-columns check runs once, at the first grid cell. The exception is
				// caught by ForceUpdate's handler.
				if (iColumns == 0)
				{
					object obj1 = page.Session[sGridID + "_InvalidBoundColumns"];
					if (obj1 != null && Convert.ToBoolean( obj1 ))
					{
						throw new Exception( BdwResources.GetString("InvalidGridColumns") + ":" + sGridID);
					}
				}
				if (IsPushButton(postKey))
				{
					return null;
				}
				// A missing AutoGenerateColumns flag is treated as true, so cells map by table
				// column order.
				object obj = page.Session[sGridID + "_AutoGenerateColumns"];
				if (obj == null || Convert.ToBoolean(obj))
				{
					return this.FindColumnNameForGrid(Table, postKey, TableName, ref iColumns);
				}
				else
				{
					return this.FindBoundColumnNameForGrid(sGridID, ref iColumns);
				}
			}
			else 
			{
				return FindColumnNameForColumnControl(postKey, postCollection, TableName);
			}
		}

		public void ForceUpdate(Object Table, string TableName)
		{
			this.ForceUpdate( Table, TableName, false );
		}


		/// <summary>
		/// Collects posted values for the table's last row and hands them to UpdateChanges. Any
		/// exception is logged through HandleException rather than thrown.
		/// </summary>
		public void ForceUpdate(Object Table, string TableName, bool bImmediateUpdate)
		{
			string sKey;
			string sColumnName;
			DataTable dataTable;
			int iRows = 0;

			if (Table is DataTable)
			{
				dataTable = Table as DataTable;
				iRows = dataTable.Rows.Count;
			}
			else if (Table is DataView)
			{
				dataTable = ((DataView) Table).Table;
				iRows = ((DataView) Table).Count;
			}
			else 
			{
				dataTable = null; // eek
			}
			// Runs when rows exist, when inserting into an empty table, or when an insert is
			// finishing.
			if (iRows > 0 || (clientAction == ClientAction.ecaInsert && iRows == 0) 
				|| this.GetInsertState( TableName ) == InsertState.InsertEnd)
			{
				try 
				{
					// -1, set after a delete or an undone insert, means there is no row to write.
					int iRowToUpdate = this.getLastRow(TableName);

					if (iRowToUpdate == -1)
					{
						return;
					}
					// With hard deletes, the physical index drops by the deletes before the row.
					// For example, last row 5 with rows 1 and 3 deleted gives 3.
					int iPhysicalRow = iRowToUpdate;
					if (dataSourceAccess.UsesHardDeletes(page, TableName))
					{
						// adjust physical row for line up with DataSet
						iPhysicalRow = iPhysicalRow - this.GetDeleteCount(TableName, iRowToUpdate); 
					}
					// The first value posted for a column wins; later ones are recorded as
					// duplicates.
					FDuplicateColumns.Clear();
					NameValueCollection newChanged = new NameValueCollection();
					int iColumns = 0;
					ArrayList grdLists = this.GetGridControls(this.postCollectionValues, TableName);
					for (int i = 0; i < postCollectionValues.Count; ++i)
					{
						sKey = postCollectionValues.GetKey(i);

						sColumnName = FindColumnName(dataTable, sKey, TableName, grdLists, 
							postCollectionValues, ref iColumns);
						if (!(sColumnName == null || sColumnName == ""))
						{
							if (newChanged[sColumnName] == null)
							{
								newChanged.Add(sColumnName, postCollectionValues.Get(i));
							}
							else 
							{	// duplicate
								FDuplicateColumns.Add(sColumnName);
								iColumns--; // this is perpetual - we can never reclaim the result of the plus above
							}
						}
					}

					if (newChanged.Count > 0 && dataTable != null)
					{
						// While a row is being inserted and no button was pressed, values go
						// straight to the table. If any changed, EnforceConstraints is switched on
						// so missing required values raise.
						if (!bImmediateUpdate)
						{
							bImmediateUpdate = clientAction == ClientAction.ecaNone 
								&& this.IsInsertingRow( TableName );
						}

						if (UpdateChanges(Table, dataTable, newChanged, TableName, iRowToUpdate, 
							iPhysicalRow, bImmediateUpdate ) 
							&& clientAction == ClientAction.ecaNone 
							&& this.IsInsertingRow( TableName ))
						{
							try 
							{
								// On failure the error is logged, the last change is rolled back,
								// and further inserts in this request are refused.
								dataTable.DataSet.EnforceConstraints = true;
							}
							catch (Exception exp)
							{
								this.HandleException( exp, "", false );
								this.ClearLastError( TableName, false );
								FDisallowInsert = true;
							}
						}
					}
				}
				catch (Exception exp)
				{
					HandleException(exp, "", false);
				}
			}
		}

		/// <summary>
		/// Records an error message once. The extended form also adds one message per column in
		/// error, across every table of the DataSet.
		/// </summary>
		public void HandleException(Exception exp, string UpdateKey, bool bExtended)
		{
			int iPrefix = 15;

			if (UpdateKey != "")
			{
				page.Session.Remove(UpdateKey);
			}

			string s = exp.Message;
			//  if s matches the following string we have a system generated exception;
			int idx = s.IndexOf(AtSysError);
			// The prefix check keeps short messages whole. A longer message is cut at the system
			// marker.
			if (idx > iPrefix)
			{
				s = s.Substring(0, idx);
			}

			// A repeat message returns early unless extended. The extended path skips adding the
			// repeat but still adds column errors, which are not de-duplicated.
			if (!bExtended && FErrors.IndexOf(s) >= 0)
			{
				return;
			}
			if (FErrors.IndexOf(s) < 0)
			{
				FErrors.Add(s);
			}

			if (bExtended)
			{
				DataSet ds = dataSourceAccess.DataSetFromDataSource(dataSource.DataSource);
				for (int i = 0 ; i < ds.Tables.Count ; ++ i)
				{
					DataTable dt = ds.Tables[i];

					DataRow [] errorRows = dt.GetErrors(); 
					foreach(DataRow errorRow in errorRows)
					{
						if (errorRow.HasErrors)
						{
							DataColumn [] errorCols = errorRow.GetColumnsInError();
							foreach(DataColumn col in errorCols)
							{
								string sErr = BdwResources.GetString("ErrorInColumn");
								FErrors.Add(sErr + " " + col.ColumnName + ", " + dt.TableName);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// A warning already in the list is not added again.
		/// </summary>
		public void LogWarning(string sMsg)
		{
			if (this.FWarnings.IndexOf(sMsg) < 0)
			{
				FWarnings.Add(sMsg);
			}
		}

		/// <summary>
		/// A single string column whose header is chosen by count, singular or plural. Each message
		/// is HTML-encoded before it becomes a row.
		/// </summary>
		protected DataTable GetErrorTable(bool bWarnings)
		{
			DataTable dt = new DataTable();
			String sErr;
			if (bWarnings)
			{
				if (this.FWarnings.Count > 1)
				{
					sErr = BdwResources.GetString("WarningText");
				}
				else 
				{
					sErr = BdwResources.GetString("OneWarningText");
				}
			}
			else 
			{
				if (this.FErrors.Count > 1)
				{
					sErr = BdwResources.GetString("ErrorsText");
				}
				else 
				{
					sErr = BdwResources.GetString("OneErrorText");
				}
			}
			dt.Columns.Add(sErr, Type.GetType("System.String"));

			int j;
			if (bWarnings) 
			{
				j = this.FWarnings.Count;
			}
			else
			{
				j = this.FErrors.Count;
			}
				
			for (int i = 0; i < j; i++)
			{
				DataRow dr = dt.NewRow();
				if (bWarnings) 
				{
					dr[0] = HttpUtility.HtmlEncode(FWarnings[i].ToString());
				}
				else
				{
					dr[0] = HttpUtility.HtmlEncode(FErrors[i].ToString());
				}
				dt.Rows.Add(dr);
			}
			return dt;
		}

		/// <summary>
		/// Removes one delta and moves the current row to the first live row. An insert delta also
		/// removes its row from the counts and drops all aggregate caches.
		/// </summary>
		protected void ClearKey(string sKey, string TableName)
		{
			page.Session.Remove(sKey);
			// The reset runs before an insert delta is undone, so it sees the row count that still
			// includes the inserted row.
			this.ResetCurrentRow( 0, TableName, 1 );

			if (sKey.IndexOf("dbxInsert") > 0)
			{
				string sTableName;
				int iRow, iOrdinal;
				string sValue;
				ClassUtils.GetRowColFromKey(sKey, out sTableName, out iRow, out iOrdinal, out sValue);

				this.RemoveInsert(sKey, sTableName, iRow);
				this.RemoveAggKeyForColumn(sTableName, "");
			}
			this.SetDatasetUpdated( TableName, false );	
		}

		/// <summary>
		/// Rolls back the last recorded change and returns true. With verification, it does nothing
		/// and returns false unless the table is flagged in error state.
		/// </summary>
		public bool ClearLastError(string TableName, bool bVerifyInErrorState)
		{
			object obj;
			if (bVerifyInErrorState)
			{
				obj = page.Session[TableName + "_ErrorState"];
				if (obj == null)
				{
					/** <summary>we were not triggered by an errored bound control update -  leave all state alone</summary> */
					return false;
				}
			}

			string sKey = null;
			// Prefers the exact key stored as "_LastKey", clearing it so it is used only once.
			obj = page.Session["_LastKey"];

			if (obj == null)
			{
				// Without a stored key, delta entries are cleared from the last session entry
				// backward. Only one is cleared unless an auto-apply handler exists, in which case
				// every delta is cleared.
				for (int i = page.Session.Count - 1; i >= 0; i--)
				{
					sKey = page.Session.Keys[i];
					if (sKey.StartsWith("DbxDelta"))
					{
						ClearKey( sKey, TableName );
						if (!this.dataSourceAccess.HasAutoApplyEvent())
						{
							break;
						}
					}
				}
			}
			else
			{
				sKey = obj.ToString();
				page.Session["_LastKey"] = null;
				ClearKey( sKey, TableName );
			}
			return true;
		}

		/// <summary>
		/// Renders the error list as a grid and then empties it. It returns an empty string when
		/// there are no errors.
		/// </summary>
		public string ErrorHtml(string TableName)
		{
			if (FErrors.Count == 0)
			{
				return "";
			}
			else
			{
				System.IO.StringWriter swError = new System.IO.StringWriter();
				System.Web.UI.HtmlTextWriter errWriter = new System.Web.UI.HtmlTextWriter(swError);

				DataGrid errorGrid = new DataGrid();
				errorGrid.ID = "errorGrid";
				errorGrid.DataSource = GetErrorTable(false);
				errorGrid.BorderWidth = this.dataSource.ErrorDlgBorderWidth;
				errorGrid.BackColor = this.dataSource.ErrorDlgBackColor;
				errorGrid.ForeColor = this.dataSource.ErrorDlgForeColor;
				errorGrid.BorderColor = this.dataSource.ErrorDlgBorderColor;
				errorGrid.DataBind();
				errorGrid.RenderControl(errWriter);
				Errors.Clear();

				// If the table is not yet in error state, only the flag is set. Once the flag is
				// present, a later call rolls back the last change instead.
				if (!ClearLastError(TableName, true)) 
				{
					page.Session[TableName + "_ErrorState"] = true;
				}

				return swError.ToString() + "<br>";
			}
		}

		/// <summary>
		/// Renders warnings the same way as errors, but never rolls back changes.
		/// </summary>
		public string WarningsHtml(string TableName)
		{
			if (FWarnings.Count == 0)
			{
				return "";
			}
			else
			{
				System.IO.StringWriter swError = new System.IO.StringWriter();
				System.Web.UI.HtmlTextWriter errWriter = new System.Web.UI.HtmlTextWriter(swError);

				DataGrid errorGrid = new DataGrid();
				errorGrid.ID = "errorGrid";
				errorGrid.DataSource = GetErrorTable(true);
				errorGrid.BorderWidth = this.dataSource.ErrorDlgBorderWidth;
				errorGrid.BackColor = this.dataSource.ErrorDlgBackColor;
				errorGrid.ForeColor = this.dataSource.ErrorDlgForeColor;
				errorGrid.BorderColor = this.dataSource.ErrorDlgBorderColor;
				errorGrid.DataBind();
				errorGrid.RenderControl(errWriter);
				FWarnings.Clear();

				return swError.ToString() + "<br>";
			}
		}

	}
}
