/*
 * Removes a commerce site named on the command line. Main reads the site= argument and builds a
 * Site, whose Delete runs the removal steps in a fixed order. Global configuration entries whose
 * names hold the site name as a word are deleted first, then every component in the site's own
 * configuration, then the site entry itself. Last, for each stored connection string, sessions on
 * that database are killed through master and the database is dropped. Each step catches and
 * prints its own errors, so a failure in one step still lets the later steps run.
 */
namespace VELSAVO.Utilities.CommerceServer.RemoveSite
{
	using System;
	using System.Data;
	using System.Data.SqlClient;
	using System.Collections;
	using System.Text.RegularExpressions;

	internal partial class Site
	{
		private string site = null;
		/// <summary>
		/// Connection strings for the site's databases. The list starts empty, DropDatabases walks
		/// it in order, and an empty list means nothing is dropped.
		/// </summary>
		private ArrayList connStrings = null;

		public Site(string sitename)
		{
			site = sitename;
			connStrings = new ArrayList();
		}

		/// <summary>
		/// GetConnectionStrings runs first so connStrings is set before DropDatabases reads it.
		/// Databases are dropped last, after the configuration resources and the site entry are
		/// removed.
		/// </summary>
		public void Delete()
		{
			try
			{
				this.GetConnectionStrings();
				this.DeleteGlobalResources();
				this.DeleteLocalResources();
				this.DeleteSite();
				this.DropDatabases();
			}
			catch (Exception e)
			{
				Console.WriteLine("The following error occurred when trying to delete the Commerce Server site: " + e.Message);
			}
		}

		private void DropDatabases()
		{	    
			SqlConnection conn = null;
			SqlCommand cmd = null;
			int i = 0;
			string datasource = null;
			string catalog = null;
			
			for (i=0; i < connStrings.Count; i++)
			{
				datasource = null;
				catalog = null;

				datasource = ParseConnectionString((string) connStrings[i], "Data Source");
				catalog = ParseConnectionString((string) connStrings[i], "Initial Catalog");

				// Sessions on the catalog are killed first, because DROP DATABASE fails while
				// other connections are using the database.
				this.DeleteActiveConnections(datasource, catalog);

				try
				{
					// Connects to master, because a database cannot be dropped while the session
					// is connected to it.
					conn = new SqlConnection("Data Source="+datasource+";Initial Catalog=master;Integrated Security=SSPI");
					conn.Open();
					// Brackets quote the name and any ']' inside it is doubled, so a catalog "a]b"
					// becomes [a]]b].
					cmd = new SqlCommand("DROP DATABASE [" + (catalog ?? "").Replace("]", "]]") + "]", conn);
					cmd.ExecuteReader();
					conn.Close();
					Console.WriteLine("\nDeleted the database " + catalog + ".");
				}
				catch(Exception e)
				{
					// A failure is printed and the loop moves on to the next connection string.
					Console.WriteLine(e.Message);
				}
				finally
				{
					if (conn != null)
						conn.Close();
				}
			}
		}

		private void DeleteActiveConnections(String datasource, string catalog)
		{
			SqlConnection conn = null;
			SqlCommand cmd = null;
			SqlDataReader r = null;
			SqlConnection conn2 = null;

			try
			{
				conn = new SqlConnection("Data Source="+datasource+";Initial Catalog=master;Integrated Security=SSPI");
				// A second connection issues the kills because the first one is still busy
				// streaming the sp_who results.
				conn2 = new SqlConnection("Data Source="+datasource+";Initial Catalog=master;Integrated Security=SSPI");
				conn.Open();
				conn2.Open();
				cmd = new SqlCommand("sp_who", conn);
				cmd.CommandType = CommandType.StoredProcedure;
				r = cmd.ExecuteReader();

				while (r.Read())
				{
					if (r["dbname"] != System.DBNull.Value)
					{
						// Names are compared without regard to case. If catalog is null, ToLower
						// throws, and the outer catch prints the message.
						if (catalog.ToLower() == r["dbname"].ToString().ToLower())
						{
							try
							{
								// Each spid whose dbname matches is killed. A failure on one is
								// ignored, so the remaining sessions are still tried.
								cmd = new SqlCommand("kill " + r["spid"] , conn2);
								SqlDataReader r2 = cmd.ExecuteReader();
								r2.Close();
							}
							catch
							{
								//empty catch block so active connections are deleted
							}
						}
					}
				}

				r.Close();
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}
			finally
			{
				if (conn != null)
					conn.Close();
				if (conn2 != null)
					conn2.Close();
			}
		}

		private void DeleteGlobalResources()
		{
			try
			{
				Console.WriteLine("\nDeleting the site's global resources...");
				Microsoft.CommerceServer.Interop.Configuration.GlobalConfigClass gconfig = new Microsoft.CommerceServer.Interop.Configuration.GlobalConfigClass();
				gconfig.Initialize("");
				ADODB.Fields fields = gconfig.Fields;
				ADODB.Field field = null;

				int i = 0;

				for (i=0; i < fields.Count; i++)
				{
					field = fields[i];

					// Only global fields whose name holds the site name as a whole part, with no
					// letter or digit beside it and ignoring case, are deleted. For site "shop",
					// "shop_Catalog" and "Catalog-SHOP" match, but "myshop_x" does not.
					if (Regex.IsMatch(field.Name, @"(?<![\p{L}\p{N}])" + Regex.Escape(site) + @"(?![\p{L}\p{N}])", RegexOptions.IgnoreCase))
					{
						try
						{
							gconfig.DeleteServiceConfig(field.Name);
							Console.WriteLine("Deleted the global resource " + field.Name);
						}
						catch
						{
							// empty catch so the other fields are processed
						}
					}
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("Unable to delete global resources: " + e.Message);
			}
		}

		private void DeleteLocalResources()
		{
			try
			{
				Console.WriteLine("\nDeleting the site's local resources...\n");
				Microsoft.CommerceServer.Interop.Configuration.SiteConfig siteConfig = new Microsoft.CommerceServer.Interop.Configuration.SiteConfigClass();
				// Unlike the global pass, every component in this site's configuration is deleted
				// without any name filter.
				siteConfig.Initialize(site);
				ADODB.Fields fields = siteConfig.Fields;
				ADODB.Field field = null;

				int i = 0;

				for (i=0; i < fields.Count; i++)
				{
					field = fields[i];

					try
					{
						siteConfig.DeleteComponentConfig(field.Name);
						Console.WriteLine("Deleted resource " + field.Name);
					}
					catch
					{
						// empty catch so the other fields are processed
					}
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("Unable to delete local resources: " + e.Message);
			}
		}

		private void DeleteSite()
		{
			try
			{
				Console.WriteLine("Deleting the site...");
				Microsoft.CommerceServer.Interop.Configuration.GlobalConfigClass gconfig = new Microsoft.CommerceServer.Interop.Configuration.GlobalConfigClass();
				gconfig.Initialize("");
				gconfig.DeleteSiteConfig(site);
				Console.WriteLine("Deleted the site.");

			}
			catch (Exception e)
			{
				Console.WriteLine("Unable to delete the site: " + e.Message);
			}
		}

		/// <summary>
		/// Returns the first semicolon-separated part that contains field anywhere, with "field="
		/// and double quotes removed, or null if no part matches. For "Data Source=srv;Initial
		/// Catalog=db" and "Initial Catalog" it returns "db".
		/// </summary>
		private string ParseConnectionString(string connStr, string field)
		{
			int i = 0;
			string[] arrStr = connStr.Split(';');

			for (i=0; i < arrStr.Length; i++)
			{
				if (arrStr[i].IndexOf(field) >= 0)
				{
					return arrStr[i].Replace(field+"=", "").Replace("\"", "");
				}
			}

			return null;
		}

		[STAThread]
		static void Main(string[] args)
		{
			try
			{
				string site = null;

				int i = 0;

				for (i=0; i < args.Length; i++)
				{
					// Any argument containing "site" is taken, and if several do, the last one
					// wins. For example, "site=Shop" yields "Shop".
					if (args[i].IndexOf("site") >= 0)
					{
						site = args[i].Replace("site=", "");
					}
				}

				// Without a site name, or with an empty one, the message and the usage line are
				// printed and nothing is deleted.
				if (String.IsNullOrEmpty(site))
					throw new ApplicationException("No site name was provided.");

				Site rem = new Site(site);
				rem.Delete();
			}
			catch (Exception e)
			{
				System.Console.WriteLine(e.Message);
				System.Console.WriteLine("Usage: Uninstall.exe site=<sitename>");
			}
		}

	}	

}
