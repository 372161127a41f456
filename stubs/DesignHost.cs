// Design-time stand-in, for tests only (not part of the library).
//
// An IDE designer host gives the property editors and the control designers an
// ITypeDescriptorContext, an IServiceProvider, an IWindowsFormsEditorService and a site in a
// container that raises IComponentChangeService events. This file holds a small version of
// each, so that a test can call EditValue on a real editor and read the list it drops down,
// and raise component changes and removals as the IDE does.
//
// The framework's DesignSurface is not used: under Mono, adding a web control to its host
// creates the control's designer, and Mono's System.Web.UI.Design.ControlDesigner throws
// NotImplementedException from its constructor (DataBindings, Initialize, GetDesignTimeHtml
// and OnComponentChanged are not implemented either), and DataGridDesigner is missing. So
// WebControlDesignerStandIn does what DBWebControlDesigner does around its base class, and
// hands the work to the library's DBWebDesigner (IDBWebControlDesigner), as the designers do.
namespace Elrevia.Data.Web.Stubs
{
	using System;
	using System.Collections;
	using System.ComponentModel;
	using System.ComponentModel.Design;
	using System.Drawing.Design;
	using System.IO;
	using System.Reflection;
	using System.Web.UI;
	using System.Windows.Forms;
	using System.Windows.Forms.Design;
	using Elrevia.Data.Web;
	using Control = System.Windows.Forms.Control;
	using WebControl = System.Web.UI.WebControls.WebControl;

	/// <summary>
	/// Container, service provider, component change service and drop-down service in one.
	/// </summary>
	public class DesignHost : Container, IServiceProvider, IComponentChangeService, IWindowsFormsEditorService
	{
		private string FPick;
		private Control FShown;
		private string[] FShownItems;
		private int FShownSelection;
		private bool FClosed;
		private bool FVetoChanges;
		private ArrayList FChanging;

		public event ComponentEventHandler ComponentAdded;
		public event ComponentEventHandler ComponentAdding;
		public event ComponentChangedEventHandler ComponentChanged;
		public event ComponentChangingEventHandler ComponentChanging;
		public event ComponentEventHandler ComponentRemoved;
		public event ComponentEventHandler ComponentRemoving;
		// The stand-in renames nothing.
		public event ComponentRenameEventHandler ComponentRename
		{
			add { }
			remove { }
		}

		public DesignHost()
		{
			// The list boxes must not put a Windows Forms synchronization context on the test's
			// thread.
			WindowsFormsSynchronizationContext.AutoInstall = false;
			FChanging = new ArrayList();
		}

		#region --- What a test reads -------------------------------------
		/// <summary>
		/// The control the last editor dropped down, null when none was shown.
		/// </summary>
		public Control Shown
		{
			get { return FShown; }
		}

		/// <summary>
		/// The item texts of the list dropped down, null when none was shown.
		/// </summary>
		public string[] ShownItems
		{
			get { return FShownItems; }
		}

		/// <summary>
		/// The list's selection when it was dropped down (the current value), -1 for none.
		/// </summary>
		public int ShownSelection
		{
			get { return FShownSelection; }
		}

		public bool Closed
		{
			get { return FClosed; }
		}

		/// <summary>
		/// The components that OnComponentChanging was raised for.
		/// </summary>
		public ArrayList Changing
		{
			get { return FChanging; }
		}

		/// <summary>
		/// True makes the context's OnComponentChanging veto the edit (a read-only file).
		/// </summary>
		public bool VetoChanges
		{
			get { return FVetoChanges; }
			set { FVetoChanges = value; }
		}
		#endregion

		#region --- Editing -----------------------------------------------
		/// <summary>
		/// Runs the editor of the instance's property (its [Editor]) as the property grid does,
		/// picking the item with the given text (null picks nothing), and returns the value it
		/// gives back. The value is not written to the property.
		/// </summary>
		public object Edit(object instance, string propertyName, string pick)
		{
			PropertyDescriptor pd = TypeDescriptor.GetProperties(instance)[propertyName];
			return Edit((UITypeEditor)pd.GetEditor(typeof(UITypeEditor)), instance, propertyName, pick);
		}

		public object Edit(UITypeEditor editor, object instance, string propertyName, string pick)
		{
			PropertyDescriptor pd = TypeDescriptor.GetProperties(instance)[propertyName];
			FPick = pick;
			FShown = null;
			FShownItems = null;
			FShownSelection = -1;
			FClosed = false;
			return editor.EditValue(new DesignContext(this, instance, pd), this, pd.GetValue(instance));
		}

		/// <summary>
		/// Sets a property as the property grid does: through its descriptor, which raises the
		/// change events through the component's site.
		/// </summary>
		public void SetProperty(object component, string propertyName, object value)
		{
			TypeDescriptor.GetProperties(component)[propertyName].SetValue(component, value);
		}
		#endregion

		#region --- IWindowsFormsEditorService ----------------------------
		/// <summary>
		/// Records the list, selects the item to pick and clicks it; the list's click handler
		/// closes the drop-down, as it does under the IDE.
		/// </summary>
		public void DropDownControl(Control control)
		{
			FShown = control;
			System.Windows.Forms.ListBox listBox = control as System.Windows.Forms.ListBox;
			if (listBox == null)
				return;
			FShownItems = new string[listBox.Items.Count];
			for (int i = 0; i < listBox.Items.Count; ++i)
				FShownItems[i] = Convert.ToString(listBox.Items[i]);
			FShownSelection = listBox.SelectedIndex;
			int index = (FPick == null) ? -1 : Array.IndexOf(FShownItems, FPick);
			if (index < 0)
				return;
			listBox.SelectedIndex = index;
			MethodInfo onClick = typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic);
			onClick.Invoke(listBox, new object[] {EventArgs.Empty});
		}

		public void CloseDropDown()
		{
			FClosed = true;
		}

		public DialogResult ShowDialog(Form dialog)
		{
			return DialogResult.Cancel;
		}
		#endregion

		#region --- IServiceProvider --------------------------------------
		protected override object GetService(Type serviceType)
		{
			if (serviceType == typeof(IComponentChangeService) || serviceType == typeof(IWindowsFormsEditorService) ||
				serviceType == typeof(IContainer) || serviceType == typeof(DesignHost))
				return this;
			return null;
		}

		object IServiceProvider.GetService(Type serviceType)
		{
			return GetService(serviceType);
		}
		#endregion

		#region --- Container with change events --------------------------
		protected override ISite CreateSite(IComponent component, string name)
		{
			return new DesignSite(this, component, name);
		}

		public override void Add(IComponent component, string name)
		{
			if (ComponentAdding != null)
				ComponentAdding(this, new ComponentEventArgs(component));
			base.Add(component, name);
			if (ComponentAdded != null)
				ComponentAdded(this, new ComponentEventArgs(component));
		}

		/// <summary>
		/// What the IDE's delete does: removing and removed events around taking the component
		/// out of the container.
		/// </summary>
		public override void Remove(IComponent component)
		{
			if (component.Site == null || component.Site.Container != this)
				return;
			if (ComponentRemoving != null)
				ComponentRemoving(this, new ComponentEventArgs(component));
			base.Remove(component);
			if (ComponentRemoved != null)
				ComponentRemoved(this, new ComponentEventArgs(component));
		}
		#endregion

		#region --- IComponentChangeService -------------------------------
		public void OnComponentChanging(object component, MemberDescriptor member)
		{
			FChanging.Add(component);
			if (ComponentChanging != null)
				ComponentChanging(this, new ComponentChangingEventArgs(component, member));
		}

		public void OnComponentChanged(object component, MemberDescriptor member, object oldValue, object newValue)
		{
			if (ComponentChanged != null)
				ComponentChanged(this, new ComponentChangedEventArgs(component, member, oldValue, newValue));
		}
		#endregion
	}

	/// <summary>
	/// A site in design mode whose services are the host's.
	/// </summary>
	public class DesignSite : ISite
	{
		private DesignHost FHost;
		private IComponent FComponent;
		private string FName;

		public DesignSite(DesignHost host, IComponent component, string name)
		{
			FHost = host;
			FComponent = component;
			FName = name;
		}

		public IComponent Component
		{
			get { return FComponent; }
		}

		public IContainer Container
		{
			get { return FHost; }
		}

		public bool DesignMode
		{
			get { return true; }
		}

		public string Name
		{
			get { return FName; }
			set { FName = value; }
		}

		public object GetService(Type serviceType)
		{
			return ((IServiceProvider)FHost).GetService(serviceType);
		}
	}

	/// <summary>
	/// The property grid's context for one property of one instance.
	/// </summary>
	public class DesignContext : ITypeDescriptorContext
	{
		private DesignHost FHost;
		private object FInstance;
		private PropertyDescriptor FProperty;

		public DesignContext(DesignHost host, object instance, PropertyDescriptor property)
		{
			FHost = host;
			FInstance = instance;
			FProperty = property;
		}

		public IContainer Container
		{
			get { return FHost; }
		}

		public object Instance
		{
			get { return FInstance; }
		}

		public PropertyDescriptor PropertyDescriptor
		{
			get { return FProperty; }
		}

		public bool OnComponentChanging()
		{
			if (FHost.VetoChanges)
				return false;
			FHost.OnComponentChanging(FInstance, FProperty);
			return true;
		}

		public void OnComponentChanged()
		{
			FHost.OnComponentChanged(FInstance, FProperty, null, null);
		}

		public object GetService(Type serviceType)
		{
			return ((IServiceProvider)FHost).GetService(serviceType);
		}
	}

	/// <summary>
	/// Stands in for DBWebControlDesigner (and for DBWebGridDesigner and DBWebCalendarDesigner,
	/// which do the same with their own base classes): it listens to the host's change service
	/// as DBWebControlDesigner.Initialize does, passes changes and removals to DBWebDesigner as
	/// its OnComponentChanged and OnComponentRemoving do, and renders the control after
	/// SetProperties as its GetDesignTimeHtml does. The bindings are the control's own
	/// DataBindings, those that the designer's DataBindings persist.
	/// </summary>
	public class WebControlDesignerStandIn : IDisposable
	{
		// Shared by all instances, as the designer's InDesignerChange is.
		private static bool InDesignerChange = false;
		private DesignHost FHost;
		private WebControl FControl;
		private IDBWebControlDesigner FDesigner;
		private int FRefreshes;

		public WebControlDesignerStandIn(DesignHost host, WebControl control)
		{
			FHost = host;
			FControl = control;
			FDesigner = new DBWebDesigner();
			FHost.ComponentRemoved += new ComponentEventHandler(OnComponentRemoving);
			FHost.ComponentChanged += new ComponentChangedEventHandler(OnComponentChanged);
		}

		public void Dispose()
		{
			FHost.ComponentRemoved -= new ComponentEventHandler(OnComponentRemoving);
			FHost.ComponentChanged -= new ComponentChangedEventHandler(OnComponentChanged);
		}

		public DataBindingCollection DataBindings
		{
			get { return ((IDataBindingsAccessor)FControl).DataBindings; }
		}

		/// <summary>
		/// How often the designer would have called UpdateDesignTimeHtml.
		/// </summary>
		public int Refreshes
		{
			get { return FRefreshes; }
		}

		private IDBWebDataLink Link
		{
			get { return FControl as IDBWebDataLink; }
		}

		private void OnComponentRemoving(object sender, ComponentEventArgs e)
		{
			FDesigner.OnComponentRemoving(Link, e);
		}

		private void OnComponentChanged(object sender, ComponentChangedEventArgs ce)
		{
			if (InDesignerChange || ce.Component == null)
				return;
			InDesignerChange = true;
			try
			{
				if (ce.Component == FControl)
				{
					if (ce.Member != null)
					{
						FDesigner.UpdateWebControl(Link, FHost.Components, ce, DataBindings);
						++FRefreshes;
					}
				}
				else if (FDesigner.UpdateParentControl(Link, ce))
				{
					FDesigner.CheckDataSetChanged(Link, ce);
					++FRefreshes;
				}
			}
			finally
			{
				InDesignerChange = false;
			}
		}

		public string GetDesignTimeHtml()
		{
			FDesigner.SetProperties(DataBindings, Link, FHost.Components);
			StringWriter writer = new StringWriter();
			FControl.RenderControl(new HtmlTextWriter(writer));
			return writer.ToString();
		}
	}
}
