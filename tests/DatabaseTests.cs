/*
 * Exercises the database-backed gateways against the SQL Server named by the
 * liveUpdateConnectionString setting. Before each test the constructor empties the tables and
 * refills them with two resellers, one customer per reseller, three modules and two licences for
 * the first customer. The tests cover how NewsGateway stores, lists, saves and feeds news per
 * reseller, and how UpdatesGateway licence checks shape installable modules and available updates.
 * The collection name puts these tests in the same xUnit collection as StartTests, so they do not
 * run in parallel on the shared tables.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Xml;
using PelteMex.LiveUpdate.DataAccess;
using Xunit;

namespace PelteMex.Tests
{
    [Collection("database")]
    public class DatabaseTests
    {
        private static void Sql(string sql, params object[] values)
        {
            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["liveUpdateConnectionString"].ConnectionString))
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        public DatabaseTests()
        {
            // Every table is emptied first so that the fixed ids used by the inserts below are
            // free on each run.
            foreach (string table in new[] { "News", "LicenzeClienti", "LicenzeModuli", "Moduli", "Clienti", "Rivenditori" })
                Sql("DELETE FROM " + table);
            Sql("INSERT INTO Rivenditori (IdRivenditore, Username) VALUES (1, @p0), (2, @p1)", "rivenditore", "altro");
            Sql("INSERT INTO Clienti (IdCliente, IdRivenditore, PartitaIVA) VALUES (1, 1, @p0), (2, 2, @p1)", "01234567890", "09876543210");
            // Module 3 has FlagLicenzaRichiesta 0. Module 2 gets the minimum licence date passed
            // as @p0, which the licence row comment below refers to.
            Sql("INSERT INTO Moduli (IdModulo, NomeApplicazione, NomeModulo, FlagLicenzaRichiesta, MinDataLicenza) VALUES " +
                "(1, 'CONTAB', 'Contabilita', 1, NULL), (2, 'PAGHE', 'Paghe', 1, @p0), (3, 'SYSINTW', 'Interfaccia applicativi', 0, NULL)", new DateTime(2020, 1, 1));
            Sql("INSERT INTO LicenzeModuli (CodiceModulo, IdModulo) VALUES ('CT', 1), ('PG', 2)");
            // la licenza paghe e' attivata dopo l'anno di nascita del modulo: non vale
            Sql("INSERT INTO LicenzeClienti (IdCliente, CodiceModulo, DataPrimaAttivazione) VALUES (1, 'CT', @p0), (1, 'PG', @p1)", new DateTime(2019, 5, 1), new DateTime(2021, 5, 1));
        }

        /// <summary>
        /// Start and end dates are offsets from now: a negative startDays gives a window that is
        /// already open, and a negative endDays gives one that has already closed. AddNews must
        /// return the item's own Id.
        /// </summary>
        private static News Add(NewsGateway gw, string title, DateTime date, bool publish, int startDays, int endDays)
        {
            News n = new News { Title = title, Description = "Testo di <b>" + title + "</b>", Date = date, Publish = publish,
                StartDate = DateTime.Now.AddDays(startDays), EndDate = DateTime.Now.AddDays(endDays) };
            Assert.Equal(n.Id, gw.AddNews(n));
            return n;
        }

        [Fact]
        public void NewsAreAddedReadListedNewestFirstSavedAndDeleted()
        {
            string newsPath = Path.GetTempFileName();
            NewsGateway gw = new NewsGateway(newsPath, "rivenditore");
            News older = Add(gw, "Vecchia", new DateTime(2026, 1, 10, 8, 30, 0), true, -1, 10);
            News newer = Add(gw, "Nuova", new DateTime(2026, 11, 2), false, -1, 10);

            News read = gw.GetNewsById(older.Id);
            Assert.Equal(older.Id, read.Id);
            Assert.Equal("Vecchia", read.Title);
            Assert.Equal("Testo di <b>Vecchia</b>", read.Description);
            Assert.Equal(new DateTime(2026, 1, 10, 8, 30, 0), read.Date);
            Assert.True(read.Publish);
            // Lookup by id depends on the reseller given to the gateway, so the other reseller
            // gets null for this item.
            Assert.Null(new NewsGateway("x", "altro").GetNewsById(older.Id));
            // una news non salvata non restituisce il suo codice
            Assert.Null(gw.AddNews(new News { Id = "non-un-guid", Title = "Errata", Date = DateTime.Now, StartDate = DateTime.Now, EndDate = DateTime.Now }));

            // Rows come newest date first, so Nuova precedes Vecchia. The Id column holds a Guid
            // rather than the string Id, and Publish holds a bool.
            DataTable table = gw.GetDataSource("rivenditore").Tables[0];
            Assert.Equal(new[] { "Nuova", "Vecchia" }, table.Rows.Cast<DataRow>().Select(r => (string)r["Title"]));
            Assert.Equal(Guid.Parse(newer.Id), table.Rows[0]["Id"]);
            Assert.Equal(false, table.Rows[0]["Publish"]);

            // Save writes to the path given to the constructor. Both items keep a publish
            // attribute in that file, unlike the customer feed checked in the next test.
            gw.Load();
            gw.Save();
            XmlDocument saved = new XmlDocument();
            saved.Load(newsPath);
            Assert.Equal(2, saved.SelectNodes("/latestNews/news[@publish]").Count);

            // Deleting through the other reseller's gateway leaves the item in place.
            new NewsGateway("x", "altro").DeleteNews(older.Id);
            Assert.NotNull(gw.GetNewsById(older.Id));
            gw.DeleteNews(older.Id);
            Assert.Null(gw.GetNewsById(older.Id));
        }

        [Fact]
        public void CustomersGetOnlyPublishedCurrentNewsOfTheirReseller()
        {
            NewsGateway gw = new NewsGateway("x", "rivenditore");
            // Only Corrente is published, inside its start and end window, and owned by this
            // reseller. The others are unpublished, not yet started, expired, or added under the
            // other reseller.
            News current = Add(gw, "Corrente", DateTime.Today, true, -1, 5);
            Add(gw, "Non pubblicata", DateTime.Today, false, -1, 5);
            Add(gw, "Futura", DateTime.Today, true, 2, 5);
            Add(gw, "Scaduta", DateTime.Today, true, -5, -1);
            Add(new NewsGateway("x", "altro"), "Altrui", DateTime.Today, true, -1, 5);

            StringWriter writer = new StringWriter();
            // 01234567890 is the VAT number of customer 1, whose reseller is rivenditore. The
            // single item sent to that customer carries no publish attribute.
            gw.SendLatestNews("01234567890", writer);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(writer.ToString());
            XmlNode news = doc.SelectSingleNode("/latestNews/news");
            Assert.Single(doc.SelectNodes("/latestNews/news"));
            Assert.Equal(current.Id, news.Attributes["id"].Value);
            Assert.Equal("Corrente", news.SelectSingleNode("title").InnerText);
            Assert.Null(news.Attributes["publish"]);
        }

        [Fact]
        public void LicencesDecideWhichModulesACustomerGets()
        {
            // Copies the in-memory catalog into a gateway built with true as first argument. Its
            // licence answers below match the rows inserted by the constructor.
            UpdatesGateway ugw = UpdatesTests.Catalog();
            UpdatesGateway licensed = new UpdatesGateway(true, false);
            foreach (ApplicationData app in ugw.GetApplications()) licensed.AddApplication(app);
            Module contab = licensed.FindModule("CONTAB", "Contabilita");
            Module sysint = licensed.FindModule("SYSINTW", "Interfaccia applicativi");

            // Customer 1 has a CT licence, and CT maps to module 1. Customer 2 gets SYSINTW, whose
            // flag is 0, with no licence row, but is refused CONTAB.
            Assert.True(licensed.HasLicense("01234567890", contab));
            Assert.True(licensed.HasLicense("09876543210", sysint));
            Assert.False(licensed.HasLicense("09876543210", contab));

            // For customer 1 the list holds CONTAB then SYSINTW, the two applications present in
            // the catalog.
            Assert.Equal(new[] { "CONTAB/Contabilita", "SYSINTW/Interfaccia applicativi" },
                licensed.GetInstallableModules("01234567890").Select(m => m.NewApplicationName + "/" + m.NewModuleName));

            List<InstalledModule> installed = new List<InstalledModule> {
                new InstalledModule("CONTAB", "Contabilita", "20230110", 0),
                new InstalledModule("SYSINTW", "Interfaccia applicativi", "20230500", 0) };
            StringWriter writer = new StringWriter();
            // For customer 2 the answer names only SYSINTW: CONTAB is installed but unlicensed, so
            // none of its versions is offered.
            licensed.GetAvailableUpdates(installed, writer, "09876543210", DateTime.MinValue);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(writer.ToString());
            Assert.Equal(new[] { "SYSINTW" }, doc.SelectNodes("/applications/application/@name").Cast<XmlNode>().Select(n => n.Value));
        }
    }
}
