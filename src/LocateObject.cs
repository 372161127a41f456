/*
 * Holds the settings of one locate request: key fields, table name, value controls, submit control
 * and the case-insensitive and partial-key flags. Values are set once in the constructor and
 * exposed read-only.
 */
namespace Elrevia.Data.Web {
	using System.Collections;
	using System.Web.UI.WebControls;

	public class LocateObject {

		private string          FKeyFields;
		private string          FTableName;
		private ArrayList       FValueControls;
		private WebControl      FSubmitControl;
		private bool            FCaseInsensitive;
		private bool            FPartialKey;

		public LocateObject(string keyFields, ArrayList valueControls, WebControl submitControl,
			string tableName, bool caseInsensitive, bool partialKey)
		{
			FTableName = tableName;
			FKeyFields = keyFields;
			// The list is stored as passed, so later changes by the caller show through
			// ValueControls.
			FValueControls = valueControls;
			FSubmitControl = submitControl;
			FCaseInsensitive = caseInsensitive;
			FPartialKey = partialKey;
		}

		public string KeyFields { get { return this.FKeyFields; } }
		public string TableName { get { return this.FTableName; } }
		public ArrayList ValueControls { get { return this.FValueControls; } }
		public WebControl SubmitControl { get { return this.FSubmitControl; } }
		public bool CaseInsensitive { get { return this.FCaseInsensitive; } }
		public bool PartialKey { get { return this.FPartialKey; } }
	}
}
