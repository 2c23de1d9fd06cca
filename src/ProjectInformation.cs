/*
 * Reads a project file, an XML document, into a ProjectLoader: the ordered list of source paths
 * loaded into a SourceUnit, a four-part version with further version properties, an icon path and
 * the kind of program to build. LoadProject is the only code shown that fills it. It returns null
 * for unreadable XML or a wrong root element. It reads the version, resource and execution
 * elements only when a list element is present.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.IO;
using Produire.Parser;

namespace Produire
{
	/// <summary>
	/// 実行開始のときの動作。
	/// </summary>
	public enum RuntimeKind
	{
		/// <summary>
		/// アプリケーション。
		/// </summary>
		Executable,
		/// <summary>
		/// コンソールアプリケーション。
		/// </summary>
		Console,
		/// <summary>
		/// ライブラリ。
		/// </summary>
		Library,
		/// <summary>
		/// コンパイルした実行ファイル。
		/// </summary>
		CompliedExecutable,
		/// <summary>
		/// コンパイルしたコンソールアプリケーション。
		/// </summary>
		CompliedConsole,
		/// <summary>
		/// コンパイルしたライブラリ。
		/// </summary>
		CompliedLibrary
	}

	/// <summary>
	/// プロジェクトに関する情報クラスです。
	/// </summary>
	class ProjectLoader
	{
		/// <summary>
		/// Names of elements and attributes in the project XML; they are matched exactly, with
		/// case.
		/// </summary>
		private const string root = "プロジェクト";
		private const string listElement = "一覧";
		private const string versionElement = "バージョン";
		private const string resourceElement = "リソース";
		private const string executionElement = "実行開始";

		private const string pathAttr = "パス";
		private const string modeAttr = "モード";
		private const string typeAttr = "形式";
		private const string valueAttr = "値";
		private const string locationAttr = "位置";
		private const string itemElement = "項目";
		private const string nameAttr = "名前";
		private const string beginAttr = "開始";
		private const string openAttr = "開く";

		/// <summary>
		/// プロジェクトを構成するファイルのコレクションです。
		/// </summary>
		internal SourceUnit Sources;

		/// <summary>
		/// プロジェクトのバージョンです。
		/// </summary>
		internal int[] Version = new int[4];

		/// <summary>
		/// バージョン番号以外のバージョン情報を表す値のつまったコレクションです。
		/// </summary>
		internal readonly Dictionary<string, string> Properties;

		/// <summary>
		/// アイコン。
		/// </summary>
		internal string IconPath;

		/// <summary>
		/// Stays at its default, Executable, when the project has no execution element or that
		/// element has no type attribute.
		/// </summary>
		internal RuntimeKind Kind;

		internal ProjectLoader()
		{
			this.Version[0] = 1;
			this.Properties = new Dictionary<string, string>();
		}

		internal static ProjectLoader LoadProject(string file)
		{
			string dir = Path.GetDirectoryName(file);
			XmlDocument doc = new XmlDocument();
			// With no resolver, external DTDs and entities referenced by the file are not fetched.
			doc.XmlResolver = null;
			try {
				doc.Load(file);
			} catch (Exception) {
				return null;
			}
			// A document whose root is not the project element is not treated as a project.
			if (doc.DocumentElement.Name != root) {
				return null;
			}

			ProjectLoader pi = new ProjectLoader();
			SourceUnit source = null;
			XmlElement listNode = doc.DocumentElement[listElement];
			if (listNode != null) {
				List<string> list = new List<string>();
				foreach (XmlNode item in listNode.ChildNodes) {
					if (item.Name != itemElement) {
						continue;
					}
					XmlAttribute loc = item.Attributes[locationAttr];
					if (loc == null) {
						continue;
					}
					string value = loc.Value;
					// Paths are joined to the project's directory unless the second character is a
					// colon, as in a drive-letter path, and an empty value is left as it is; with
					// dir C:\p, "src\a.rdr" becomes C:\p\src\a.rdr.
					if (value.Length != 0 && (value.Length == 1 || value.Substring(1, 1) != ":")) {
						value = Path.Combine(dir, value);
					}
					XmlAttribute begin = item.Attributes[beginAttr];
					// An item marked as the start file goes to the front; if several are marked,
					// the last one marked ends up first, and unmarked items keep file order.
					if (begin != null && begin.Value == "○") {
						list.Insert(0, value);
					} else {
						list.Add(value);
					}
				}

				ScriptParser parser = new ScriptParser(true);
				parser.IsRtfNewLine = false;
				source = SourceUnit.Load(list.ToArray(), parser);

				// バージョン
				XmlElement verNode = doc.DocumentElement[versionElement];
				if (verNode != null) {
					XmlAttribute v = verNode.Attributes[valueAttr];
					if (v != null) {
						string[] value = v.Value.Split('.');
						// Missing parts are read as 0.
						Array.Resize(ref value, 4);
						pi.Version = new int[4];
						int.TryParse(value[0], out pi.Version[0]);
						int.TryParse(value[1], out pi.Version[1]);
						int.TryParse(value[2], out pi.Version[2]);
						int.TryParse(value[3], out pi.Version[3]);
					}
					foreach (XmlNode item in verNode.ChildNodes) {
						if (item.Name != itemElement) {
							continue;
						}
						XmlAttribute name = item.Attributes[nameAttr];
						XmlAttribute value = item.Attributes[valueAttr];
						if (name == null || value == null) {
							continue;
						}
						// When a name appears more than once, the last value is kept.
						pi.Properties[name.Value] = value.Value;
					}
				}

				// リソース
				XmlElement resNode = doc.DocumentElement[resourceElement];
				if (resNode != null) {
					foreach (XmlNode item in resNode.ChildNodes) {
						if (item.Name != itemElement) {
							continue;
						}
						XmlAttribute name = item.Attributes[nameAttr];
						XmlAttribute value = item.Attributes[valueAttr];
						if (name == null || value == null) {
							continue;
						}
						switch (name.Value) {
							// Only the icon resource is recognized, and its path is stored as
							// written, without joining it to the project directory.
							case "アイコン":
								pi.IconPath = value.Value;
								break;
						}
					}
				}

				// 実行開始
				XmlElement exeNode = doc.DocumentElement[executionElement];
				if (exeNode != null) {
					XmlAttribute type = exeNode.Attributes[typeAttr];
					if (type != null) {
						// The type attribute must hold a RuntimeKind member name with exact case
						// for Enum.Parse to accept it.
						pi.Kind = (RuntimeKind)Enum.Parse(typeof(RuntimeKind), type.Value);
					}
				}
			}

			// Stays null when the project has no list element, which Program treats the same as a
			// missing project.
			pi.Sources = source;

			return pi;
		}
	}
}
