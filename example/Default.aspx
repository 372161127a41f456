<%@ Page Language="C#" AutoEventWireup="true" CodeFile="Default.aspx.cs" Inherits="CustomersPage" %>
<%@ Register TagPrefix="elr" Namespace="Elrevia.Data.Web" Assembly="Elrevia.Data.Web" %>
<html>
<head><title>Customers</title></head>
<body>
<form id="form1" runat="server">
<h2>Customer</h2>
<elr:DBWebNavigator ID="CustomersNavigator" runat="server" DBDataSource='<%# DBWebDataSource1 %>' TableName="Customers" />
<asp:Label ID="NavigatorLabel" runat="server" EnableViewState="false" />
<asp:Button ID="NextButton" runat="server" Text="Next customer" /> <asp:Button ID="PrevButton" runat="server" Text="Previous customer" />
Find: <asp:TextBox ID="FindBox" runat="server" /> <asp:Button ID="FindButton" runat="server" Text="Find" />
<table>
<tr><td>Name</td><td><elr:DBWebTextBox ID="NameBox" runat="server" DBDataSource='<%# DBWebDataSource1 %>' TableName="Customers" ColumnName="Name" /></td></tr>
<tr><td>Id</td><td><elr:DBWebLabel ID="IdLabel" runat="server" DBDataSource='<%# DBWebDataSource1 %>' TableName="Customers" ColumnName="CustomerID" /></td></tr>
<tr><td>Notes</td><td><elr:DBWebMemo ID="NotesMemo" runat="server" DBDataSource='<%# DBWebDataSource1 %>' TableName="Customers" ColumnName="Notes" /></td></tr>
<tr><td colspan="2"><elr:DBWebLabeledTextBox ID="CityLabeled" runat="server" Caption="City" DBDataSource='<%# DBWebDataSource1 %>' TableName="Customers" ColumnName="City" /></td></tr>
<tr><td>Active</td><td><elr:DBWebCheckBox ID="ActiveBox" runat="server" DBDataSource='<%# DBWebDataSource1 %>' TableName="Customers" ColumnName="Active" /></td></tr>
<tr><td>Since</td><td><elr:DBWebCalendar ID="SinceCalendar" runat="server" DBDataSource='<%# DBWebDataSource1 %>' TableName="Customers" ColumnName="Since" /></td></tr>
<tr><td>Country</td><td><elr:DBWebDropDownList ID="CountryDropDown" runat="server" DBDataSource='<%# DBWebDataSource1 %>' TableName="Customers" ColumnName="CountryID" LookupTableName="Countries" DataTextField="CountryName" DataValueField="CountryID" /></td></tr>
<tr><td>Ships to</td><td><elr:DBWebListBox ID="ShipCountryList" runat="server" DBDataSource='<%# DBWebDataSource1 %>' TableName="Customers" ColumnName="ShipCountryID" LookupTableName="Countries" DataTextField="CountryName" DataValueField="CountryID" /></td></tr>
<tr><td>Bills to</td><td><elr:DBWebRadioButtonList ID="BillCountryRadios" runat="server" DBDataSource='<%# DBWebDataSource1 %>' TableName="Customers" ColumnName="BillCountryID" LookupTableName="Countries" DataTextField="CountryName" DataValueField="CountryID" /></td></tr>
<tr><td>Picture</td><td><elr:DBWebImage ID="PictureImage" runat="server" DBDataSource='<%# DBWebDataSource1 %>' TableName="Customers" ColumnName="Picture" />
<elr:DBWebImage ID="PictureUrlImage" runat="server" DBDataSource='<%# DBWebDataSource1 %>' TableName="Customers" ColumnName="PictureUrl" />
<elr:DBWebImage ID="PictureCacheImage" runat="server" DBDataSource='<%# DBWebDataSource1 %>' TableName="Customers" ColumnName="Picture" UseCacheFile="true" /></td></tr>
<tr><td>Sound</td><td><elr:DBWebSound ID="SoundPlayer" runat="server" DBDataSource='<%# DBWebDataSource1 %>' TableName="Customers" ColumnName="Sound" />
<elr:DBWebSound ID="SoundCachePlayer" runat="server" DBDataSource='<%# DBWebDataSource1 %>' TableName="Customers" ColumnName="Sound" UseCacheFile="true" /></td></tr>
<tr><td>Video</td><td><elr:DBWebVideo ID="VideoPlayer" runat="server" DBDataSource='<%# DBWebDataSource1 %>' TableName="Customers" ColumnName="Video" />
<elr:DBWebVideo ID="VideoCachePlayer" runat="server" DBDataSource='<%# DBWebDataSource1 %>' TableName="Customers" ColumnName="Video" UseCacheFile="true" /></td></tr>
</table>
<h2>Orders</h2>
<elr:DBWebNavigator ID="OrdersNavigator" runat="server" DBDataSource='<%# DBWebDataSource1 %>' TableName="Orders" />
<elr:DBWebGrid ID="OrdersGrid" runat="server" DBDataSource='<%# DBWebDataSource1 %>' TableName="Orders" AllowPaging="true" PageSize="3">
<Columns>
<asp:ButtonColumn CommandName="Select" Text="Select" />
<asp:ButtonColumn CommandName="Delete" Text="Delete" />
<asp:EditCommandColumn EditText="Edit" UpdateText="Update" CancelText="Cancel" />
</Columns>
</elr:DBWebGrid>
<p>Amounts: Sum: <elr:DBWebAggregateControl ID="AmountSum" runat="server" DBDataSource='<%# DBWebDataSource1 %>' TableName="Orders" ColumnName="Amount" AggregateType="aggSum" />
Average: <elr:DBWebAggregateControl ID="AmountAverage" runat="server" DBDataSource='<%# DBWebDataSource1 %>' TableName="Orders" ColumnName="Amount" AggregateType="aggAvg" />
Count: <elr:DBWebAggregateControl ID="AmountCount" runat="server" DBDataSource='<%# DBWebDataSource1 %>' TableName="Orders" ColumnName="Amount" AggregateType="aggCount" />
Minimum: <elr:DBWebAggregateControl ID="AmountMinimum" runat="server" DBDataSource='<%# DBWebDataSource1 %>' TableName="Orders" ColumnName="Amount" AggregateType="aggMin" />
Maximum: <elr:DBWebAggregateControl ID="AmountMaximum" runat="server" DBDataSource='<%# DBWebDataSource1 %>' TableName="Orders" ColumnName="Amount" AggregateType="aggMax" />
</p>
<asp:Label ID="ErrorsLabel" runat="server" ForeColor="Red" EnableViewState="false" />
</form>
</body>
</html>
