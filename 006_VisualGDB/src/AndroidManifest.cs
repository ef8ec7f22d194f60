/*
 * Loads an Android manifest XML document and answers questions about it: package name, minimum SDK
 * level, permissions, activities and the best launcher activity, plus a writable debuggable flag.
 * The constructors look up the manifest root node and the application node once, and every
 * property queries those cached nodes. Most getters swallow errors and fall back to false, 0, an
 * empty list or null. Save writes the document back to the path it was loaded from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Xml;

class AndroidManifest {
	private const string ManifestMainAction = "android.intent.action.MAIN";
	private const string ManifestLauncherCategory = "android.intent.category.LAUNCHER";
	private XmlDocument m_xml;
	private XmlNode m_node_manifest;
	/// <summary>
	/// May be null only when the constructor was told to allow a missing application node.
	/// </summary>
	private XmlNode m_node_application;
	private string m_path;

	public string PackageName {
		get { return m_node_manifest.Attributes["package"].Value; }
	}

	/// <summary>
	/// Reads false when there is no application node, no attribute, or any value other than a
	/// case-insensitive "true".
	/// </summary>
	public bool IsDebuggable {
		get {
			try {
				if (m_node_application == null)
					// -- Can't determine value, assume that the applicaiton is /not/ debuggable
					return false;
				
				string v = m_node_application.Attributes["android:debuggable"]?.Value?.ToString()?.ToLower();
				return v == "true";
			} catch {
				// Assume we don't have the debuggable flag
				return false;
			}
		}
		set {
			if (m_node_application == null)
				throw new Exception("Android manifest does not have an application node");
			XmlAttribute xdebuggable = m_node_application.Attributes["android:debuggable"];
			if (xdebuggable == null)
				xdebuggable = m_node_application.Attributes.Append(m_xml.CreateAttribute("debuggable", "http://schemas.android.com/apk/res/android"));
			xdebuggable.Value = (value) ? "true" : "false";
		}
	}

	/// <summary>
	/// Returns 0 when uses-sdk or its minSdkVersion attribute is absent or the value does not parse
	/// as an integer.
	/// </summary>
	public int MinSdkVersion {
		get {
			try {
				var node = m_node_manifest.SelectSingleNode("uses-sdk");
				if (node == null)
					return 0;
				var attr = node.Attributes["android:minSdkVersion"];
				if (attr == null)
					return 0;
				return int.Parse(attr.Value);
			} catch {
				return 0;
			}
		}
	}

	/// <summary>
	/// Collects activity names in document order and skips unnamed ones. A failure returns whatever
	/// was gathered so far, possibly an empty list.
	/// </summary>
	public List<string> ActivityNames {
		get {
			List<string> launchableActivities = new List<string>();
			try {
				var activityNodes = m_node_application.SelectNodes("activity");
				foreach (XmlNode nodeActivity in activityNodes) {
					try {
						string name = nodeActivity.Attributes["android:name"]?.Value;
						if (name != null)
							launchableActivities.Add(name);
					} catch { }
				}
			} catch { }
			return launchableActivities;
		}
	}

	public bool HasPermission(string permission) {
		var list_nodes = m_node_manifest.SelectNodes("uses-permission");
		foreach (XmlNode node in list_nodes) {
			string name = node.Attributes["android:name"]?.Value;
			// Permission names match case-insensitively under the invariant culture.
			if (StringComparer.InvariantCultureIgnoreCase.Compare(name, permission) == 0)
				return true;
		}
		return false;
	}

	public string LauncherActivity {
		get {
			try {
				string name_best = null;
				XmlNodeList list_nods_activities = m_node_application.SelectNodes("activity");
				foreach (XmlNode node_activity in list_nods_activities) {
					string name = node_activity.Attributes["android:name"]?.Value;
					if (name != null) {
						bool has_action_main = false;
						bool has_category_launcher = false;
						var list_nodes_filteres = node_activity.SelectNodes("intent-filter");
						foreach (XmlNode node_filter in list_nodes_filteres) {
							var list_nodes_actions = node_filter.SelectNodes("action");
							foreach (XmlNode node in list_nodes_actions) {
								string action = node.Attributes["android:name"]?.Value;
								if (action == ManifestMainAction)
									has_action_main = true;
							}
							var list_nodes_catagoris = node_filter.SelectNodes("category");
							foreach (XmlNode node in list_nodes_catagoris) {
								string catagori = node.Attributes["android:name"]?.Value;
								if (catagori == ManifestLauncherCategory)
									has_category_launcher = true;
							}
						}
						// An activity with both the MAIN action and the LAUNCHER category wins and
						// ends the scan. A MAIN-only activity replaces any earlier pick, and any
						// other activity is kept only if nothing was picked yet. With A (no
						// filter), B (MAIN) and C (MAIN plus LAUNCHER), the pick goes A, then B,
						// then C.
						if (has_action_main && has_category_launcher) {
							// We found the best possible match, return that
							name_best = name;
							break;
						} else if (has_action_main) {
							// A second best option - if this is not the startup activity
							name_best = name;
						} else if (name_best == null)
							// We at least found *something*
							name_best = name;
					}
				}

				return name_best;
			} catch {
				// -- Fallback method - use the first activity in the list (better than nothing)
				var activities = this.ActivityNames;
				if (activities != null && activities.Count > 0)
					return activities[0];
				return null;
			}
		}
	}

	public AndroidManifest(string path_xml_file, bool allow_application_node_to_be_missing = false)
		: this(Load(path_xml_file), allow_application_node_to_be_missing) {
		// Set after the document constructor runs, so Save can write back to the same file.
		m_path = path_xml_file;
	}

	public AndroidManifest(XmlDocument xml, bool allow_application_node_to_be_missing = false) {
		m_xml = xml;
		m_node_manifest = m_xml.SelectSingleNode("manifest");
		if (m_node_manifest == null)
			throw new Exception("Manifest file has no 'manifest' node");

		m_node_application = m_node_manifest.SelectSingleNode("application");
		if (m_node_application == null && !allow_application_node_to_be_missing)
			throw new Exception("Manifest file has no 'application' node");
	}
	private static XmlDocument Load(string path_xml_file) {
		XmlDocument xml = new XmlDocument();
		// With no resolver, loading does not fetch external DTDs or entities that the file
		// references.
		xml.XmlResolver = null;
		xml.Load(path_xml_file);
		return xml;
	}

	public void Save() {
		// The false argument overwrites the file rather than appending to it.
		using (StreamWriter tw = new StreamWriter(m_path, false))
			m_xml.Save(tw);
	}
}
