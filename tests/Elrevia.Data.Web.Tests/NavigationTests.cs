using System.Collections.Generic;
using Xunit;

namespace Elrevia.Data.Web.Tests
{
    // Navigation, editing, insert and delete, the grid, lookups and master/detail through real
    // requests to the example page (Default.aspx over Customers.xml).
    [Collection("host")]
    public class NavigationTests
    {
        readonly HostFixture host;
        public NavigationTests(HostFixture host) { this.host = host; }

        WebClientSession Open()
        {
            var s = host.NewSession();
            s.Get("Default.aspx");
            return s;
        }

        static Dictionary<string, string> Set(params string[] nameValues)
        {
            var d = new Dictionary<string, string>();
            for (int i = 0; i < nameValues.Length; i += 2) d[nameValues[i]] = nameValues[i + 1];
            return d;
        }

        // The page is rendered without a reported error.
        static string Ok(WebClientSession s)
        {
            Assert.Equal(200, s.Status);
            Assert.DoesNotContain("Internal error", s.Html);
            Assert.DoesNotContain("errorGrid", s.Html);
            return s.Html;
        }

        static string Grid(WebClientSession s)
        {
            string html = Ok(s);
            int i = html.IndexOf("id=\"OrdersGrid\"");
            return html.Substring(i, html.IndexOf("</table>", i) - i);
        }

        // The navigator's buttons; Prev on the first row stays there.
        [Fact]
        public void NavigatorMovesThroughTheCustomers()
        {
            var s = Open();
            s.Click("Customers:Prev");
            Assert.Equal("Alice Archer", s.Value("NameBox"));
            s.Click("Customers:Next");
            Assert.Equal("Bruno Baker", s.Value("NameBox"));
            s.Click("Customers:Last");
            Assert.Equal("Carla Cook", s.Value("NameBox"));
            Assert.Contains("<span id=\"NavigatorLabel\">Last</span>", s.Html);   // the navigator's click event
            s.Click("Customers:Prev");
            Assert.Equal("Bruno Baker", s.Value("NameBox"));
            s.Click("Customers:First");
            Assert.Equal("Alice Archer", s.Value("NameBox"));
            Ok(s);
        }

        // Buttons registered through DBWebNavigationExtender, and a LocateObject.
        [Fact]
        public void ExtenderButtonsMoveAndFindLocatesByPartialName()
        {
            var s = Open();
            s.Click("NextButton");
            Assert.Equal("Bruno Baker", s.Value("NameBox"));
            s.Click("PrevButton");
            Assert.Equal("Alice Archer", s.Value("NameBox"));
            s.Click("FindButton", Set("FindBox", "bru"));
            Assert.Equal("Bruno Baker", s.Value("NameBox"));
            Ok(s);
        }

        // A posted value is kept across navigation; Undo drops the last change, UndoAll all.
        [Fact]
        public void EditSurvivesNavigationAndUndoDropsIt()
        {
            var s = Open();
            s.Click("Customers:Next", Set("NameBox", "Alice Changed"));
            Assert.Equal("Bruno Baker", s.Value("NameBox"));
            s.Click("Customers:Prev");
            Assert.Equal("Alice Changed", s.Value("NameBox"));
            s.Click("Customers:Next", Set("NameBox", "Alice Twice"));
            s.Click("Customers:Prev");
            Assert.Equal("Alice Twice", s.Value("NameBox"));
            s.Click("Customers:Undo");
            Assert.Equal("Alice Changed", s.Value("NameBox"));
            s.Click("Customers:UndoAll");
            Assert.Equal("Alice Archer", s.Value("NameBox"));
            Ok(s);
        }

        // The grid's Cancel drops the cell value posted with it.
        [Fact]
        public void GridCancelDropsThePostedCell()
        {
            var s = Open();
            s.PostBack("OrdersGrid$ctl02$ctl03", "", Set("OrdersGrid$ctl02$ctl06", "Lamp Y"));
            Assert.Equal("Lamp", s.Value("OrdersGrid$ctl02$ctl06"));
            s.Click("Orders:Next");
            s.Click("Orders:Prev");
            Assert.Equal("Lamp", s.Value("OrdersGrid$ctl02$ctl06"));
            Assert.DoesNotContain("Lamp Y", Grid(s));
        }

        // Insert shows an empty record with the next ID; the values posted with the next navigation fill it.
        [Fact]
        public void InsertedCustomerTakesTheNextPostsValues()
        {
            var s = Open();
            s.Click("Customers:Insert");
            Assert.Equal("", s.Value("NameBox"));
            Assert.Contains("<span id=\"IdLabel\">4</span>", Ok(s));
            s.Click("Customers:Prev", Set("NameBox", "Dora Dean"));
            Assert.Equal("Carla Cook", s.Value("NameBox"));
            s.Click("Customers:Last");
            Assert.Equal("Dora Dean", s.Value("NameBox"));
            Ok(s);
        }

        // Delete on a table without rows does nothing; a deleted customer is no longer reached.
        [Fact]
        public void DeleteDropsTheRowAndDoesNothingOnAnEmptyTable()
        {
            var s = Open();
            s.Click("Customers:Last");
            s.Click("Orders:Delete");                    // Carla has no orders
            Assert.Equal("Carla Cook", s.Value("NameBox"));
            Assert.Null(s.Value("OrdersGrid$ctl02$ctl04"));
            Ok(s);
            s.Click("Customers:Delete");
            Assert.Equal("Bruno Baker", s.Value("NameBox"));
            s.Click("Customers:Last");
            Assert.Equal("Bruno Baker", s.Value("NameBox"));
            Ok(s);
        }

        // Select moves the edit row; a cell posted with a navigation is kept.
        [Fact]
        public void GridSelectsARowAndKeepsAnEditedCell()
        {
            var s = Open();
            s.PostBack("OrdersGrid$ctl03$ctl00");
            Assert.Equal("102", s.Value("OrdersGrid$ctl03$ctl04"));
            Assert.Null(s.Value("OrdersGrid$ctl02$ctl04"));
            s.Click("Orders:Next", Set("OrdersGrid$ctl03$ctl06", "Armchair"));
            Assert.Equal("103", s.Value("OrdersGrid$ctl04$ctl04"));
            s.Click("Orders:Prev");
            Assert.Equal("Armchair", s.Value("OrdersGrid$ctl03$ctl06"));
            // A cell shows its value as text, not as markup.
            s.Click("Orders:Next", Set("OrdersGrid$ctl03$ctl06", "Arm & chair <3"));
            Assert.Contains("<td>Arm &amp; chair &lt;3</td>", Grid(s));
            Ok(s);
        }

        // Delete takes the row out of the grid; the pager shows the next page.
        [Fact]
        public void GridDeletesARowAndPages()
        {
            var s = Open();
            s.PostBack("OrdersGrid$ctl03$ctl01");
            string grid = Grid(s);
            Assert.DoesNotContain("Chair", grid);
            Assert.Contains("Lamp", grid);
            Assert.Contains("Shelf", grid);   // moved up to the first page

            s = Open();
            s.PostBack("OrdersGrid$ctl06$ctl01");
            Assert.Equal("104", s.Value("OrdersGrid$ctl02$ctl04"));
            Assert.DoesNotContain("Lamp", Grid(s));
        }

        // A new choice in a lookup list is kept for the row.
        [Fact]
        public void LookupListKeepsANewChoice()
        {
            var s = Open();
            s.Click("Customers:Next", Set("CountryDropDown", "1"));
            Assert.Equal("3", s.Value("CountryDropDown"));   // Bruno's own country
            s.Click("Customers:Prev");
            Assert.Equal("1", s.Value("CountryDropDown"));
            Ok(s);
        }

        // The grid follows the customer; an order inserted under Bruno stays his.
        [Fact]
        public void DetailFollowsTheMasterAndKeepsItsInsertedRow()
        {
            var s = Open();
            s.Click("Customers:Next");
            string grid = Grid(s);
            Assert.Contains("Rug", grid);
            Assert.DoesNotContain("Lamp", grid);
            s.Click("Orders:Insert");
            Assert.Equal("2", s.Value("OrdersGrid$ctl04$ctl05"));
            s.Click("Orders:First", Set("OrdersGrid$ctl04$ctl04", "203", "OrdersGrid$ctl04$ctl06", "Vase", "OrdersGrid$ctl04$ctl07", "12"));
            Assert.Contains("Vase", Grid(s));
            s.Click("Customers:Prev");
            Assert.DoesNotContain("Vase", Grid(s));
            s.Click("Customers:Next");
            grid = Grid(s);
            Assert.Matches("<td>203</td><td>2</td><td>Vase</td><td>12</td>", grid);
        }
    }
}
