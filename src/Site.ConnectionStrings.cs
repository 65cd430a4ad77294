namespace VELSAVO.Utilities.CommerceServer.RemoveSite
{
	using System;

	internal partial class Site
	{
		/// <summary>
		/// Reads the site's configuration before anything is deleted. Every property of a resource
		/// whose name starts with "connstr_db" holds a connection string; each distinct one is added
		/// to connStrings once, because resources often share a database.
		/// </summary>
		private void GetConnectionStrings()
		{
			try
			{
				Microsoft.CommerceServer.Interop.Configuration.SiteConfigClass siteConfig = new Microsoft.CommerceServer.Interop.Configuration.SiteConfigClass();
				siteConfig.Initialize(site);
				ADODB.Fields fields = siteConfig.Fields;
				ADODB.Fields props = null;
				ADODB.Field field = null;

				int i = 0;
				int j = 0;

				for (i=0; i < fields.Count; i++)
				{
					// A resource's value is a recordset whose fields are its properties.
					props = ((ADODB.Recordset) fields[i].Value).Fields;

					for (j=0; j < props.Count; j++)
					{
						field = props[j];

						if (field.Name.StartsWith("connstr_db") && !connStrings.Contains(field.Value))
							connStrings.Add(field.Value);
					}
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("Unable to read the site's connection strings: " + e.Message);
			}
		}
	}
}
