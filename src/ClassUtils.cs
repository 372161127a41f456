/*
 * Static helpers for ASP.NET pages that edit DataSets: they build and parse the string keys under
 * which pending row changes sit in session state, scan those keys for inserts, updates and
 * deletes, compare cell values loosely as text, and copy styling between web controls. GenKeyName
 * and GetStartKeyName write a key as type, table, ':_:', row, comma, column, '_pr_', parent rows,
 * '_epr_' and old value; GetRowColFromKey reads that layout back, DoKeysMatch compares two such
 * keys, and ChangesForTable gathers them from the session by prefix. Value checks go through
 * CompareObjects, which treats null and DBNull alike and otherwise compares ToString results. The
 * remaining helpers render error and OK-button HTML, bind lookup lists and name per-session cache
 * files.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization.Formatters.Soap;
using System.Xml.Serialization;
using System.Security;
using System.Web;
using System.Web.UI;
using System.Web.UI.Design;
using System.Web.UI.WebControls;

namespace Elrevia.Data.Web
{
    /// <summary>
    /// Has only static members; the private constructor below stops instances from being created.
    /// </summary>
    public class ClassUtils
    {
        private ClassUtils()
        {
        }

        /// <summary>
        /// Returns true as soon as PostCollectionHasValue reports a 'RefreshData' entry for any
        /// table of ds. A null or empty post collection means no refresh was asked for, and ds is
        /// only touched when the collection has entries.
        /// </summary>
        public static bool RefreshRequested(NameValueCollection postCollection, DataSet ds, String DataSourceName)
        {
            if ((postCollection != null) && (postCollection.Count > 0))
            {
                for (int i = 0; i < ds.Tables.Count; i++)
                {
                    if (ClassUtils.PostCollectionHasValue(postCollection,
                        ds.Tables[i].TableName, "RefreshData", DataSourceName))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the posted values kept in session under the data source name plus
        /// '_PostCollection_'. If nothing is stored there, or the entry is not a
        /// NameValueCollection, the cast yields null and the answer is false. In the designer, or
        /// with a null page, it returns false before Session is touched.
        /// </summary>
        public static bool RefreshRequested(Page page, DataSet ds, String DataSourceName)
        {
            if (ClassUtils.IsDesignTime(page))
                return false;

            NameValueCollection postCollection = page.Session[DataSourceName + "_PostCollection_"] as NameValueCollection;
            return ClassUtils.RefreshRequested(postCollection, ds, DataSourceName);
        }

        /// <summary>
        /// Matches the column type exactly against ten numeric types, so SByte and any type outside
        /// the list count as non-numeric.
        /// </summary>
        protected static bool IsNumeric(DataColumn column)
        {
            return
                (column.DataType == System.Type.GetType("System.Int32")) ||
                (column.DataType == System.Type.GetType("System.Int16")) ||
                (column.DataType == System.Type.GetType("System.Int64")) ||
                (column.DataType == System.Type.GetType("System.UInt16")) ||
                (column.DataType == System.Type.GetType("System.UInt32")) ||
                (column.DataType == System.Type.GetType("System.UInt64")) ||
                (column.DataType == System.Type.GetType("System.Single")) ||
                (column.DataType == System.Type.GetType("System.Double")) ||
                (column.DataType == System.Type.GetType("System.Byte")) ||
                (column.DataType == System.Type.GetType("System.Decimal"));
        }

        /// <summary>
        /// Tells whether an aggregate may be applied to a column: Count works on any type, Sum and
        /// Avg need a numeric one, and Max and Min also accept String, Char and DateTime. Any other
        /// AggType value gives false.
        /// </summary>
        public static bool CheckColumnTypeForAggregate(DataColumn column, AggType aggType)
        {
            bool retvalue;
            switch (aggType)
            {
                case AggType.aggCount:
                    retvalue = true;
                    break;

                case AggType.aggSum:
                case AggType.aggAvg:
                    retvalue = IsNumeric(column);
                    break;

                case AggType.aggMax:
                case AggType.aggMin:
                    retvalue = (
                        (column.DataType == System.Type.GetType("System.String")) ||
                        (column.DataType == System.Type.GetType("System.Char")) ||
                        (column.DataType == System.Type.GetType("System.DateTime")) ||
                        IsNumeric(column));
                    break;

                default:
                    retvalue = false;
                    break;
            }
            return retvalue;
        }

        /// <summary>
        /// Exact, case-sensitive match of typeName against the ToString of each entry; an empty
        /// list excludes nothing.
        /// </summary>
        public static bool Excluded(System.Collections.ArrayList ExcludeList, String typeName)
        {
            for (int i = 0; i < ExcludeList.Count; i++)
            {
                if (ExcludeList[i].ToString() == typeName)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The opposite default to Excluded: a null or empty list sets no limit, so every type is
        /// valid; otherwise only an exact, case-sensitive match is.
        /// </summary>
        public static bool IsValidType(System.Collections.ArrayList LimitType, String sType)
        {
            if ((LimitType == null) || (LimitType.Count == 0))
                return true;

            for (int i = 0; i < LimitType.Count; i++)
            {
                if (LimitType[i].ToString() == sType)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first key, in collection order, that belongs to tableName and carries the
        /// 'dbxInsert' marker, or null when there is none. The colon after the table name keeps a
        /// table named Order from matching keys of Orders.
        /// </summary>
        public static String NextInsertKey(NameValueCollection changes, String tableName)
        {
            for (int i = 0; i < changes.Count; i++)
            {
                String key = changes.GetKey(i);
                if (key.StartsWith("DbxDelta" + tableName + ":") && (key.IndexOf("dbxInsert") > 0))
                {
                    return key;
                }
            }
            return null;
        }

        /// <summary>
        /// Same scan as NextInsertKey, looking for the 'dbxDelete' marker instead.
        /// </summary>
        public static String NextDeleteKey(NameValueCollection changes, String tableName)
        {
            for (int i = 0; i < changes.Count; i++)
            {
                String key = changes.GetKey(i);
                if (key.StartsWith("DbxDelta" + tableName + ":") && (key.IndexOf("dbxDelete") > 0))
                {
                    return key;
                }
            }
            return null;            
        }

        /// <summary>
        /// Walks the keys from the end and returns the last key of TableName without a 'dbxDelete'
        /// marker, or null. Keys marked 'dbxInsert' pass this test too.
        /// </summary>
        public static String NextUpdateKey(NameValueCollection changes, String TableName)
        {
            for (int i = changes.Count - 1; i >= 0; i--)
            {
                String key = changes.Keys[i];
                if (key.StartsWith("DbxDelta" + TableName + ":") && (key.IndexOf("dbxDelete") < 0))
                {
                    return key;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a detached copy of a DataSet, DataTable or DataView by copying the whole owning
        /// DataSet, so sibling tables and relations come along. A table, or a view's table, with no
        /// DataSet yields null, as does any other object.
        /// </summary>
        public static Object CopyDataSource(Object o)
        {
            if (o is DataSet)
                return (o as DataSet).Copy();

            if (o is DataTable)
            {
                if ((o as DataTable).DataSet != null)
                {
                    DataSet ds = (o as DataTable).DataSet.Copy();

                    // The table is looked up by name in the copy, so the returned table belongs to
                    // the new DataSet, not to the original.
                    return ds.Tables[(o as DataTable).TableName];
                }
            	return null;
            }

            if (o is DataView)
            {
                if (((o as DataView).Table != null) &&
                    ((o as DataView).Table.DataSet != null))
                {
                    DataSet ds = (o as DataView).Table.DataSet.Copy();

                    // Only the RowFilter and Sort of the original view carry over; the new view's
                    // other settings start at their defaults.
                    DataView dv = new DataView();
                    dv.Table = ds.Tables[(o as DataView).Table.TableName];
                    dv.RowFilter = (o as DataView).RowFilter;
                    dv.Sort = (o as DataView).Sort;
                    return dv;
                }
                return null;
            }
            return null;
        }

        public static bool IsNumber(string value)
        {
            try
            {
                Convert.ToDouble(value);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Turns text into a value of the given type by exact type match. Boolean goes through
        /// ConvertToBoolean, so an unknown word becomes false instead of throwing; the other
        /// conversions throw on text they cannot parse or that is out of range. Types not listed
        /// here, such as Guid or SByte, get the string back unchanged.
        /// </summary>
        public static Object ObjectFromString(System.Type type, String value)
        {
            if (type == System.Type.GetType("System.String"))
                return value;

            if (type == System.Type.GetType("System.Double"))
                return Convert.ToDouble(value);

            if (type == System.Type.GetType("System.Boolean"))
                return ClassUtils.ConvertToBoolean(value);

            if (type == System.Type.GetType("System.Int16"))
                return Convert.ToInt16(value);

            if (type == System.Type.GetType("System.Int32"))
                return Convert.ToInt32(value);

            if (type == System.Type.GetType("System.Int64"))
                return Convert.ToInt64(value);

            if (type == System.Type.GetType("System.Decimal"))
                return Convert.ToDecimal(value);

            if (type == System.Type.GetType("System.DateTime"))
                return Convert.ToDateTime(value);

            if (type == System.Type.GetType("System.UInt16"))
                return Convert.ToUInt16(value);

            if (type == System.Type.GetType("System.UInt32"))
                return Convert.ToUInt32(value);

            if (type == System.Type.GetType("System.UInt64"))
                return Convert.ToUInt64(value);

            if (type == System.Type.GetType("System.Char"))
                return Convert.ToChar(value);

            if (type == System.Type.GetType("System.Byte"))
                return Convert.ToByte(value);

            return value;
        }

        /// <summary>
        /// Null and the empty string count alike here, unlike in SameValue; a string of spaces is
        /// not empty.
        /// </summary>
        public static bool IsEmpty(String Setting)
        {
            return (Setting == null) || (Setting == "");
        }

        /// <summary>
        /// Compares two strings as booleans with blank as a third state. Blank matches only blank;
        /// a true word matches any true word; any other s1 counts as false and matches any
        /// non-blank s2 that is not a true word, so 'false' and 'off' match when neither is in
        /// TrueValues, but 'false' and '' do not.
        /// </summary>
        protected static bool BooleanCompare(String s1, String s2)
        {
            if (s1 == "")
            {
                //blank on with anything else it not equal
                return s2 == "";
            }

            if (ClassUtils.ConvertToBoolean(s1))
            {
                //Treu on True
                return ClassUtils.ConvertToBoolean(s2);
            }

            //False on anything but blank or true
            return (s2 != "") && !ClassUtils.ConvertToBoolean(s2);
        }

        /// <summary>
        /// Null or empty is false; otherwise true only if the lowercased text is one of the
        /// comma-separated words in TrueValues, not a fragment of one.
        /// </summary>
        public static bool ConvertToBoolean(String s)
        {
            if (ClassUtils.IsEmpty(s))
                return false;

            // Commas go around both the list and the input so that only whole entries match. Only
            // the input is lowercased, so entries in the resource must be lowercase to match.
            String TrueString = "," + BdwResources.GetString("TrueValues") + ",";
            return TrueString.IndexOf("," + s.ToLower() + ",") >= 0;
        }

        /// <summary>
        /// Null and DBNull count as the same missing value and never equal a real one. Two real
        /// values are compared through their ToString text, so the Int32 5 equals the string '5';
        /// for dataType 'System.Boolean' the texts go through BooleanCompare instead.
        /// </summary>
        public static bool CompareObjects(Object o1, Object o2, String dataType)
        {
            bool returnvalue = false;

            if ((o1 == null) || (o1 is System.DBNull))
            {
                returnvalue = (o2 == null) || (o2 is System.DBNull);
            }
            else if ((o2 != null) && !(o2 is System.DBNull))
            {
                if (dataType == "System.Boolean")
                {
                    returnvalue = ClassUtils.BooleanCompare(o1.ToString(), o2.ToString());
                }
                else
                {
                    returnvalue = o1.ToString() == o2.ToString();
                }
            }

            return returnvalue;
        }

        /// <summary>
        /// Compares every column of row with RowValues by position: RowValues[i] belongs to
        /// columns[i], so the list needs at least as many entries as there are columns. Stops at
        /// the first difference.
        /// </summary>
        public static bool IsSameRow(DataRow row, DataColumnCollection columns, System.Collections.ArrayList RowValues)
        {
            for (int i = 0; i < columns.Count; i++)
            {
                String dataType = columns[i].DataType.ToString();
                Object o1 = row[columns[i].Ordinal];
                if (!ClassUtils.CompareObjects(o1, RowValues[i], dataType))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Compares only the columns named in KeyNames, with RowValues in the same order. For
        /// string columns with both values present, CaseInsensitive lowercases both and PartialKey
        /// cuts the row value to the length of the given one, so a row matches when it starts with
        /// the key. Example: row 'Smithson', key 'smith', both flags set: 'smithson' is cut to
        /// 'smith' and matches. A row value shorter than the key is not cut and is compared whole.
        /// </summary>
        public static bool IsSameRow(
			DataRow row,
			DataColumnCollection columns,
			System.Collections.ArrayList KeyNames,
			System.Collections.ArrayList RowValues,
			bool CaseInsensitive,
			bool PartialKey)
        {
            for (int i = 0; i < KeyNames.Count; i++)
            {
                // A name not in columns gives a null column, so every KeyNames entry must name a
                // column of the table.
                DataColumn column = columns[KeyNames[i].ToString()];

                String dataType = column.DataType.ToString();
                Object o1 = row[column.Ordinal];
                Object o2 = RowValues[i];
                if ((column.DataType == System.Type.GetType("System.String")) &&
                    (o1 != null) && (o2 != null))
				{
					if (CaseInsensitive)
					{
						o1 = o1.ToString().ToLower();
						o2 = o2.ToString().ToLower();
					}
					if (PartialKey && (o1.ToString().Length >= o2.ToString().Length))
					{
						o1 = o1.ToString().Substring(0, o2.ToString().Length);
					}
				}
                if (!ClassUtils.CompareObjects(o1, o2, dataType))
                    return false;
            }
            return true;
        }

        public static void SetFontProps(WebControl target, WebControl source)
        {
            target.Font.CopyFrom(source.Font);
        }

        /// <summary>
        /// Copies border, colors and font but not size; SetAppearanceProperties copies the same
        /// plus Width and Height.
        /// </summary>
        public static void SetControlProps(WebControl target, WebControl source)
        {
            target.BorderStyle = source.BorderStyle;
            target.BackColor = source.BackColor;
            target.BorderColor = source.BorderColor;
            target.BorderWidth = source.BorderWidth;
            target.ForeColor = source.ForeColor;
            SetFontProps(target, source);
        }

        /// <summary>
        /// new Unit(double) makes a pixel unit, so the result is in pixels whatever the old unit: a
        /// width of 300 with 20 extra becomes 280px, and a width of 50% becomes 30px. A negative
        /// amount leaves the width unchanged.
        /// </summary>
        public static void TruncatePanelWidth(Panel APanel, double iExtraPanelPixels)
        {
            if (iExtraPanelPixels >= 0)
                APanel.Width = new Unit(APanel.Width.Value - iExtraPanelPixels);
        }

        /// <summary>
        /// Writes the data source's error HTML and then its warning HTML for the link's table,
        /// unless the source's ErrorOption is logWithErrorEvent, in which case neither is written.
        /// Returns true only when there were errors; warnings alone never count. The data source
        /// must implement IPageStateManager and be a DBWebDataSource, or the casts throw.
        /// </summary>
        public static bool OutputErrors(Page page, HtmlTextWriter output, IDBWebDataLink IDataLink)
        {
            String SWarnings = null;
            String SErrors = null;

            bool hadErrors = false;
            if (IDataLink.DBDataSource != null)
            {
                if ((((IPageStateManager)(IDataLink.DBDataSource)).GetErrors(page).Count > 0))
                {
                    if (((DBWebDataSource)(IDataLink.DBDataSource)).ErrorOption !=
                        ErrorHtmlOption.logWithErrorEvent)
                    {
                        SErrors = IDataLink.DBDataSource.GetErrorHtml(page, IDataLink.TableName);
                        output.Write(SErrors);
                    }
                    hadErrors = true;
                }

                if (((IPageStateManager)(IDataLink.DBDataSource)).GetWarnings(page).Count > 0)
                {
                    if (((DBWebDataSource)(IDataLink.DBDataSource)).ErrorOption !=
                        ErrorHtmlOption.logWithErrorEvent)
                    {
                        SWarnings = IDataLink.DBDataSource.GetWarningHtml(page, IDataLink.TableName);
                        output.Write(SWarnings);
                    }
                }

                // DoOnError runs after both blocks of HTML, whether or not the error HTML was
                // written.
                if (hadErrors)
                    ((IPageStateManager)(IDataLink.DBDataSource)).DoOnError(page);
            }
            return hadErrors;
        }

        /// <summary>
        /// Builds an HTML table holding the localized internal-error label, the module name and the
        /// exception message. When the data source tracks post state, the table's current row is
        /// first set back to 0.
        /// </summary>
        public static String GetInternalError(Page page, IDBWebDataLink IDataLink, Exception ex, String ModuleName)
        {
            if (IDataLink.DBDataSource is IDBPostStateManager)
            {
                ((IDBPostStateManager)(IDataLink.DBDataSource)).SetCurrentRow(page, IDataLink.TableName, 0);
            }

            System.IO.StringWriter writer = new System.IO.StringWriter();
            HtmlTextWriter output = new HtmlTextWriter(writer);

            output.Write("<table width='100%' border=4><tr><td>");
            output.Write(
				BdwResources.GetString("InternalError") + " " + ModuleName);
            output.Write("</td></tr><tr><td>");
            output.Write(ex.Message);
            output.Write("</td></tr></table><p>");

            return writer.ToString();
        }

        /// <summary>
        /// Copies each session entry whose key starts with 'DbxDelta' plus TableName into a new
        /// collection, in session order and with values turned into strings; this is the shape
        /// NextInsertKey, NextDeleteKey and NextUpdateKey scan. The session itself is not changed.
        /// </summary>
        public static NameValueCollection ChangesForTable(Page page, String TableName)
        {
            NameValueCollection Changes = new NameValueCollection();
            String key;
            string value;
            for (int i = 0; i < page.Session.Count; i++)
            {
                key = page.Session.Keys[i];
                if (key.StartsWith("DbxDelta" + TableName))
                {
                    value = Convert.ToString(page.Session[i]);
                    Changes.Add(key, value);
                }
            }
            return Changes;
        }

        /// <summary>
        /// Captures the HTML that OutputOKButton writes and returns it as a string.
        /// </summary>
        public static String OKButtonString()
        {
            System.IO.StringWriter writer = new System.IO.StringWriter();
            HtmlTextWriter output = new HtmlTextWriter(writer);
            OutputOKButton(output);
            return writer.ToString();
        }

        /// <summary>
        /// Renders a fixed-size localized button with ID 'OK', centered between paragraph tags. The
        /// button is only rendered, never added to a page's control tree.
        /// </summary>
        public static void OutputOKButton(HtmlTextWriter output)
        {
            System.Web.UI.WebControls.Button okbutton = new Button();
            okbutton.Text = BdwResources.GetString("OK");
            okbutton.BorderWidth = System.Web.UI.WebControls.Unit.Pixel(4);
            okbutton.Width = System.Web.UI.WebControls.Unit.Pixel(48);
            okbutton.Height = System.Web.UI.WebControls.Unit.Pixel(32);
            okbutton.ID = "OK";
            output.Write("<p><center>");
            okbutton.RenderControl(output);
            output.Write("<p></center>");
        }

        /// <summary>
        /// Null equals only null, so null and an empty string differ, unlike in IsEmpty.
        /// </summary>
        public static bool SameValue(String v1, String v2)
        {
            if ((v1 == null) && (v2 == null))
                return true;

            if ((v1 == null) || (v2 == null))
                return false;

            return v1 == v2;
        }

        /// <summary>
        /// Applies border, then colors and font, then size; the three groups set different
        /// properties, so their order does not change the result.
        /// </summary>
        public static void SetAppearanceProperties(
            WebControl control, WebControl source)
        {
            ClassUtils.SetOuterAppearanceProperties(control, source);
            ClassUtils.SetInnerAppearanceProperties(control, source);
            ClassUtils.SetSizeProperties(control, source);
        }

        public static void SetSizeProperties(
            WebControl control, WebControl source)
        {
            control.Width = source.Width;
            control.Height = source.Height;
        }

        public static void SetOuterAppearanceProperties(
            WebControl control, WebControl source)
        {
            control.BorderColor = source.BorderColor;
            control.BorderStyle = source.BorderStyle;
            control.BorderWidth = source.BorderWidth;
        }

        public static void SetInnerAppearanceProperties(
            WebControl control, WebControl source)
        {
            control.ForeColor = source.ForeColor;
            control.BackColor = source.BackColor;
            control.Font.CopyFrom(source.Font);
        }

        /// <summary>
        /// Copies state and interaction settings, including Visible and EnableViewState, which
        /// SetAppearanceProperties leaves alone.
        /// </summary>
        public static void SetBehaviorProperties(
            WebControl control, WebControl source)
        {
            control.Visible = source.Visible;
            control.Enabled = source.Enabled;
            control.AccessKey = source.AccessKey;
            control.TabIndex = source.TabIndex;
            control.ToolTip = source.ToolTip;
            control.EnableViewState = source.EnableViewState;
        }

        /// <summary>
        /// Boxes each int into a new ArrayList in the same order; the int-array GenKeyName overload
        /// relies on it.
        /// </summary>
        public static ArrayList ArrayListFromIntArray(int[] intArray)
        {
            ArrayList retVal = new ArrayList();
            for (int cntr = 0; cntr < intArray.Length; cntr++)
            {
                retVal.Add(intArray[cntr]);
            }
            return retVal;
        }

        /// <summary>
        /// A null page counts as design time, so RefreshRequested and Debug.LogString stay away
        /// from Session and Request when there is no page.
        /// </summary>
        public static bool IsDesignTime(Page page)
        {
            if (page == null)
                return true;
            else
                return ((page.Site != null) && (page.Site.DesignMode));
        }

        /// <summary>
        /// A random part kept in the session that the blob controls put into their cache file
        /// names in place of the session ID, which must not show in a public file name or URL.
        /// </summary>
        public static String GetCacheFileKey(Page page)
        {
            // Created on the first call for a session and reused afterwards; format 'N' gives 32
            // hex digits with no hyphens.
            object key = page.Session["_ElreviaCacheFileKey"];
            if (key == null)
            {
                key = Guid.NewGuid().ToString("N");
                page.Session["_ElreviaCacheFileKey"] = key;
            }
            return Convert.ToString(key);
        }

        /// <summary>
        /// True for a cache file of this session (its name is the prefix and the session's key)
        /// and for one of a session that has ended, not written for longer than the session
        /// timeout. The files of other live sessions are kept.
        /// </summary>
        public static bool IsOldCacheFile(Page page, FileInfo file, String prefix)
        {
            // Example: with a 20-minute session timeout, a file of another session last written 25
            // minutes ago counts as old, one written 10 minutes ago does not. Times are compared
            // in UTC.
            return file.Name.StartsWith(prefix + GetCacheFileKey(page)) ||
                (file.LastWriteTimeUtc < DateTime.UtcNow.AddMinutes(-page.Session.Timeout));
        }

        /// <summary>
        /// Example: ('DbxDelta', 'Orders', '5', 2) gives 'DbxDeltaOrders:_:5,2_pr_'.
        /// GetRowColFromKey depends on this placement of ':_:', the comma and '_pr_'.
        /// </summary>
        public static String GetStartKeyName(String sKeyType, String sTableName,
            String sKeyOrRowValue, int iCol)
        {
            return sKeyType + sTableName + ":_:" + sKeyOrRowValue + "," +
                Convert.ToString(iCol) + "_pr_";
        }

        /// <summary>
        /// Example: table Orders, column Total, type 'Sum' and ignoreNulls true give
        /// '_AggsOrders:Total:Sum_NoNulls', so one aggregate with and without nulls has two
        /// separate keys.
        /// </summary>
        public static String GenKeyForAggregate(String TableName, String ColumnName,
            bool ignoreNulls, String sAggType)
        {
            String retVal = "_Aggs" + TableName + ":" + ColumnName + ":" + sAggType;
            if (ignoreNulls)
                retVal += "_NoNulls";
            else
                retVal += "_Nulls";
            return retVal;
        }

        /// <summary>
        /// Example: ('Orders', 3) gives 'Orders_3'.
        /// </summary>
        public static String GenKeyForChangedColumn(String sTableName, int iCol)
        {
            return sTableName + "_" + Convert.ToString(iCol);
        }

        /// <summary>
        /// Table and column names are joined with no separator after the fixed prefix.
        /// </summary>
        public static String GenKeyForForeignKeyColumn(String TableName, String ColumnName)
        {
            return "_DBWForeignKey_" + TableName + ColumnName;
        }

        /// <summary>
        /// Row-number form of GenKeyName; UseParentKeys is off, so no 'K_' marker is written.
        /// </summary>
        public static String GenKeyName(String sKeyType, String sTableName, int iRow,
            int iCol, String oldValue, System.Collections.ArrayList ParentRows)
        {
            return GenKeyName(sKeyType, sTableName, Convert.ToString(iRow), iCol, oldValue,
                ParentRows, false);
        }

        /// <summary>
        /// Example: type 'DbxDelta', table Orders, row '5', column 2, parent rows 1 and 3, old
        /// value 'abc' give 'DbxDeltaOrders:_:5,2_pr_1,3,_epr_abc'. Each parent row is followed by
        /// a comma, and a null old value leaves the key ending in '_epr_', which GetRowColFromKey
        /// reads back as null.
        /// </summary>
        public static String GenKeyName(String KeyType, String TableName,
            String KeyOrRowValue, int iCol, String oldValue,
            System.Collections.ArrayList ParentRows, bool UseParentKeys)
        {
            String retval = GetStartKeyName(KeyType, TableName, KeyOrRowValue, iCol);
            if (UseParentKeys)
            {
                retval += "K_";
            }
            for (int i = 0; i < ParentRows.Count; i++)
            {
                retval = retval + Convert.ToString(ParentRows[i]) + ",";
            }
            if (oldValue != null)
                return retval + "_epr_" + oldValue;
            else
                return retval + "_epr_";
        }

        public static String GenKeyName(
            String sKeyType, String sTableName, int iRow, int iCol, String oldValue,
            int[] ParentRows)
        {
            System.Collections.ArrayList ParentRowsArrayList =
                ClassUtils.ArrayListFromIntArray(ParentRows);

            return GenKeyName(sKeyType, sTableName, iRow, iCol, oldValue, ParentRowsArrayList);
        }

        /// <summary>
        /// Compares the keys up to, but not including, the character before '_epr_', so keys
        /// differing only in old value match: 'DbxDeltaOrders:_:5,2_pr_1,_epr_a' and the same key
        /// ending 'b' do. A key without '_epr_' gives a negative length and Substring throws.
        /// </summary>
        public static bool DoKeysMatch(String sKey1, String sKey2)
        {
            String temp1 = sKey1.Substring(0, sKey1.IndexOf("_epr_") - 1);

            String temp2 = sKey2.Substring(0, sKey2.IndexOf("_epr_") - 1);

            return (temp1 == temp2);
        }

        /// <summary>
        /// Reads the comma-terminated integers at the start of sTemp, stopping when no later comma
        /// is found or once the rest starts with '_epr_'. Example: '1,3,_epr_abc' gives 1 and 3.
        /// Text before a comma that is not an integer makes Convert.ToInt32 throw.
        /// </summary>
        private static System.Collections.ArrayList AddParentRows(string sTemp)
        {
            System.Collections.ArrayList parentRows = new System.Collections.ArrayList();

            int iComma = sTemp.IndexOf(",");
            while (iComma > 0)
            {
                String szTemp = sTemp.Substring(0, iComma);
                parentRows.Add(Convert.ToInt32(szTemp));

                sTemp = sTemp.Substring(iComma + 1);
                iComma = sTemp.IndexOf(",");

                if (sTemp.StartsWith("_epr_"))
                    break;
            }

            return parentRows;
        }

        /// <summary>
        /// Reverses GenKeyName. It skips as many characters as 'DbxDelta' has, takes the table name
        /// up to ':_:', reads row and column around the comma before '_pr_', then the parent rows,
        /// and takes everything after '_epr_' as the old value, or null when nothing follows.
        /// Example: 'DbxDeltaOrders:_:5,2_pr_1,3,_epr_abc' gives Orders, row 5, column 2, parent
        /// rows 1 and 3, old value 'abc'.
        /// </summary>
        public static System.Collections.ArrayList GetRowColFromKey(String sKey,
            out String TableName, out int iRow, out int iCol, out String sOldValue)
        {
            int iIndex = sKey.IndexOf(":_:");
            int iStart = "DbxDelta".Length;
            TableName = sKey.Substring(iStart, iIndex - iStart);
            iIndex += ":_:".Length;
            String tempKey = sKey.Substring(iIndex);

            int iPr = tempKey.IndexOf("_pr_");
            int iComma = tempKey.IndexOf(",");
            iRow = Convert.ToInt32(tempKey.Substring(0, iComma));
            iCol = Convert.ToInt32(tempKey.Substring(iComma + 1, iPr - (iComma + 1)));

            tempKey = tempKey.Substring(iPr + "_pr_".Length);
            if (tempKey.Substring(0, "_*_".Length) == "_*_")
                tempKey = tempKey.Substring(2);

            System.Collections.ArrayList parentArrayList = ClassUtils.AddParentRows(tempKey);

            int iEpr = sKey.IndexOf("_epr_");
            if (iEpr + "_epr_".Length < sKey.Length)
                sOldValue = sKey.Substring(iEpr + "_epr_".Length);
            else
                sOldValue = null;
            return parentArrayList;
        }

        /// <summary>
        /// Returns the TextField of the first lookup row whose ValueField equals o under
        /// CompareObjects, or o itself when no row does. A DataView is searched through its whole
        /// Table, so its filter does not apply.
        /// </summary>
        protected static Object FindDisplayValue(Page page, IDBDataSource dataSource,
            string LookupTable, string TextField, string ValueField, Object o)
        {
            Object dataView = dataSource.GetTableOrView(page, LookupTable);
            DataTable dataTable;
            if (dataView is DataTable)
                dataTable = dataView as DataTable;
            else
                dataTable = (dataView as DataView).Table;

            String dataType = dataTable.Columns[ValueField].DataType.ToString();

            for (int i = 0; i < dataTable.Rows.Count; i++)
            {
                if (ClassUtils.CompareObjects(o, dataTable.Rows[i][ValueField], dataType))
                    return dataTable.Rows[i][TextField];
            }
            return o;
        }

        /// <summary>
        /// Points the list control at the lookup table or view and returns the display text of the
        /// link column's current value, mapped through FindDisplayValue when the link's text and
        /// value fields differ. Returns null for a null or unbound link, an empty column name or a
        /// null value. DataBind is not called here.
        /// </summary>
        public static String BindLookupControl(Page page,
            DBWebLookupColumnLink link, ListControl control)
        {
            String retvalue = null;

            if (link == null)
                return null;

            IDBWebLookupColumnLink ILink = link;
            IDBDataSource dataSource = ILink.DBDataSource;

            if (link.IsDataBound)
            {
                Object dataView = dataSource.GetTableOrView(page, ILink.LookupTableName);

                Object dataSet = dataSource.GetTableOrView(page, ILink.TableName);
                control.DataSource = dataView;

                // An unset value field falls back to the text field, so each item's value equals
                // its text.
                if (ClassUtils.IsEmpty(control.DataValueField))
                    control.DataValueField = control.DataTextField;

                if (!ClassUtils.IsEmpty(ILink.ColumnName))
                {
                    Object o = ILink.DBDataSource.GetColumnValue(page, ILink.TableName, ILink.ColumnName);

                    if (o != null)
                    {
                        if (ILink.DataTextField != ILink.DataValueField)
                        {
                            o = ClassUtils.FindDisplayValue(page,
                                ILink.DBDataSource,
                                ILink.LookupTableName,
                                ILink.DataTextField,
                                ILink.DataValueField,
                                o);
                        }

                        retvalue = Convert.ToString(o);
                    }
                }
            }
            return retvalue;
        }

        /// <summary>
        /// Finds the item by text, which matches the display text BindLookupControl returns; text
        /// not in the list gives -1.
        /// </summary>
        public static int CurrentLookupIndex(ListControl control, String CurrentValue)
        {
            ListItem item = control.Items.FindByText(CurrentValue);
            return control.Items.IndexOf(item);
        }

        /// <summary>
        /// A plain button posts its name, here 'Table:value'; an image button posts its name with
        /// '.x' and '.y' coordinates, so the '.x' form, prefixed with the data source name, is
        /// checked too.
        /// </summary>
        public static bool PostCollectionHasValue(NameValueCollection postCollection,
            String DataSourceName, String TableName, String value)
        {
            if ((postCollection[TableName + ":" + value] != null) ||
                (postCollection[DataSourceName + TableName + ":" + value + ".x"] != null))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same check, without the data source prefix on the image-button form.
        /// </summary>
        public static bool PostCollectionHasValue(System.Collections.Specialized.NameValueCollection postCollection,
            String TableName, String value)
        {
            if ((postCollection[TableName + ":" + value] != null) ||
                (postCollection[TableName + ":" + value + ".x"] != null))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when any entry of ColumnsSet matches sKey under DoKeysMatch, so an entry with a
        /// different old value still counts as set.
        /// </summary>
        public static bool CheckValuesSet(String sKey, System.Collections.ArrayList ColumnsSet)
        {
            for (int i = 0; i < ColumnsSet.Count; i++)
            {
                if (DoKeysMatch(sKey, ColumnsSet[i].ToString()))
                {
                    return true;
                }
            }
            return false;
        }

		/// <summary>
		/// Built from the server's machine name and the http scheme, not from the host of the
		/// current request.
		/// </summary>
		public static String GetFullVirtualDirectory(String VirtualPathName)
		{
			return "http://" + System.Environment.MachineName + "/" +
						VirtualPathName + "/";
		}

		/// <summary>
		/// Copies every key and value of Style onto the control's own style collection.
		/// </summary>
		public static void AddStyleToWebControl(WebControl control, CssStyleCollection Style)
		{
			System.Collections.IEnumerator enumerator = Style.Keys.GetEnumerator();
			while (enumerator.MoveNext())
			{
				String key = Convert.ToString(enumerator.Current);
				String style = Convert.ToString(Style[key]);
				control.Style.Add(key, style);
			}
		}

        /// <summary>
        /// Inserts '_chngs_' before the first dot: 'data.xml' gives 'data_chngs_.xml' and
        /// 'my.data.xml' gives 'my_chngs_.data.xml'. With no dot, or a dot at position 0,
        /// '.chngs_.xml' is appended, so 'data' gives 'data.chngs_.xml'.
        /// </summary>
        public static String GetChangesFileName(String fileName)
        {
            int i = fileName.IndexOf('.');
            if (i <= 0)
                return fileName + ".chngs_.xml";
            else
                return fileName.Substring(0, i) + "_chngs_" + fileName.Substring(i);
        }
    }
}
