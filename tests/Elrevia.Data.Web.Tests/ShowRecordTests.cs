/*
 * Checks the page that a fresh session gets on its first request for Default.aspx. Each test opens
 * its own session from the shared host, fetches the page, then asserts on the raw HTML and on
 * control values read through the session.
 */
using Xunit;

namespace Elrevia.Data.Web.Tests
{
    // A first request shows the first customer through every control.
    [Collection("host")]
    public class ShowRecordTests
    {
        /// <summary>
        /// xUnit shares one collection fixture instance across every class in the "host" collection
        /// and runs those classes one after another.
        /// </summary>
        readonly HostFixture host;
        public ShowRecordTests(HostFixture host) { this.host = host; }

        [Fact]
        public void FirstRequestShowsFirstCustomerInEveryControl()
        {
            var s = host.NewSession();
            string html = s.Get("Default.aspx");
            Assert.DoesNotContain("Internal error", html);
            Assert.Equal("Alice Archer", s.Value("NameBox"));
            Assert.Contains("<span id=\"IdLabel\">1</span>", html);
            Assert.Contains("Prefers delivery in the morning.</textarea>", html);
            Assert.Equal("Antwerp", s.Value("CityLabeled"));
            // The pattern has no regex metacharacters, so the attributes must appear in exactly
            // this order.
            Assert.Matches("id=\"ActiveBox\" type=\"checkbox\" name=\"ActiveBox\" checked=\"checked\"", html);
            Assert.Contains("2020 March", html);
        }

        [Fact]
        public void ListsHoldCountriesAndSelectTheCustomersCountry()
        {
            var s = host.NewSession();
            string html = s.Get("Default.aspx");
            // All three list kinds must report the same selected value, 2.
            Assert.Equal("2", s.Value("CountryDropDown"));
            Assert.Equal("2", s.Value("ShipCountryList"));
            Assert.Equal("2", s.Value("BillCountryRadios"));
            Assert.Contains(">Austria<", html);
            Assert.Contains(">Chile<", html);
        }

        [Fact]
        public void GridShowsOnlyTheCurrentCustomersOrdersAPageAtATime()
        {
            var s = host.NewSession();
            string html = s.Get("Default.aspx");
            // Cutting from the grid's id keeps later checks off earlier markup; a missing id makes
            // IndexOf return -1, and Substring then throws.
            string grid = html.Substring(html.IndexOf("id=\"OrdersGrid\""));
            Assert.Contains("101", grid);
            Assert.Contains("Chair", grid);
            Assert.Contains("Desk", grid);
            Assert.DoesNotContain("Shelf", grid);   // fourth order: second page
            Assert.DoesNotContain("Rug", grid);     // another customer's order
            Assert.Contains("&gt;</a>", grid);      // pager link to the next page
        }
    }
}
