using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Web.UI;
using Elrevia.Data.Web;

// The example page's code: it creates the data source and sets it up in OnInit, as the
// designer's generated code does.
public partial class CustomersPage : Page
{
	protected DBWebDataSource DBWebDataSource1;
	protected DBWebNavigationExtender DBWebNavigationExtender1;

	override protected void OnInit(EventArgs e)
	{
		InitializeComponent();
		base.OnInit(e);
	}

	private void InitializeComponent()
	{
		this.DBWebDataSource1 = new DBWebDataSource();
		this.DBWebDataSource1.XMLFileName = "Customers.xml";
		this.DBWebDataSource1.OnApplyChanges += new WebControlEvent(this.DBWebDataSource1_OnApplyChanges);
		this.DBWebDataSource1.OnError += new OnErrorEvent(this.DBWebDataSource1_OnError);
		// ?errors=page shows errors on an error page with an OK button, ?errors=event only
		// through OnError; errors are shown on the same page otherwise.
		if (Request.QueryString["errors"] == "page")
			this.DBWebDataSource1.ErrorOption = ErrorHtmlOption.logOnErrorPage;
		else if (Request.QueryString["errors"] == "event")
			this.DBWebDataSource1.ErrorOption = ErrorHtmlOption.logWithErrorEvent;
		this.CustomersNavigator.OnButtonClick += new DBWebNavigatorEvent(this.CustomersNavigator_OnButtonClick);
		this.DBWebNavigationExtender1 = new DBWebNavigationExtender();
		((ISupportInitialize)(this.DBWebNavigationExtender1)).BeginInit();
		this.DBWebNavigationExtender1.SetDataSourceAction(this.NextButton, DataSetAction.MoveNext);
		this.DBWebNavigationExtender1.SetTableName(this.NextButton, "Customers");
		this.DBWebNavigationExtender1.SetDBDataSource(this.NextButton, this.DBWebDataSource1);
		this.DBWebNavigationExtender1.SetDataSourceAction(this.PrevButton, DataSetAction.MovePrev);
		this.DBWebNavigationExtender1.SetTableName(this.PrevButton, "Customers");
		this.DBWebNavigationExtender1.SetDBDataSource(this.PrevButton, this.DBWebDataSource1);
		((ISupportInitialize)(this.DBWebNavigationExtender1)).EndInit();
		ArrayList findValues = new ArrayList();
		findValues.Add(this.FindBox);
		this.DBWebDataSource1.LocateObjects.Add(new LocateObject("Name", findValues, this.FindButton, "Customers", true, true));
	}

	// Applying the user's changes saves the data set back to its XML file.
	private void DBWebDataSource1_OnApplyChanges(object sender, WebControlEventArgs e)
	{
		e.DataSet.WriteXml(Server.MapPath("Customers.xml"), XmlWriteMode.WriteSchema);
	}

	private void CustomersNavigator_OnButtonClick(object sender, DBWebButtonClickArgs e)
	{
		NavigatorLabel.Text = e.ButtonName;
	}

	private void DBWebDataSource1_OnError(object sender, OnErrorEventArgs e)
	{
		foreach (object error in e.Errors)
			ErrorsLabel.Text += Server.HtmlEncode(error.ToString()) + "<br>";
	}
}
