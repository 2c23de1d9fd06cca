// スクリプトエンジン ライブラリの代わり (stand-in) です。本物のエンジンは手に入らないため、
// コンパイラが呼び出すメンバーだけを持ち、言語は「「文字列」を表示する」の一文だけを扱います。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace Produire
{
	/// <summary>
	/// スクリプトエンジンの情報です。
	/// </summary>
	static class ScriptEngine
	{
		/// <summary>
		/// エンジンのバージョンです。
		/// </summary>
		internal const string Version = "0.1 (stand-in)";
	}

	/// <summary>
	/// 読み込んだプロデルファイルです。
	/// </summary>
	class ProduireFile
	{
		/// <summary>
		/// ファイルのパスです。
		/// </summary>
		internal string Path;

		/// <summary>
		/// ファイルの内容です。
		/// </summary>
		internal string Text;

		/// <summary>
		/// プロデルファイルをUTF-8で読み込みます。
		/// </summary>
		internal static ProduireFile Load(string file)
		{
			return new ProduireFile { Path = file, Text = File.ReadAllText(file, Encoding.UTF8) };
		}
	}

	/// <summary>
	/// プロジェクトを構成するファイルの集まりです。
	/// </summary>
	class SourceUnit
	{
		/// <summary>
		/// 集まりの中の一つのファイルです。
		/// </summary>
		internal class Item
		{
			internal ProduireFile ProduireFile;
		}

		/// <summary>
		/// 指定した順に並んだファイルです。
		/// </summary>
		internal List<Item> List = new List<Item>();

		/// <summary>
		/// 指定したファイルを指定した順に読み込みます。
		/// </summary>
		internal static SourceUnit Load(string[] files, Parser.ScriptParser parser)
		{
			SourceUnit unit = new SourceUnit();
			foreach (string file in files) {
				unit.List.Add(new Item { ProduireFile = ProduireFile.Load(file) });
			}
			return unit;
		}
	}

	namespace Parser
	{
		/// <summary>
		/// 解析の設定を持つパーサーです。この代わりの読み取りは設定によりません。
		/// </summary>
		class ScriptParser
		{
			internal bool Option;

			/// <summary>
			/// 改行をRTFの改行として扱うかどうかです。
			/// </summary>
			internal bool IsRtfNewLine;

			internal ScriptParser(bool option)
			{
				this.Option = option;
			}
		}
	}

	namespace Debugger
	{
		/// <summary>
		/// ソースの中の位置です。
		/// </summary>
		class CodeRange
		{
			internal string File;
			internal int Line;

			public override string ToString()
			{
				return System.IO.Path.GetFileName(File) + "(" + Line + ")";
			}
		}
	}

	namespace Compiler
	{
		/// <summary>
		/// 生成するファイルの種類です。
		/// </summary>
		enum FullCompileMode
		{
			Console,
			WindowApplication,
			ClassLibrary
		}

		/// <summary>
		/// プロデルファイルを.NETのプログラムまたはライブラリにコンパイルします。
		/// </summary>
		class ScriptFullCompiler
		{
			internal bool X86ModeOnly;
			internal bool IncludePlugins;
			internal string IconPath;
			internal int[] ProjectVersion = new int[4];
			internal Dictionary<string, string> VersionInfo = new Dictionary<string, string>();

			/// <summary>
			/// コンパイルエラーを受け取ります。falseを返すとコンパイルを止めます。
			/// </summary>
			internal delegate bool CompileErrorHandler(string message, Debugger.CodeRange range);

			internal event CompileErrorHandler CompileError;

			static readonly Regex statement = new Regex("^「(.*)」を表示する$");

			/// <summary>
			/// すべてのファイルを順にコンパイルし、toに書き出します。
			/// </summary>
			internal bool Compile(List<ProduireFile> docs, string to, FullCompileMode mode)
			{
				StringBuilder code = new StringBuilder();
				code.AppendLine("[assembly: System.Reflection.AssemblyVersion(\"" + string.Join(".", ProjectVersion) + "\")]");
				foreach (var pair in VersionInfo) {
					code.AppendLine("[assembly: System.Reflection.AssemblyMetadata(" + Literal(pair.Key) + ", " + Literal(pair.Value) + ")]");
				}
				code.AppendLine("public static class Program { public static void Main() {");
				bool ok = true;
				foreach (ProduireFile doc in docs) {
					string[] lines = doc.Text.Split('\n');
					for (int i = 0 ; i < lines.Length ; i++) {
						string line = lines[i].Trim();
						if (line.Length == 0) {
							continue;
						}
						Match m = statement.Match(line);
						if (m.Success) {
							code.AppendLine("System.Console.WriteLine(" + Literal(m.Groups[1].Value) + ");");
							continue;
						}
						ok = false;
						var range = new Debugger.CodeRange { File = doc.Path, Line = i + 1 };
						if (CompileError == null || !CompileError("「～」を表示する ではない文です: " + line, range)) {
							return false;
						}
					}
				}
				if (!ok) {
					return false;
				}
				code.AppendLine("} }");

				string dir = Path.GetDirectoryName(typeof(object).Assembly.Location);
				var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
					.Where(f => Path.GetDirectoryName(f) == dir)
					.Select(f => MetadataReference.CreateFromFile(f));
				OutputKind kind = mode == FullCompileMode.Console ? OutputKind.ConsoleApplication
					: mode == FullCompileMode.WindowApplication ? OutputKind.WindowsApplication
					: OutputKind.DynamicallyLinkedLibrary;
				var options = new CSharpCompilationOptions(kind, platform: X86ModeOnly ? Platform.X86 : Platform.AnyCpu);
				var compilation = CSharpCompilation.Create(Path.GetFileNameWithoutExtension(to),
					new[] { CSharpSyntaxTree.ParseText(code.ToString()) }, references, options);

				using (Stream icon = string.IsNullOrEmpty(IconPath) ? null : File.OpenRead(IconPath))
				using (MemoryStream pe = new MemoryStream()) {
					if (!compilation.Emit(pe, win32Resources: compilation.CreateDefaultWin32Resources(true, false, null, icon)).Success) {
						return false;
					}
					File.WriteAllBytes(to, pe.ToArray());
				}
				if (kind != OutputKind.DynamicallyLinkedLibrary) {
					File.WriteAllText(Path.ChangeExtension(to, ".runtimeconfig.json"),
						"{\"runtimeOptions\":{\"framework\":{\"name\":\"Microsoft.NETCore.App\",\"version\":\"" + Environment.Version + "\"}}}");
				}
				return true;
			}

			static string Literal(string text)
			{
				return SymbolDisplay.FormatLiteral(text, true);
			}
		}
	}
}
