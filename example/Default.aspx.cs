using System;
using System.Collections;
using System.ComponentModel;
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
}
