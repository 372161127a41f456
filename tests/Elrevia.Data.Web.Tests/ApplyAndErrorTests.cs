/*
 * Drives sessions through apply, undo-all, refresh and bad-input postbacks, checking the page, the
 * shared Customers.xml file and the changes files left in the app folder. Edits are posted along
 * with a navigation click and kept in a changes file until they are applied or undone, at which
 * point they move into the XML file or are dropped. Tests that change Customers.xml write it back,
 * because the other tests on the same host read the same data.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using Xunit;

namespace Elrevia.Data.Web.Tests
{
    // Apply, refresh, the user's changes file, and errors in each ErrorOption mode.
    [Collection("host")]
    public class ApplyAndErrorTests
    {
        readonly HostFixture host;
        public ApplyAndErrorTests(HostFixture host) { this.host = host; }

        string XmlFile { get { return Path.Combine(host.AppDir, "Customers.xml"); } }
        /// <summary>
        /// Pending edits live in files matching Customers_chngs_.* in the app folder; the counts
        /// below show one file per session with changes.
        /// </summary>
        string[] ChangesFiles() { return Directory.GetFiles(host.AppDir, "Customers_chngs_.*"); }

        static Dictionary<string, string> Set(string name, string value)
        {
            return new Dictionary<string, string> { { name, value } };
        }

        [Fact]
        public void AppliedEditIsInTheFileAndShowsInANewSession()
        {
            var s = host.NewSession();
            s.Get("Default.aspx");
            var before = ChangesFiles();
            s.Click("Customers:Last");
            // The edit goes in with the navigation click, and the session gains one changes file.
            s.Click("Customers:First", Set("CityLabeled", "Graz"));
            Assert.Equal(before.Length + 1, ChangesFiles().Length);
            s.Click("Customers:ApplyToServer");
            Assert.Contains("<City>Graz</City>", File.ReadAllText(XmlFile));
            // Applying writes the edit into Customers.xml and removes the session's changes file,
            // leaving the same set of files as before.
            Assert.Equal(before, ChangesFiles());

            // A new session reads the applied value from the file, then writes Vienna back and
            // applies it.
            var other = host.NewSession();
            other.Get("Default.aspx");
            other.Click("Customers:Last");
            Assert.Equal("Graz", other.Value("CityLabeled"));
            other.Click("Customers:First", Set("CityLabeled", "Vienna"));
            other.Click("Customers:ApplyToServer");
        }

        [Fact]
        public void UndoAllLeavesNoChangesAndNoChangesFile()
        {
            var s = host.NewSession();
            s.Get("Default.aspx");
            var before = ChangesFiles();
            s.Click("Customers:Next", Set("NameBox", "Someone Else"));
            s.Click("Customers:Prev", Set("NameBox", "Bruno Changed"));
            // Two edits across two records still make one changes file.
            Assert.Equal(before.Length + 1, ChangesFiles().Length);
            // UndoAll drops both edits and the file, so both records show their stored names
            // again.
            s.Click("Customers:UndoAll");
            Assert.Equal(before, ChangesFiles());
            Assert.Equal("Alice Archer", s.Value("NameBox"));
            s.Click("Customers:Next");
            Assert.Equal("Bruno Baker", s.Value("NameBox"));
        }

        [Fact]
        public void RefreshDataShowsTheFilesData()
        {
            string original = File.ReadAllText(XmlFile);
            var s = host.NewSession();
            s.Get("Default.aspx");
            s.Click("Customers:Next", Set("NameBox", "Unapplied"));
            try
            {
                // Changes the XML outside the session; RefreshData must reload it and drop the
                // unapplied name edit.
                File.WriteAllText(XmlFile, original.Replace("Pays by invoice.", "Pays in cash."));
                s.Click("Customers:RefreshData");
                s.Click("Customers:First");
                Assert.Equal("Alice Archer", s.Value("NameBox"));
                s.Click("Customers:Next");
                Assert.Equal("Bruno Baker", s.Value("NameBox"));
                Assert.Contains("Pays in cash.</textarea>", s.Html);
            }
            finally
            {
                // The original text is restored even when an assert fails, since other tests read
                // this file.
                File.WriteAllText(XmlFile, original);
            }
        }

        // A letter in the Amount column (a number) of the current order's grid row.
        const string AmountCell = "OrdersGrid$ctl02$ctl07";

        [Fact]
        public void BadValueIsReportedOnTheSamePageAndTheRowKeepsItsValue()
        {
            var s = host.NewSession();
            s.Get("Default.aspx");
            // A non-numeric amount fails conversion when it is posted with the click.
            s.Click("Orders:Next", Set(AmountCell, "abc"));
            Assert.Contains("id=\"errorGrid\"", s.Html);
            Assert.Contains("Input string was not in a correct format.", s.Html);
            // In the default mode the error grid is rendered inside the normal page, and the
            // page's navigation buttons stay.
            Assert.Contains("name=\"Customers:Next\"", s.Html);
            s.Click("Orders:Prev");
            // The bad value is not kept: the row shows its stored 40.
            Assert.Equal("40", s.Value(AmountCell));
        }

        [Fact]
        public void BadValueOnAnErrorPageEndsTheResponseAfterTheOkButton()
        {
            var s = host.NewSession();
            // errors=page gives an error page that ends after the OK button, without the page's
            // own controls.
            s.Get("Default.aspx?errors=page");
            s.Click("Orders:Next", Set(AmountCell, "abc"));
            Assert.Contains("id=\"errorGrid\"", s.Html);
            Assert.Contains("name=\"OK\"", s.Html);
            Assert.DoesNotContain("name=\"Customers:Next\"", s.Html);
            s.Click("OK");
            Assert.Equal("40", s.Value(AmountCell));
        }

        [Fact]
        public void BadValueWithTheErrorEventReachesOnlyTheHandler()
        {
            var s = host.NewSession();
            s.Get("Default.aspx?errors=event");
            s.Click("Orders:Next", Set(AmountCell, "abc"));
            Assert.DoesNotContain("id=\"errorGrid\"", s.Html);
            // errors=event sends the message only to the handler, which writes it into ErrorsLabel
            // followed by a br tag.
            Assert.Matches("id=\"ErrorsLabel\"[^>]*>Input string was not in a correct format.<br>", s.Html);
        }
    }
}
