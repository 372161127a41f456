/*
 * Design-time support for data-aware ASP.NET web controls. Three designers, for plain controls,
 * data grids and calendars, each create a DBWebDesigner and send the shared binding work through
 * its IDBWebControlDesigner members. Each designer subscribes in Initialize to the host's
 * component-changed and component-removed events and unsubscribes in Dispose. When a binding
 * property of its own control changes, UpdateWebControl rewrites the matching DataBindings entry
 * to name the chosen data source, table or column, and it clears the properties that depend on it.
 * Changes to other components go to the data source through UpdateParentControl, which decides
 * whether to redraw, and before each render GetDesignTimeHtml calls SetProperties to copy binding
 * expressions back into empty properties.
 */
namespace Elrevia.Data.Web
{
	using System;
	using System.Collections;
	using System.ComponentModel;
	using System.ComponentModel.Design;
	using System.Web.UI;
	using System.Web.UI.Design;
	using System.Web.UI.Design.WebControls;
	using System.Web.UI.WebControls;
	using System.Data;

	/// <summary>
	/// Holds the binding logic shared by the three designers. Its members are explicit interface
	/// implementations, so calls between them go through a cast to IDBWebControlDesigner, and its
	/// only state is the OnUpdateComp event.
	/// </summary>
	public class DBWebDesigner : IDBWebControlDesigner
	{
		/// <summary>
		/// Matcher that UpdateComp invokes once per container component; UpdateWebControl
		/// subscribes the matcher for the changed property before calling UpdateComp. A non-empty
		/// return value is the binding expression and an empty string means no match; invoking a
		/// multicast delegate yields the value of the last handler subscribed.
		/// </summary>
		protected event OnComponentChangedEvent OnUpdateComp;

		/// <summary>
		/// Matches by identity: when the tested component is the very object just assigned to
		/// DBDataSource, its site name is returned and becomes the DBDataSource binding expression.
		/// </summary>
		string IDBWebControlDesigner.FindCompForNewValue(object sender, UpdateComponentEventArgs ce)
		{
			if ((ce.Component == ce.Object) && (ce.Object != null))
				return ce.Component.Site.Name;
			else
				return "";
		}
		
		/// <summary>
		/// Only a change to XMLFileName on an IDBDataSource component matters here. When the old
		/// value was non-null and its string differs from the new one (a null new value counts as
		/// an empty string), the control's TableName is set to null.
		/// </summary>
		void IDBWebControlDesigner.CheckDataSetChanged(IDBWebDataLink webControl, ComponentChangedEventArgs ce)
		{
			if ((ce.Member != null) && (ce.Component is IDBDataSource))
			{
				
				if ((ce.Member.Name == "XMLFileName") && (ce.OldValue != null) && (ce.OldValue.ToString() != Convert.ToString(ce.NewValue)))
					DU.SetPropertyValue(webControl, "TableName", null);
			}
		}

		/// <summary>
		/// Reads the control's DBDataSource and lets it decide, through IDBDataSourceDesign,
		/// whether a change on another component affects this control. Returns false when there is
		/// no source or it lacks that interface; the designers redraw only on true.
		/// </summary>
		bool IDBWebControlDesigner.UpdateParentControl(IDBWebDataLink webControl, ComponentChangedEventArgs ce)
		{
			object obj = DU.GetPropertyValue(webControl, "DBDataSource");
			if ((obj != null) && (obj is IDBDataSourceDesign))
				return (obj as IDBDataSourceDesign).UpdateParentControl(webControl, ce);
			else
				return false;
		}

		/// <summary>
		/// Runs for a change made to the designer's own control. For the six binding properties it
		/// rebuilds the DataBindings entry through UpdateComp, then clears dependent properties or
		/// syncs a caption; an AggregateType change on an aggregate control clears ColumnName
		/// instead.
		/// </summary>
		void IDBWebControlDesigner.UpdateWebControl(IDBWebDataLink webControl, ComponentCollection Components, ComponentChangedEventArgs ce, DataBindingCollection DataBindings)
		{
			string propName = ce.Member.Name;
			
			//DBDataSource, WebLink
			if ((propName == "DBDataSource") || 
				(propName == "TableName") ||
				(propName == "ColumnName") ||
				(propName == "LookupTableName") ||
				(propName == "DataTextField") ||
				(propName == "DataValueField"))
			{
				// All six binding properties are recorded with IEnumerable as the binding type.
				Type propType = typeof(IEnumerable);

				// DBDataSource values are matched by object identity, TableName and
				// LookupTableName by a DataTable of that name, and ColumnName, DataTextField and
				// DataValueField by a DataColumn of that name.
				if (propName == "DBDataSource")
					OnUpdateComp += new OnComponentChangedEvent((this as IDBWebControlDesigner).FindCompForNewValue);
				else if ((propName != null) && 
					((propName == "TableName") || (propName == "LookupTableName")))
				{
					OnUpdateComp += new OnComponentChangedEvent((this as IDBWebControlDesigner).FindCompForTableName);
				}
				else if ((propName != null) && 
					((propName == "ColumnName") ||
						(propName == "DataTextField") ||
						(propName == "DataValueField")))
				{
					OnUpdateComp += new OnComponentChangedEvent((this as IDBWebControlDesigner).FindCompForColumnName);
				}

				(this as IDBWebControlDesigner).UpdateComp (ce, Components, propName, propType, DataBindings);
				// An empty or null value clears dependent properties by level: clearing
				// DBDataSource removes everything, TableName removes tables and columns, and
				// LookupTableName removes only DataValueField and DataTextField. Emptying a column
				// property clears nothing more.
				if ((ce.NewValue == null) || (ce.NewValue.ToString() == ""))
				{
					if (propName == "DBDataSource")
						(this as IDBWebControlDesigner).RemoveBindings (webControl, eRemoveBindingType.erbtAll);
					if (propName == "TableName")
						(this as IDBWebControlDesigner).RemoveBindings (webControl, eRemoveBindingType.erbtTablesAndColumns);
					if (propName == "LookupTableName")
						(this as IDBWebControlDesigner).RemoveBindings (webControl, eRemoveBindingType.erbtLookupColumnsOnly);
				}
				else
				{
					// A TableName switched to another non-empty value clears only ColumnName,
					// keeping the table and the data source; a LookupTableName switch clears
					// DataValueField and DataTextField. Both compare the values as strings, with
					// Convert.ToString turning null into an empty string.
					if ((propName == "TableName") && 
						(ce.NewValue != null) && 
						!ClassUtils.SameValue(Convert.ToString(ce.OldValue), Convert.ToString(ce.NewValue)))
						(this as IDBWebControlDesigner).RemoveBindings (webControl, eRemoveBindingType.erbtColumnsOnly);
					else if ((propName == "LookupTableName") && 
							!ClassUtils.SameValue(Convert.ToString(ce.OldValue), Convert.ToString(ce.NewValue)))
						(this as IDBWebControlDesigner).RemoveBindings (webControl, eRemoveBindingType.erbtLookupColumnsOnly);
					else if ((propName == "ColumnName") && 
						(webControl != null) && 
						(webControl is DBWebLabeledTextBox))
					{
						// The caption follows the column only while it is empty or still equals
						// the old column name, so a caption typed by the user is kept. Example:
						// caption "Price" with ColumnName changing from Price to Cost becomes
						// "Cost", while caption "Unit price" stays.
						string caption = (webControl as DBWebLabeledTextBox).Caption;
						if (ClassUtils.IsEmpty(caption) ||
							((ce.OldValue != null) && (Convert.ToString(ce.OldValue) == caption)))
						{
							if (ce.NewValue == null)
								DU.SetPropertyValue(webControl, "Caption", null);
							else
								DU.SetPropertyValue(webControl, "Caption", Convert.ToString(ce.NewValue));
						}
					}
				}
			}
			else if ((propName != null) && //AggregateControl
				(propName == "AggregateType") &&
				(webControl != null) &&
				(webControl is DBWebAggregateControl) &&
				(ce.OldValue != ce.NewValue))
			{
				// Changing AggregateType resets ColumnName to an empty string, not to null.
				DU.SetPropertyValue(webControl, "ColumnName", "");
			}
		}
		
		/// <summary>
		/// Returns the table name itself, not a site name, when the tested component is a DataTable
		/// whose TableName equals the new value; that name becomes the binding expression.
		/// </summary>
		string IDBWebControlDesigner.FindCompForTableName(object sender, UpdateComponentEventArgs ce)
		{
			if ((ce.Component is DataTable) && 
				(ce.Object != null) && 
				((ce.Component as DataTable).TableName == ce.Object.ToString()))
				return ce.Object.ToString();
			else
				return "";
		}
		
		/// <summary>
		/// Works like FindCompForTableName, but for a DataColumn whose ColumnName equals the new
		/// value.
		/// </summary>
		string IDBWebControlDesigner.FindCompForColumnName(object sender, UpdateComponentEventArgs ce)
		{
			if ((ce.Component is DataColumn) && 
				(ce.Object != null) && 
				((ce.Component as DataColumn).ColumnName == ce.Object.ToString()))
				return ce.Object.ToString();
			else
				return "";
		}

		/// <summary>
		/// Hides standard properties from the property grid, each only if present; Items is hidden
		/// only for lookup controls and Checked only for checkboxes.
		/// </summary>
		void IDBWebControlDesigner.PreFilterProperties(System.Collections.IDictionary properties, IDBWebDataLink control)
		{
			if (properties.Contains("DataBindings"))
				properties.Remove("DataBindings");
			if (properties.Contains("DataMember"))
				properties.Remove("DataMember");
			if (properties.Contains("DataKeyField"))
				properties.Remove("DataKeyField");
			if (properties.Contains("ImageUrl"))
				properties.Remove("ImageUrl");
			if (properties.Contains("SelectedDate"))
				properties.Remove("SelectedDate");
			if (properties.Contains("VisibleDate"))
				properties.Remove("VisibleDate");
			if ((control is IDBWebLookupColumnLink) && (properties.Contains("Items")))
				properties.Remove("Items");
			if ((control is DBWebCheckBox) && (properties.Contains("Checked")))
				properties.Remove("Checked");
		}

		/// <summary>
		/// Clears bindings by level. erbtColumnsOnly clears only ColumnName, and
		/// erbtLookupColumnsOnly clears only DataValueField and DataTextField. Every other value
		/// clears TableName, ColumnName and all three lookup properties, and erbtAll also clears
		/// DBDataSource. ColumnName is touched only on IDBWebColumnLink controls, and lookup
		/// properties only on IDBWebLookupColumnLink controls.
		/// </summary>
		void IDBWebControlDesigner.RemoveBindings(IDBWebDataLink webControl, eRemoveBindingType removeType) 
		{
			if (removeType == eRemoveBindingType.erbtAll)
				DU.SetPropertyValue(webControl, "DBDataSource", null);

			switch (removeType)
			{
				case eRemoveBindingType.erbtColumnsOnly :
					break;
				case eRemoveBindingType.erbtLookupColumnsOnly :
					break;
				default :
					DU.SetPropertyValue(webControl, "TableName", null);
					break;
			}

			if (((webControl is IDBWebColumnLink) && (removeType != eRemoveBindingType.erbtLookupColumnsOnly)))
				DU.SetPropertyValue(webControl, "ColumnName", null);

			if ((removeType != eRemoveBindingType.erbtColumnsOnly) && (webControl is IDBWebLookupColumnLink))
			{
				IDBWebLookupColumnLink lookupLink = webControl as IDBWebLookupColumnLink;
				try
				{
					// A failure while setting any of these ends the block silently, leaving the
					// later properties in it unchanged.
					DU.SetPropertyValue(lookupLink, "DataValueField", null);
					DU.SetPropertyValue(lookupLink, "DataTextField", null);
					if (removeType != eRemoveBindingType.erbtLookupColumnsOnly)
						DU.SetPropertyValue(lookupLink, "LookupTableName", null);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// The control's data source decides, through UpdateControlForRemoved, which level of
		/// binding the removed component invalidates; erbtNoRemovalTypeApplied leaves bindings
		/// alone. Returns true whenever the control had a data source, whether or not anything was
		/// cleared.
		/// </summary>
		bool IDBWebControlDesigner.OnComponentRemoving(IDBWebDataLink webControl, System.ComponentModel.Design.ComponentEventArgs e)
		{
			bool applied = false;

			if ((webControl != null) && (webControl.DBDataSource != null))
			{
				applied = true;
				eRemoveBindingType removeType = (webControl.DBDataSource as IDBDataSourceDesign).UpdateControlForRemoved (webControl, e);
				if (removeType != eRemoveBindingType.erbtNoRemovalTypeApplied)
					(this as IDBWebControlDesigner).RemoveBindings (webControl, removeType);
			}
			return applied;
		}

		/// <summary>
		/// Copies binding expressions from DataBindings into properties that are still empty, so
		/// values kept only as bindings reappear before rendering. A property that already has a
		/// value keeps it over the binding entry.
		/// </summary>
		void IDBWebControlDesigner.SetProperties(DataBindingCollection DataBindings, IDBWebDataLink webControl, ComponentCollection Components)
		{
			if (webControl == null)
				return;

			// The DBDataSource expression is a site name, resolved by scanning the container for a
			// component sited under that name; no match leaves the property null.
			System.Web.UI.DataBinding db = DataBindings["DBDataSource"];
			if ((webControl.DBDataSource == null) && (db != null))
			{
				foreach (System.ComponentModel.IComponent compItem in Components)
					if (compItem.Site.Name == db.Expression)
					{
						webControl.DBDataSource = compItem.Site.Component as IDBDataSource;
						break;
					}
			}
			else
			{
				// This branch runs only when the data source was already set or has no binding
				// entry, so TableName is not restored in the same call that resolves the data
				// source.
				db = DataBindings["TableName"];
				if (ClassUtils.IsEmpty(webControl.TableName) && (db != null))
					webControl.TableName = db.Expression;
			}

			//DBWebLink
			if (webControl is IDBWebColumnLink)
			{
				IDBWebColumnLink columnLink = webControl as IDBWebColumnLink;
				db = DataBindings["ColumnName"];
				if (ClassUtils.IsEmpty(columnLink.ColumnName) && (db != null))
					columnLink.ColumnName = db.Expression;		
			}

			//DBWebLookupLink
			if ((webControl is IDBWebLookupColumnLink) && (webControl.DBDataSource != null))
			{
				// Lookup properties are restored only when a data source is set, and the text and
				// value fields only once LookupTableName is non-empty.
				IDBWebLookupColumnLink lookupLink = webControl as IDBWebLookupColumnLink;
				db = DataBindings["LookupTableName"];
				if (ClassUtils.IsEmpty(lookupLink.LookupTableName) && (db != null))
				{
					lookupLink.LookupTableName = db.Expression;
				}
				if (!ClassUtils.IsEmpty(lookupLink.LookupTableName))
				{
					db = DataBindings["DataTextField"];
					if (ClassUtils.IsEmpty(lookupLink.DataTextField) && (db != null))
						lookupLink.DataTextField = db.Expression;
					db = DataBindings["DataValueField"];
					if (ClassUtils.IsEmpty(lookupLink.DataValueField) && (db != null))
						lookupLink.DataValueField = db.Expression;
				}
			}

			//DBWebCheckbox - text is bound to columns, not checked.
			if (webControl is DBWebCheckBox)
			{
				DBWebCheckBox dbCheckbox = webControl as DBWebCheckBox;
				// An unbound checkbox with empty Text shows its ID, so it still has visible text
				// on the design surface.
				if ((webControl.DBDataSource == null) && ClassUtils.IsEmpty(dbCheckbox.Text))
					dbCheckbox.Text = dbCheckbox.ID;
			}

			// DataBind evaluates the control's data-binding expressions before the base designer
			// renders it.
			if (webControl is System.Web.UI.WebControls.WebControl)
				(webControl as System.Web.UI.WebControls.WebControl).DataBind();
		}

		/// <summary>
		/// Always drops the existing entry for the property first. For a non-null new value it then
		/// asks OnUpdateComp about each container component in turn and stops at the first
		/// non-empty answer, which becomes the new binding's expression; a null value or no match
		/// leaves the property without a binding entry.
		/// </summary>
		void IDBWebControlDesigner.UpdateComp(ComponentChangedEventArgs ce, ComponentCollection Components, string propertyName, Type propType, DataBindingCollection DataBindings)
		{
			//ce.Component is component that is being changed.  cemember is the member that is being changed.

			UpdateComponentEventArgs ueargs = null;

			DataBindings.Remove (propertyName);
			string val = "";
			if ((ce.Component != null) && (ce.NewValue != null))
			{
				foreach (System.ComponentModel.IComponent c in Components)
				{
					ueargs = new UpdateComponentEventArgs(c, ce.NewValue);
					val = OnUpdateComp (this, ueargs);
					if (val != "")
						break;
				}
				if (val != "")
				{
					try
					{
						if (DataBindings[propertyName] == null)
						{
							//Only add the binding if one doesn't already exist
							System.Web.UI.DataBinding db = new System.Web.UI.DataBinding(propertyName, propType, val);
							DataBindings.Add (db);
						}
					}
					catch (System.Exception e) 
					{
						// The rethrown message puts the matched value first, e.g. "Orders - "
						// followed by the original message, and the original exception type is
						// replaced by Exception.
						throw new Exception (val + " - " + e.Message); //Bubble this exception, as it should show up.
					}
				}
			}
		}
	}

	/// <summary>
	/// Designer for the general data-aware controls; it extends ControlDesigner and forwards
	/// binding work to its DBWebDesigner.
	/// </summary>
	public class DBWebControlDesigner : ControlDesigner
	{
		/// <summary>
		/// Static, so one flag is shared by every instance of this designer class, while the grid
		/// and calendar designers have their own. It is set while a change is being handled, so
		/// changes raised during that handling take other branches.
		/// </summary>
		protected static bool InDesignerChange = false; 
		protected IDBWebControlDesigner FDBWebControlDesigner;
		/// <summary>
		/// Cached control, refreshed from Component in OnComponentRemoving and GetDesignTimeHtml
		/// and filled lazily in OnComponentChanged.
		/// </summary>
		IDBWebDataLink webControl = null;
		protected System.ComponentModel.Design.IComponentChangeService componentChangeService;
		/// <summary>
		/// The delegates are kept so Dispose removes the same instances it added.
		/// </summary>
		ComponentEventHandler componentRemovedHandler;
		ComponentChangedEventHandler componentChangedHandler;

		public DBWebControlDesigner()
		{
			this.FDBWebControlDesigner = new DBWebDesigner();
		}

		protected override void PreFilterProperties(System.Collections.IDictionary properties)
		{
			base.PreFilterProperties(properties);
			// After the shared removals, DataSource is hidden for all controls, TextMode only for
			// memos, and Text for every control except the checkbox, whose Text
			// SetCheckBoxProperties manages.
			this.FDBWebControlDesigner.PreFilterProperties(properties, this.Component as IDBWebDataLink);
			if (properties.Contains("DataSource"))
				properties.Remove("DataSource");
			if ((this.Component is DBWebMemo) && (properties.Contains("TextMode")))
				properties.Remove("TextMode");
			if (!(this.Component is DBWebCheckBox) && (properties.Contains("Text")))
				properties.Remove("Text");
		}

		public override void Initialize(System.ComponentModel.IComponent component)
		{
			base.Initialize(component);

			// These events fire for every component in the designer container, not just this
			// control, so the handlers filter by component; with no service, nothing is
			// subscribed.
			componentChangeService = (System.ComponentModel.Design.IComponentChangeService) this.GetService(typeof(System.ComponentModel.Design.IComponentChangeService));
			if (componentChangeService != null)
			{
				componentRemovedHandler = new ComponentEventHandler(this.OnComponentRemoving);
				componentChangeService.ComponentRemoved += componentRemovedHandler;
				componentChangedHandler = new ComponentChangedEventHandler(this.OnComponentChanged);
				componentChangeService.ComponentChanged += componentChangedHandler;
			}

			if (component is IDBWebDataLink)
				webControl = (IDBWebDataLink) component;
		}

		protected override void Dispose(bool disposing)
		{
			// Unsubscribes only when disposing and a subscription exists; the fields are cleared,
			// so a second call does nothing.
			if (disposing && componentRemovedHandler != null && componentChangeService != null)
			{
				componentChangeService.ComponentRemoved -= componentRemovedHandler;
				componentRemovedHandler = null;
				componentChangeService.ComponentChanged -= componentChangedHandler;
				componentChangedHandler = null;
				componentChangeService = null;
			}
			base.Dispose(disposing);
		}

		public override bool DesignTimeHtmlRequiresLoadComplete
		{
			get
			{
				// Returning true makes the host wait until loading completes before requesting
				// design-time HTML.
				return true;
			}
		}

		void RemoveBindings(bool bSetDSNull)
		{
			this.FDBWebControlDesigner.RemoveBindings(webControl, eRemoveBindingType.erbtAll);
		}

		/// <summary>
		/// Runs for any component removed from the container, re-reading the control from Component
		/// and letting the shared logic clear the bindings the removal affects.
		/// </summary>
		void OnComponentRemoving(object sender, System.ComponentModel.Design.ComponentEventArgs e)
		{
			webControl = this.Component as IDBWebDataLink;
			this.FDBWebControlDesigner.OnComponentRemoving(webControl, e);
		}

		/// <summary>
		/// Derives a base folder by lower-casing the application base directory and cutting it at
		/// the first "\bin", or failing that "\app"; an index of 0 counts as not found. Example:
		/// "c:\tools\bin\" gives "c:\tools", and "c:\tools\objrepos\images\" is returned if the
		/// file is there, else "c:\tools\template\images\". The result is null when there is no cut
		/// point or no file.
		/// </summary>
		string FindTemplatePath(string sFileToFind)
		{
			string appPath = AppDomain.CurrentDomain.BaseDirectory.ToLower();
			int pos = appPath.IndexOf("\\bin");
			if (pos <= 0) 
				pos = appPath.IndexOf("\\app");
			if (pos > 0)
			{
				appPath = appPath.Substring(0, pos);
				//Look in objrepos first since that is for NET Projects
				if (System.IO.File.Exists(appPath + "\\objrepos\\images\\" + sFileToFind))
					return appPath + "\\objrepos\\images\\";
				else if (System.IO.File.Exists(appPath + "\\template\\images\\" + sFileToFind))
					return appPath + "\\template\\images\\";
			}
			return null;
		}

		/// <summary>
		/// Acts only while the navigator's ImagesVirtualPath is still the default. If no folder is
		/// mapped to that virtual path yet, it maps it to the template folder that holds the button
		/// image; any error is swallowed, so the property change itself is not interrupted.
		/// </summary>
		protected void CheckForVirtualDirectory(DBWebNavigator nav)
		{
			try
			{
				if (nav.ImagesVirtualPath == ((INavigatorDesignAccess)nav).GetDefaultImagesVirtualPath())
				{
					VirtualDirectory Vdir = new VirtualDirectory("");
					string vdirPath = Vdir.FindPathForVirtualDir(nav.ImagesVirtualPath);
					if (ClassUtils.IsEmpty(vdirPath))
					{
						string tmplPath = FindTemplatePath(((INavigatorDesignAccess)nav).GetButtonFileName());
						if (!ClassUtils.IsEmpty(tmplPath))
						{
							Vdir.CreateVirtualDir(nav.ImagesVirtualPath, tmplPath);
						}
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Example: Text equal to ID "chk1" with ColumnName set to "Active" gives Text "Active";
		/// clearing ColumnName later, with old value "Active" equal to Text, resets Text to "chk1".
		/// A change to any other member while Text is empty or the ID also sets it to the ID.
		/// </summary>
		protected void SetCheckBoxProperties(ComponentChangedEventArgs ce, IDBWebDataLink webControl)
		{//If this data aware, set the Text property based on user changes.
			if (ce.Member != null)
			{//If the checkbox text is initially blank, meaning it is databound and the bound label is the default ID (aka this is the first
				//time it is being bound), then set the text type based on the user's binding, instead of using the default id.

				DBWebCheckBox checkbox = webControl as DBWebCheckBox;
				// Non-empty text other than the ID is kept unless it equals the old value of the
				// changed property.
				if (!ClassUtils.IsEmpty(checkbox.Text) && (checkbox.Text != checkbox.ID))
				{
					if ((ce.OldValue == null) || (Convert.ToString(ce.OldValue) != checkbox.Text))
						return;
				}
				
				string NewText;
				if (ce.NewValue != null)
					NewText = Convert.ToString(ce.NewValue);
				else
					NewText = null;

				if ((ce.Member.Name == "ColumnName") && !ClassUtils.IsEmpty(NewText)) 
				{
					DU.SetPropertyValue(checkbox, "Text", NewText);
				}
				else
				{
					DU.SetPropertyValue(checkbox, "Text", checkbox.ID);
				}
			}
		}

		/// <summary>
		/// Handles changes on components other than this control, asking the data source first. A
		/// data adapter then causes a redraw when Active is set to false or SelectCommand changes;
		/// a DataSet or DataView causes one only when it matches the data source's object.
		/// </summary>
		protected void CheckForUpdate(ComponentChangedEventArgs ce, IDBWebDataLink webControl)
		{
			object compObject = ce.Component;
			if (FDBWebControlDesigner.UpdateParentControl(webControl, ce))
			{
				FDBWebControlDesigner.CheckDataSetChanged(webControl, ce);
				this.UpdateDesignTimeHtml();
			}
			if ((compObject is System.Data.Common.DataAdapter) && (ce.Member != null)) 
			{
				if ((ce.Member.Name == "Active") && (Convert.ToBoolean(ce.NewValue) == false))
					this.UpdateDesignTimeHtml();
				else if (ce.Member.Name == "SelectCommand")
					this.UpdateDesignTimeHtml();
			}
			else if ((compObject is DataSet) || (compObject is DataView))
			{//If a dataset is being "looked in", make sure we refresh it when the user
				//is viewing one of the datatables.
				
				if (webControl.DBDataSource != null)
				{
					// The object returned by GetDataSource(null) is compared by reference with the
					// changed component and with each table of a changed DataSet.
					object o = webControl.DBDataSource.GetDataSource(null);
					if (o != null)
					{
						if (o == compObject)
							this.UpdateDesignTimeHtml();
						else if (compObject is DataSet)
						{
							DataSet ds = compObject as DataSet;
							for (int i = 0; i < ds.Tables.Count; i++)
								if (ds.Tables[i] == o)
								{
									this.UpdateDesignTimeHtml();
									break;
								}
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Handles every change in the container in up to three passes. The first, for a member
		/// change of this control, updates bindings, notifies the base designer, syncs checkbox
		/// text and redraws. The second runs whenever the flag is clear, including right after the
		/// first: it sends this control's changes to the base handler and other components' changes
		/// to CheckForUpdate. The third handles nested calls that arrive while the flag is set.
		/// </summary>
		public override void OnComponentChanged(object sender, ComponentChangedEventArgs ce)
		{
			if (webControl == null)
				webControl = this.Component as IDBWebDataLink;

			if (!InDesignerChange && (ce.Member != null) && (ce.Component != null) && (ce.Component == this.Component)) 
			{
				InDesignerChange = true;
				try
				{
					FDBWebControlDesigner.UpdateWebControl(webControl, this.Component.Site.Container.Components, ce, this.DataBindings);
					try 
					{
						// Exceptions from the bindings notification are ignored, so the checkbox
						// sync and the redraw still run.
						OnBindingsCollectionChanged(ce.Member.Name);
					}
					catch 
					{
					}
					
					if (webControl is DBWebCheckBox) 
						SetCheckBoxProperties (ce, webControl);

					UpdateDesignTimeHtml();
				}
				finally 
				{
					// Resetting in finally keeps the flag from staying set after an exception,
					// which would suppress later handling by every instance of this class.
					InDesignerChange = false;
				}
			}
			
			if (!InDesignerChange)
			{	//Don't allow a UpdateDesignTimeHtml to be called if OnBindingsCollectionChanged calls this instance
				InDesignerChange = true;
				try 
				{
					if (ce.Component == webControl)
					{
						base.OnComponentChanged(sender, ce);
						// A ButtonType change on a navigator triggers the images virtual-directory
						// check.
						if ((webControl != null) && 
							(webControl is DBWebNavigator) &&
							(ce.Member != null) &&
							(ce.Member.Name == "ButtonType"))
								CheckForVirtualDirectory(webControl as DBWebNavigator);
					}
					else if (webControl != null)
						CheckForUpdate(ce, webControl);
				}
				finally 
				{
					InDesignerChange = false;
				}
			}

			// While the flag is set, that is, during a change raised by the handling above, a
			// Caption change on a labeled text box is still passed to the base handler, so the
			// caption written by UpdateWebControl reaches it.
			if (InDesignerChange && (ce.Member != null) &&
				(ce.Component != null) &&
				(ce.Component == this.Component) &&
				(ce.Member.Name == "Caption") && (ce.Component is DBWebLabeledTextBox))
				base.OnComponentChanged(sender, ce);
			
		}

		public override string GetDesignTimeHtml()
		{
			// Re-reads the control and restores its properties from bindings before the base
			// designer renders; the component must be sited, since the container's components are
			// read.
			webControl = this.Component as IDBWebDataLink;
			this.FDBWebControlDesigner.SetProperties(this.DataBindings, webControl, this.Component.Site.Container.Components);
			return base.GetDesignTimeHtml();
		}
	}

	/// <summary>
	/// Grid form of the same designer pattern, built on DataGridDesigner. Changes on other
	/// components go only through UpdateParentControl and CheckDataSetChanged, and DataSource stays
	/// in the property grid.
	/// </summary>
	public class DBWebGridDesigner : DataGridDesigner
	{
		/// <summary>
		/// Separate from the flags of the other two designer classes.
		/// </summary>
		protected static bool InDesignerChange = false; 
		protected IDBWebControlDesigner FDBWebControlDesigner;
		IDBWebDataLink webControl = null;
		protected System.ComponentModel.Design.IComponentChangeService componentChangeService;
		ComponentEventHandler componentRemovedHandler;
		ComponentChangedEventHandler componentChangedHandler;

		public DBWebGridDesigner()
		{
			this.FDBWebControlDesigner = new DBWebDesigner();
		}

		public override void Initialize(System.ComponentModel.IComponent component)
		{
			base.Initialize(component);

			componentChangeService = (System.ComponentModel.Design.IComponentChangeService) this.GetService(typeof(System.ComponentModel.Design.IComponentChangeService));
			if (componentChangeService != null)
			{
				componentRemovedHandler = new ComponentEventHandler(this.OnComponentRemoving);
				componentChangeService.ComponentRemoved += componentRemovedHandler;
				componentChangedHandler = new ComponentChangedEventHandler(this.OnComponentChanged);
				componentChangeService.ComponentChanged += componentChangedHandler;
			}

			if (component is IDBWebDataLink)
				webControl = (IDBWebDataLink) component;
		}

		protected override void PreFilterProperties(System.Collections.IDictionary properties)
		{
			base.PreFilterProperties(properties);
			this.FDBWebControlDesigner.PreFilterProperties(properties, this.Component as IDBWebDataLink);
			// Beyond the shared removals only Text is hidden; unlike the other two designers,
			// DataSource stays listed.
			if (properties.Contains("Text"))
				properties.Remove("Text");
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && componentRemovedHandler != null && componentChangeService != null)
			{
				componentChangeService.ComponentRemoved -= componentRemovedHandler;
				componentRemovedHandler = null;
				componentChangeService.ComponentChanged -= componentChangedHandler;
				componentChangedHandler = null;
				componentChangeService = null;
			}
			base.Dispose(disposing);
		}

		public override bool DesignTimeHtmlRequiresLoadComplete
		{
			get
			{
				return true;
			}
		}

		void RemoveBindings(bool bSetDSNull)
		{
			this.FDBWebControlDesigner.RemoveBindings(webControl, eRemoveBindingType.erbtAll);
		}

		void OnComponentRemoving(object sender, System.ComponentModel.Design.ComponentEventArgs e)
		{
			webControl = this.Component as IDBWebDataLink;
			this.FDBWebControlDesigner.OnComponentRemoving(webControl, e);
		}

		public override void OnComponentChanged(object sender, ComponentChangedEventArgs ce)
		{
			if (webControl == null)
				webControl = this.Component as IDBWebDataLink;

			// Own-control changes with no Member still reach the base handler here. It runs while
			// the flag is set, so changes it raises fall through both branches.
			if (!InDesignerChange && (ce.Component != null) && (ce.Component == this.Component)) 
			{
				InDesignerChange = true;
				try
				{
					if (ce.Member != null)
					{
						FDBWebControlDesigner.UpdateWebControl(webControl, this.Component.Site.Container.Components, ce, this.DataBindings);
						// Not wrapped in a try here, so an exception from the notification skips
						// the redraw and the base handler; finally still clears the flag.
						OnBindingsCollectionChanged(ce.Member.Name);
						UpdateDesignTimeHtml();
						// Clearing DBDataSource on a grid also sets the grid's DataSource to null,
						// both directly and through DU.
						if ((ce.Member.Name == "DBDataSource") && 
							(webControl is DataGrid) && 
							(ce.NewValue == null))
						{
							DBWebGrid webGrid = webControl as DBWebGrid;
							webGrid.DataSource = ce.NewValue;
							DU.SetPropertyValue(webGrid, "DataSource", ce.NewValue);
						}
					}
				
					base.OnComponentChanged(sender, ce);
				}
				finally 
				{
					InDesignerChange = false;
				}
			}
			else if ((webControl != null) && !InDesignerChange)
			{
				// The flag is set around the data-source check, so a TableName write by
				// CheckDataSetChanged is not handled again by this designer.
				InDesignerChange = true;
				try 
				{
					if (FDBWebControlDesigner.UpdateParentControl(webControl, ce))
					{
						FDBWebControlDesigner.CheckDataSetChanged(webControl, ce);
						this.UpdateDesignTimeHtml();
					}
				}
				finally 
				{
					InDesignerChange = false;
				}
			}
		}

		public override string GetDesignTimeHtml()
		{
			webControl = this.Component as IDBWebDataLink;
			this.FDBWebControlDesigner.SetProperties(this.DataBindings, webControl, this.Component.Site.Container.Components);
			return base.GetDesignTimeHtml();
		}
	}

	/// <summary>
	/// Calendar form built on CalendarDesigner. It hides both DataSource and Text, and handles
	/// other components' changes with UpdateParentControl alone.
	/// </summary>
	public class DBWebCalendarDesigner : CalendarDesigner
	{
		protected static bool InDesignerChange = false; 
		protected IDBWebControlDesigner FDBWebControlDesigner;
		IDBWebDataLink webControl = null;
		protected System.ComponentModel.Design.IComponentChangeService componentChangeService;
		ComponentEventHandler componentRemovedHandler;
		ComponentChangedEventHandler componentChangedHandler;

		public DBWebCalendarDesigner()
		{
			this.FDBWebControlDesigner = new DBWebDesigner();
		}

		public override void Initialize(System.ComponentModel.IComponent component)
		{
			base.Initialize(component);

			componentChangeService = (System.ComponentModel.Design.IComponentChangeService) this.GetService(typeof(System.ComponentModel.Design.IComponentChangeService));
			if (componentChangeService != null)
			{
				componentRemovedHandler = new ComponentEventHandler(this.OnComponentRemoving);
				componentChangeService.ComponentRemoved += componentRemovedHandler;
				componentChangedHandler = new ComponentChangedEventHandler(this.OnComponentChanged);
				componentChangeService.ComponentChanged += componentChangedHandler;
			}

			if (component is IDBWebDataLink)
				webControl = (IDBWebDataLink) component;
		}

		protected override void PreFilterProperties(System.Collections.IDictionary properties)
		{
			base.PreFilterProperties(properties);
			FDBWebControlDesigner.PreFilterProperties(properties, this.Component as IDBWebDataLink);
			if (properties.Contains("DataSource"))
				properties.Remove("DataSource");
			if (properties.Contains("Text"))
				properties.Remove("Text");
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && componentRemovedHandler != null && componentChangeService != null)
			{
				componentChangeService.ComponentRemoved -= componentRemovedHandler;
				componentRemovedHandler = null;
				componentChangeService.ComponentChanged -= componentChangedHandler;
				componentChangedHandler = null;
				componentChangeService = null;
			}
			base.Dispose(disposing);
		}

		public override bool DesignTimeHtmlRequiresLoadComplete
		{
			get
			{
				return true;
			}
		}

		void RemoveBindings(bool bSetDSNull)
		{
			this.FDBWebControlDesigner.RemoveBindings(webControl, eRemoveBindingType.erbtAll);
		}

		void OnComponentRemoving(object sender, System.ComponentModel.Design.ComponentEventArgs e)
		{
			webControl = this.Component as IDBWebDataLink;
			this.FDBWebControlDesigner.OnComponentRemoving(webControl, e);
		}

		public override void OnComponentChanged(object sender, ComponentChangedEventArgs ce)
		{
			if (webControl == null)
				webControl = this.Component as IDBWebDataLink;

			if (!InDesignerChange && (ce.Component != null) && (ce.Component == this.Component)) 
			{
				InDesignerChange = true;
				try 
				{
					if (ce.Member != null)
					{
						FDBWebControlDesigner.UpdateWebControl(webControl, this.Component.Site.Container.Components, ce, this.DataBindings);
						OnBindingsCollectionChanged(ce.Member.Name);
						this.UpdateDesignTimeHtml();
					}
			
					// The base handler runs for every change of the calendar itself, with the flag
					// still set.
					base.OnComponentChanged(sender, ce);
				}
				finally 
				{
					InDesignerChange = false;
				}
			}
			else if (webControl != null)
			{
				// This branch has no flag check, so it also runs while the flag is set, including
				// for nested changes of the calendar itself.
				if (FDBWebControlDesigner.UpdateParentControl(webControl, ce))
					this.UpdateDesignTimeHtml();
			}
		}

		public override string GetDesignTimeHtml()
		{
			webControl = this.Component as IDBWebDataLink;
			this.FDBWebControlDesigner.SetProperties(this.DataBindings, webControl, this.Component.Site.Container.Components);
			return base.GetDesignTimeHtml();
		}
	}
}
