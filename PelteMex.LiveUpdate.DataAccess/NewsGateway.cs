using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Xml;

using log4net;

namespace PelteMex.LiveUpdate.DataAccess
{
	/// <summary>
	/// Gateway per la tabella delle news
	/// </summary>
	public class NewsGateway
	{
		private static readonly ILog logger = LogManager.GetLogger (typeof (NewsGateway));
		
		/// <summary>
		/// Keyed by id, so Save writes items in id order. Adding an id that is already present
		/// throws.
		/// </summary>
		private SortedDictionary<string /*id*/, News> latestNews;
		private string newsPath;
		private string resellerName;
		
		/// <summary>
		/// Costruttore
		/// </summary>
		/// <param name="newsPath">il percorso del file XML su cui fare i caricamenti e i salvataggi</param>
		public NewsGateway (string newsPath) : this (newsPath, "examplereseller")
		{
		}

		/// <summary>
		/// Costruttore
		/// </summary>
		/// <param name="newsPath">il percorso del file XML su cui fare i caricamenti e i salvataggi</param>
		public NewsGateway (string newsPath, string resellerName)
		{
			this.latestNews = new SortedDictionary<string /*id*/, News> ();
			this.newsPath = newsPath;
			this.resellerName = resellerName;
		}
		
		/// <summary>
		/// Inserisce una news nella tabella
		/// </summary>
		/// <param name="news">la news da inserire</param>
		/// <returns>il codice della news, null se l'inserimento non riesce</returns>
		public string AddNews (News news)
		{
			string id = news.Id;
			
			try {
				string connectionString = ConfigurationManager.ConnectionStrings["liveUpdateConnectionString"].ConnectionString;

				using (SqlConnection conn = new SqlConnection (connectionString)) {
					conn.Open ();
					
					using (SqlCommand cmd = new SqlCommand ("sp_CreareNews", conn)) {
						cmd.CommandType = CommandType.StoredProcedure;
						// The news id must parse as a GUID. A FormatException is caught and logged
						// like any database error, and no id is returned.
						cmd.Parameters.Add ("@IdNews", SqlDbType.UniqueIdentifier).Value = new Guid(news.Id);
						cmd.Parameters.Add ("@Title", SqlDbType.NVarChar).Value = news.Title;
						cmd.Parameters.Add ("@Description", SqlDbType.NText).Value = news.Description;
						cmd.Parameters.Add ("@Date", SqlDbType.DateTime).Value = news.Date;
						cmd.Parameters.Add ("@StartDate", SqlDbType.DateTime).Value = news.StartDate;
						cmd.Parameters.Add ("@EndDate", SqlDbType.DateTime).Value = news.EndDate;
						cmd.Parameters.Add ("@Publish", SqlDbType.Bit).Value = news.Publish;
						cmd.Parameters.Add ("@Reseller", SqlDbType.NVarChar).Value = this.resellerName;
						cmd.ExecuteNonQuery ();
					}
				}
			}
			catch (Exception ex) {
				logger.Error(ex);
				id = null;
			}
			
			return id;
		}

		/// <summary>
		/// Carica la news a partire dalla sua chiave primaria
		/// </summary>
		/// <param name="id">l'identificativo della news</param>
		/// <returns>la news, null se non trovata</returns>
		public News GetNewsById (string id)
		{
			News cn = null;
			
			try {
				string connectionString = ConfigurationManager.ConnectionStrings["liveUpdateConnectionString"].ConnectionString;
				
				using (SqlConnection conn = new SqlConnection (connectionString)) {
					// The join on the reseller's Username limits the lookup to this reseller's
					// news. The method returns null when the row is missing or on any error.
					using (SqlCommand cmd = new SqlCommand ("SELECT N.[Id], N.[Title], N.[Description], N.[Date], N.[StartDate], " +
						"N.[EndDate], N.[Publish] FROM News N INNER JOIN Rivenditori R ON N.IdRivenditore = R.IdRivenditore " +
						"WHERE [Id] = @Id AND R.[Username] = @Reseller")) {
						
						cmd.Parameters.Add ("@Id", SqlDbType.UniqueIdentifier).Value = new Guid(id);
						cmd.Parameters.Add ("@Reseller", SqlDbType.NVarChar).Value = this.resellerName;
						conn.Open ();
						cmd.Connection = conn;
						
						using (SqlDataReader reader = cmd.ExecuteReader (CommandBehavior.SingleRow)) {
							if (reader.Read ()) {
								cn = new News();
								cn.FromRow (reader);
							}
						}
					}
				}
			}
			catch (Exception ex) {
				logger.Error(ex);
			}
			
			return cn;
		}

		/// <summary>
		/// Cancellazione della news identificata dalla chiave id
		/// </summary>
		/// <param name="id">l'identificativo della news</param>
		public void DeleteNews (string id)
		{
			try {
				string connectionString = ConfigurationManager.ConnectionStrings["liveUpdateConnectionString"].ConnectionString;

				using (SqlConnection conn = new SqlConnection (connectionString)) {
					conn.Open ();
					// Deletes only if the news belongs to this reseller. A wrong id or reseller
					// deletes nothing and raises no error.
					using (SqlCommand cmd = new SqlCommand ("DELETE N FROM News N INNER JOIN Rivenditori R ON " +
						"N.IdRivenditore = R.IdRivenditore WHERE Id = @Id AND R.Username = @Reseller", conn)) {
						cmd.CommandType = CommandType.Text;
						cmd.Parameters.Add ("@Id", SqlDbType.UniqueIdentifier).Value = new Guid(id);
						cmd.Parameters.Add ("@Reseller", SqlDbType.NVarChar).Value = this.resellerName;
						cmd.ExecuteNonQuery ();
					}
				}
			}
			catch (Exception ex) {
				logger.Error(ex);
			}
		}
		
		/// <summary>
		/// Carica tutte le news della tabella
		/// </summary>
		public void Load ()
		{
			try {
				string connectionString = ConfigurationManager.ConnectionStrings["liveUpdateConnectionString"].ConnectionString;
				
				using (SqlConnection conn = new SqlConnection (connectionString)) {
					using (SqlCommand cmd = new SqlCommand ("SELECT [Id], [Title], [Description], [Date], [StartDate], " +
						"[EndDate], [Publish] FROM News N INNER JOIN Rivenditori R ON N.IdRivenditore = R.IdRivenditore " +
					    "WHERE R.[Username] = @Reseller")) {
					    
					    cmd.Parameters.Add ("@Reseller", SqlDbType.NVarChar).Value = this.resellerName;
						conn.Open ();
						cmd.Connection = conn;
						// The list is cleared before reading. An error partway through leaves a
						// partial list, and that error is only logged.
						latestNews.Clear ();
						
						using (SqlDataReader reader = cmd.ExecuteReader ()) {
							while (reader.Read ()) {
								News n = new News ();
								n.FromRow (reader);
								// A duplicate id throws here, which ends the load early.
								latestNews.Add (n.Id, n);
							}
						}
					}
				}
			}
			catch (Exception ex) {
				logger.Error(ex);
			}
		}

		/// <summary>
		/// Carica tutte le notizie
		/// </summary>
		/// <param name="resellerName">il rivenditore delle notizie</param>
		public DataSet GetDataSource (string resellerName)
		{
			// Unlike the other methods there is no catch here, so connection and query errors
			// reach the caller. The reseller comes from the parameter, not from the field.
			DataSet ds = new DataSet();
			
			string connectionString = ConfigurationManager.ConnectionStrings["liveUpdateConnectionString"].ConnectionString;

			using (SqlConnection conn = new SqlConnection (connectionString)) 
			{
				conn.Open ();
				
				string sql = "SELECT N.[Id], N.[Title], N.[Description], N.[Date], N.[StartDate], N.[EndDate], N.[Publish]\r\n" +
					"FROM [News] N INNER JOIN [Rivenditori] R ON N.[IdRivenditore] = R.[IdRivenditore] \r\n" +
					"WHERE R.[Username] = @Reseller ORDER BY N.[Date] DESC, N.[StartDate] DESC, N.[EndDate] DESC";
				
				using (SqlCommand cmd = new SqlCommand (sql, conn)) {
					cmd.CommandType = CommandType.Text;
					cmd.Parameters.Add ("@Reseller", SqlDbType.NVarChar).Value = resellerName;
					SqlDataAdapter da = new SqlDataAdapter (cmd);
					da.Fill (ds);
				}
			}
			
			return ds;
		}

		/// <summary>
		/// Invia la lista delle news pubblicate e in corso al TextWriter in argomento
		/// </summary>
		/// <param name="vatCode">la partita IVA del cliente</param>
		/// <param name="writer">il TextWriter a cui inviare i dati</param>
		public void SendLatestNews (string vatCode, TextWriter writer)
		{
			XmlDocument doc = new XmlDocument ();
			XmlDeclaration decl = doc.CreateXmlDeclaration ("1.0", "utf-8", null);
			XmlElement root = doc.CreateElement ("latestNews");
			
			try {
				string connectionString = ConfigurationManager.ConnectionStrings["liveUpdateConnectionString"].ConnectionString;
				
				using (SqlConnection conn = new SqlConnection (connectionString)) {
					// Selects the published news of the reseller that owns the customer with this
					// VAT code. The window is strictly between StartDate and EndDate, measured by
					// the database server's clock.
					using (SqlCommand cmd = new SqlCommand ("SELECT [Id], [Title], [Description], [Date], [StartDate], " +
						"[EndDate], [Publish] FROM News N INNER JOIN Rivenditori R ON N.IdRivenditore = R.IdRivenditore " +
						"INNER JOIN Clienti C ON C.IdRivenditore = R.IdRivenditore WHERE C.[PartitaIVA] = @PartitaIVA AND " +
						"N.[Publish] = 1 AND CURRENT_TIMESTAMP > N.[StartDate] AND CURRENT_TIMESTAMP < N.[EndDate]")) {
						
						cmd.Parameters.Add ("@PartitaIVA", SqlDbType.NVarChar).Value = vatCode;
				        conn.Open ();
				        cmd.Connection = conn;
				        
				        using (SqlDataReader reader = cmd.ExecuteReader ()) {
				            while (reader.Read ()) {
				                News n = new News ();
				                n.FromRow (reader);
				                // Sends only the short form, without the extended attributes.
				                XmlNode xmlN = n.ToXml (doc, false);
								root.AppendChild (xmlN);
				            }
				        }
					}
				}
				
				// The declaration and root are attached only after the query succeeds. On an error
				// nothing is written to the writer.
				doc.AppendChild (decl);
				doc.AppendChild (root);
				writer.Write (doc.OuterXml);
			}
			catch (Exception ex) {
				logger.Error(ex);
			}
		}

		/// <summary>
		/// Salva le news
		/// </summary>
		public void Save ()
		{
			try {
				XmlDocument doc = new XmlDocument ();
				XmlDeclaration decl = doc.CreateXmlDeclaration ("1.0", "utf-8", null);
				XmlElement root = doc.CreateElement ("latestNews");
				
				News n;
				XmlNode xmlN;
				foreach (KeyValuePair<string, News> pair in latestNews) {
					n = pair.Value;
					// Extended attributes are included so the saved file holds every field that
					// FromXml reads back.
					xmlN = n.ToXml (doc, true);
					root.AppendChild (xmlN);
				}
				
				doc.AppendChild (decl);
				doc.AppendChild (root);
				// Overwrites the file at newsPath.
				doc.Save (newsPath);
			}
			catch (Exception ex) {
				logger.Error(ex);
			}
		}

		/// <summary>
		/// Popola la lista delle news a partire da un XmlDocument
		/// </summary>
		/// <param name="doc">il documento Xml</param>
		private void ImportXml (XmlDocument doc)
		{
			// prendo l'elemento Root
			XmlElement root = doc.DocumentElement;
			
			// e applico le query
			XmlNodeList newsData = root.SelectNodes ("/latestNews/news");
			
			// Replaces the whole list. A duplicate id throws partway through and leaves a partial
			// list.
			this.latestNews.Clear ();
			foreach (XmlNode node in newsData) {
				News news = new News ();
				news.FromXml (node);
				this.latestNews.Add (news.Id, news);
			}
		}
	}
}
