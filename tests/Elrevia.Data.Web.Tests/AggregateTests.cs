/*
 * Checks the sum, average, count, minimum and maximum shown for the current customer's order
 * amounts as the customer moves, as one amount is edited, and when a customer with no orders is
 * reached.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xunit;

namespace Elrevia.Data.Web.Tests
{
    // Aggregates of the current customer's order amounts.
    [Collection("host")]
    public class AggregateTests
    {
        readonly HostFixture host;
        public AggregateTests(HostFixture host) { this.host = host; }

        /// <summary>
        /// Joins each Amount-prefixed element id's suffix with its inner text, in page order, so
        /// one assert covers all five aggregates.
        /// </summary>
        static string Aggregates(string html)
        {
            string shown = "";
            foreach (Match m in Regex.Matches(html, "id=\"Amount(\\w+)\">([^<]*)<"))
                shown += m.Groups[1].Value + "=" + m.Groups[2].Value + " ";
            return shown.Trim();
        }

        [Fact]
        public void AggregatesFollowTheCustomerAndTheEditedAmounts()
        {
            var s = host.NewSession();
            // Four orders: 385.5 / 4 = 96.375.
            Assert.Equal("Sum=385.5 Average=96.375 Count=4 Minimum=40 Maximum=210", Aggregates(s.Get("Default.aspx")));
            s.Click("Customers:Next");
            Assert.Equal("Sum=155 Average=77.5 Count=2 Minimum=35 Maximum=120", Aggregates(s.Html));
            // Posts 100 into the first grid row's amount cell along with the click; that row held
            // 120, so the sum becomes 155 - 20 = 135 and the average 67.5, which shows that an
            // unapplied edit is counted.
            s.Click("Orders:Next", new Dictionary<string, string> { { "OrdersGrid$ctl02$ctl07", "100" } });
            Assert.Equal("Sum=135 Average=67.5 Count=2 Minimum=35 Maximum=100", Aggregates(s.Html));
            s.Click("Customers:Next");
            // With no orders, sum, average and count show 0, while minimum and maximum render
            // empty.
            Assert.Equal("Sum=0 Average=0 Count=0 Minimum= Maximum=", Aggregates(s.Html));
        }
    }
}
