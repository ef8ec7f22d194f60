/*
 * Keeps named aliases for remote hosts in a file-backed cache and exports them as an MSBuild props
 * file. The cache base loads the XML file through Store, which rebuilds the alias dictionary, and
 * saves through Produce, which snapshots it. The dictionary is touched under syncRoot, and each
 * edit calls IncrementVersion. Readers call Refresh first, and Save writes the XML and then
 * rebuilds the props file from the current aliases.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using VisualGDBExtensibility;
using BSPEngine;
using ZalmeZa.Commands;

public class ConnectionAliasStore : FileBackedCache<ConnectionAliasStore.AliasRecord[]>
{
	public const string PropsFileName = "FindRemoteHost.props";

	Dictionary<string, AliasRecord> mAliases = new Dictionary<string, AliasRecord>();


	public ConnectionAliasStore() : base(@"SSHConnections\ConnectionAliases.xml", false, true) { }

	protected override void Store(AliasRecord[] list)
	{
		// The loaded list replaces the whole dictionary: a null list leaves it empty, and a
		// repeated alias name keeps the last record.
		mAliases.Clear();
		if (list != null)
			foreach (var r in list)
				mAliases[r.AliasName] = r;
	}

	protected override AliasRecord[] Produce()
	{
		return CollectionUtilities.ToArray<AliasRecord>(mAliases.Values);
	}

	public RemoteHostSettings GetTarget(string alias)
	{
		Refresh();
		lock (syncRoot)
		{
			AliasRecord conn;
			// An unknown alias gives null rather than an exception.
			if (!mAliases.TryGetValue(alias, out conn))
				return null;
			return conn.Target;
		}
	}

	public void RemoveAlias(string alias)
	{
		lock (syncRoot)
			mAliases.Remove(alias);
		IncrementVersion();
	}

	public AliasRecord AddAlias(string alias, RemoteHostSettings target)
	{
		AliasRecord newconn;
		lock (syncRoot)
			mAliases[alias] = newconn = new AliasRecord() { AliasName = alias, Target = target };
		IncrementVersion();
		return newconn;
	}

	public void SaveAlias(AliasRecord connada, bool regenerateSharedFile)
	{
		lock (syncRoot)
			mAliases[connada.AliasName] = connada;

		IncrementVersion();

		// Without this flag the change stays in memory with a bumped version, and nothing is
		// written here.
		if (regenerateSharedFile)
			Save();
	}

	public AliasRecord[] GetAliases()
	{
		Refresh();
		lock (syncRoot)
			return CollectionUtilities.ToArray<AliasRecord>(mAliases.Values);
	}

	public override void Save()
	{
		base.Save();
		WritePropsFile();
	}
	public void WritePropsFile()
	{
		IndentedXmlWriter xml = new IndentedXmlWriter();

		xml.Write("<Project ToolsVersion=\"4.0\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">");

		xml.IncreaseIndent();
		// Each alias becomes a RemoteBuildHost property that applies only while the property reads
		// "alias:<name>". For example, alias "board" turns 'alias:board' into the identity string
		// of its target.
		xml.Write("<PropertyGroup Condition=\"'$(RemoteBuildHost)' != ''\">");
		xml.IncreaseIndent();
		foreach (ConnectionAliasStore.AliasRecord itm in GetAliases())
		{
			// Aliases whose target or host name is null are skipped.
			if (itm.Target?.HostName != null)
				xml.Write(string.Format("<RemoteBuildHost Condition=\"'$(RemoteBuildHost)' == 'alias:{0}'\">{1}</RemoteBuildHost>", itm.AliasName, HostFormatter.GetIdentity(itm.Target)));
		}
		xml.DecreaseIndent();
		xml.Write("</PropertyGroup>");
		xml.DecreaseIndent();
		xml.Write("</Project>");

		LocalAppDataExtensions.SaveToLocalAppData(xml, PropsFileName);
	}


	public struct AliasRecord
	{
		public string AliasName;
		public RemoteHostSettings Target;
		public bool IsShared;
	}
}
