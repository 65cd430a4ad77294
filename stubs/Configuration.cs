/*
 * Stand-in for Commerce Server's configuration objects (COM interop) and ADODB's Fields, which no
 * package serves. A folder named by COMMERCE_CONFIG stands for the Administration database:
 * global/<resource> is a global resource, sites/<site>/<resource> one of a site's resources, and
 * each line name=value of a resource's file is one of its properties.
 */
namespace Microsoft.CommerceServer.Interop.Configuration
{
	using System;
	using System.IO;

	public class GlobalConfigClass
	{
		public ADODB.Fields Fields { get; private set; }

		public void Initialize(string reserved)
		{
			Fields = ADODB.Fields.Load(Folder("global"));
		}

		public void DeleteServiceConfig(string name)
		{
			File.Delete(Path.Combine(Folder("global"), name));
		}

		public void DeleteSiteConfig(string site)
		{
			Directory.Delete(SiteFolder(site), true);
		}

		internal static string Folder(string name)
		{
			return Path.Combine(Environment.GetEnvironmentVariable("COMMERCE_CONFIG") ?? "", name);
		}

		/// <summary>The site's folder, found among the configured sites; an unknown site throws.</summary>
		internal static string SiteFolder(string site)
		{
			foreach (string dir in Directory.GetDirectories(Folder("sites")))
				if (Path.GetFileName(dir) == site)
					return dir;
			throw new ArgumentException("The site " + site + " does not exist.");
		}
	}

	public interface SiteConfig
	{
		ADODB.Fields Fields { get; }
		void Initialize(string site);
		void DeleteComponentConfig(string name);
	}

	public class SiteConfigClass : SiteConfig
	{
		private string folder;

		public ADODB.Fields Fields { get; private set; }

		public void Initialize(string site)
		{
			folder = GlobalConfigClass.SiteFolder(site);
			Fields = ADODB.Fields.Load(folder);
		}

		public void DeleteComponentConfig(string name)
		{
			File.Delete(Path.Combine(folder, name));
		}
	}
}

namespace ADODB
{
	using System.Collections.Generic;
	using System.IO;

	public class Field
	{
		public string Name { get; set; }
		public object Value { get; set; }
	}

	public class Recordset
	{
		public Fields Fields { get; set; }
	}

	public class Fields
	{
		private List<Field> list = new List<Field>();

		public int Count { get { return list.Count; } }

		public Field this[int index] { get { return list[index]; } }

		/// <summary>One field for each file in the folder, its value a recordset of the file's lines.</summary>
		internal static Fields Load(string folder)
		{
			Fields resources = new Fields();
			foreach (string file in Directory.GetFiles(folder))
			{
				Fields props = new Fields();
				foreach (string line in File.ReadAllLines(file))
					if (line.IndexOf('=') > 0)
						props.list.Add(new Field { Name = line.Substring(0, line.IndexOf('=')), Value = line.Substring(line.IndexOf('=') + 1) });
				resources.list.Add(new Field { Name = Path.GetFileName(file), Value = new Recordset { Fields = props } });
			}
			return resources;
		}
	}
}
