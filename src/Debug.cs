/*
 * Appends lines of text to log files and reports row counts of data objects. The Page overload
 * writes debug.log in the application's physical root at run time, and a fixed path in the
 * designer, where there is no request.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Formatters.Soap;
using System.Security;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Elrevia.Data.Web
{
	public class Debug
	{
		public static void LogString(Page page, string s)
		{
			string path;
			if (!ClassUtils.IsDesignTime(page))
				path = page.Request.PhysicalApplicationPath + "debug.log";
			else
				path = "c:\\debug.log";
	
			Debug.LogString(s, path, false);
		}

		public static int Inspect(Object o)
		{		
			if (o is DataView)
			{
				if ((o as DataView).Table == null)
					return -1;
				int returnvalue = (o as DataView).Count;
				// A view whose count differs from its table's still reports the table's row count,
				// so the result is the table's count whenever the view has a table.
				if (returnvalue != (o as DataView).Table.Rows.Count)
					returnvalue = (o as DataView).Table.Rows.Count;
				return returnvalue;
			}
			else if (o is DataTable)
			{
				return (o as DataTable).Rows.Count;
			}
			else if (o is DataSet)
			{
				DataSet set = (o as DataSet);
				// Only the first table is counted; a DataSet with no tables gives -1, as do null
				// and other objects.
				int returnvalue = -1;
				if (set.Tables.Count > 0)
					returnvalue = set.Tables[0].Rows.Count;
				
				return returnvalue;
			}
			return -1;
		}

		public static void LogString(String s, String FileName)
		{
			Debug.LogString(s, FileName, false);
		}

		public static void LogString(String s, String FileName, bool CreateNew)
		{
			// With CreateNew an existing file is deleted first; otherwise text is appended, and
			// File.AppendText creates a missing file.
			if (CreateNew)
			{
				if (File.Exists(FileName))
					File.Delete(FileName);
			}

			StreamWriter streamWriter = File.AppendText(FileName);
			try
			{
				streamWriter.WriteLine(s);
			}
			finally
			{
				// Closing in finally releases the file even when WriteLine throws.
				streamWriter.Close();
			}
		}
		
		
	}

}
