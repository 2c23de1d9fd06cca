/*
 * Command-line entry point for the compiler: reads switches into a ScriptFullCompiler and a
 * compile mode, loads either one script or a project file into a list of ProduireFile, then
 * compiles that list to an executable or library next to the input. Arguments are handled left to
 * right, so a later switch overrides an earlier one. Settings read from a project file are applied
 * after all arguments, so they override the mode and version given on the command line. Compile
 * errors reach the console through the CompileError handler at the end of the class.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Produire
{
	/// <summary>
	/// プロデル コンパイラのクラスです。
	/// </summary>
	static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			Console.WriteLine("■☆Ｐ　プロデル コンパイラ Ver." + ScriptEngine.Version + "　Ｐ☆■");
			Console.WriteLine(" Copyright(C) 2007-2014 brirevo.example. All rights reserved.");

			Compiler.ScriptFullCompiler compiler = new Compiler.ScriptFullCompiler();
			// Defaults before the arguments are read are 32-bit only and no bundled plugins;
			// /anycpu and /allplugins change them.
			compiler.X86ModeOnly = true;

			compiler.IncludePlugins = false;
			// Any argument that is not a known switch becomes the input path, so when several are
			// given the last one wins.
			string file = null;

			Compiler.FullCompileMode mode = Compiler.FullCompileMode.Console;
			for (int i = 0 ; i < args.Length ; i++) {
				switch (args[i]) {
					// Help only prints the usage and does not leave the loop, so a file named
					// alongside /? is still compiled.
					case "/?":
					case "/help":
						Console.WriteLine();
						Console.WriteLine("使い方: rdrcompiler [オプション] [プロデルファイル/プロジェクト]");
						Console.WriteLine("  /? または /help\tこの使い方に関するメッセージを表示します。");
						Console.WriteLine("  /desktop\tデスクトップアプリとしてコンパイルします。");
						Console.WriteLine("  /console\tコンソールアプリとしてコンパイルします。[既定値]");
						Console.WriteLine("  /library\tCLI準拠のライブラリとしてコンパイルします。");
						Console.WriteLine();
						Console.WriteLine("  /allplugins\tすべてのプラグインを同梱します。");

						Console.WriteLine("  /x86\t32ビット用の実行可能ファイルを生成します。[既定値]");
						Console.WriteLine("  /anycpu\tOSのビット数に応じて起動する実行可能ファイルを生成します。");

						Console.WriteLine();
						Console.WriteLine("  /icon [アイコンパス]\t指定したアイコンを使用します。");
						Console.WriteLine("  /version 0.0.0.0\t指定したバージョン番号を記録します。");
						break;
					case "/win":
					case "/winexe":
					case "/desktop":
						mode = Compiler.FullCompileMode.WindowApplication;
						break;
					case "/lib":
					case "/library":
						mode = Compiler.FullCompileMode.ClassLibrary;
						break;
					case "/exe":
					case "/console":
						mode = Compiler.FullCompileMode.Console;
						break;
					case "/allplugins":
						compiler.IncludePlugins = true;
						break;
					case "/x86":
						compiler.X86ModeOnly = true;
						break;
					case "/anycpu":
						compiler.X86ModeOnly = false;
						break;
					case "/icon":
						// The next argument is consumed as the value; a trailing /icon with
						// nothing after it is ignored.
						if (i + 1 < args.Length) {
							compiler.IconPath = args[++i];
						}
						break;
					case "/version":
						// A trailing /version with no value after it leaves the version untouched.
						if (i + 1 == args.Length) {
							break;
						}
						string[] vs = args[++i].Split('.');
						// Missing parts are read as 0.
						Array.Resize(ref vs, 4);
						// A part that is missing or not a number leaves 0 in its slot, and parts
						// beyond the fourth are dropped: "2.5" gives 2,5,0,0 and "1.2.3.4.5" gives
						// 1,2,3,4.
						int.TryParse(vs[0], out compiler.ProjectVersion[0]);
						int.TryParse(vs[1], out compiler.ProjectVersion[1]);
						int.TryParse(vs[2], out compiler.ProjectVersion[2]);
						int.TryParse(vs[3], out compiler.ProjectVersion[3]);
						break;
					default:
						file = args[i];
						break;
				}
			}
			Console.WriteLine();
			// Without an input path there is nothing to compile, so it stops after the message.
			if (string.IsNullOrEmpty(file)) {
				Console.WriteLine("プロデルプログラムまたはプロデルプロジェクトが指定されていません。");
				return;
			}
			List<ProduireFile> docs = new List<ProduireFile>();
			
			Console.WriteLine("次のソースファイルをコンパイルします。");
			Console.WriteLine("　" + Path.GetFileName(file));
			Console.WriteLine();

			Console.WriteLine("プログラムを解析中...");
			// A file with the ".rdr" extension, in any case, is compiled as a single script; every
			// other file is treated as a project.
			if (string.Equals(Path.GetExtension(file), ".rdr", StringComparison.OrdinalIgnoreCase)) {
				docs.Add(ProduireFile.Load(file));
			} else {
				// LoadProject returns null when the file is not readable XML or has the wrong root
				// element, and Sources is null when the project has no file list; both cases end
				// here.
				ProjectLoader pi = ProjectLoader.LoadProject(file);
				if (pi == null || pi.Sources == null) {
					Console.WriteLine("プロデルプログラムまたはプロデルプロジェクトが指定されていません。");
					return;
				}
				// A project icon replaces one given with /icon only when it is non-empty, whereas
				// the version and the mode below are always replaced.
				if (!string.IsNullOrEmpty(pi.IconPath)) {
					compiler.IconPath = pi.IconPath;
				}
				compiler.ProjectVersion = pi.Version;
				compiler.VersionInfo = pi.Properties;
				foreach (var item in pi.Sources.List) {
					docs.Add(item.ProduireFile);
				}
				// The project's kind decides the mode and overrides /desktop, /console and
				// /library; a project without an execution element keeps the default Executable
				// kind and so becomes a window application.
				switch (pi.Kind) {
					case RuntimeKind.Executable:
					case RuntimeKind.CompliedExecutable:
						mode = Compiler.FullCompileMode.WindowApplication;
						break;
					case RuntimeKind.Console:
					case RuntimeKind.CompliedConsole:
						mode = Compiler.FullCompileMode.Console;
						break;
					case RuntimeKind.Library:
					case RuntimeKind.CompliedLibrary:
						mode = Compiler.FullCompileMode.ClassLibrary;
						break;
				}
			}

			// For C:\work\calc.rdr the output is C:\work\calc.exe, or C:\work\calc.dll in library
			// mode.
			string fullFile = Path.GetFullPath(file);
			// The output goes next to the input file, using the input's base name and ".dll" for a
			// library, ".exe" otherwise.
			string to = Path.Combine(Path.GetDirectoryName(fullFile), Path.GetFileNameWithoutExtension(file))
				+ (mode == Compiler.FullCompileMode.ClassLibrary ? ".dll" : ".exe");
			Console.WriteLine("中間コードを生成中...");
			// The handler is attached before Compile so that errors raised during compilation are
			// printed.
			compiler.CompileError += compiler_CompileError;
			if (compiler.Compile(docs, to, mode)) {
				Console.WriteLine("完了しました！");
			} else {
				Console.WriteLine();
				Console.WriteLine("失敗しました。エンターキーを押して下さい。");
				// On failure it waits for input so the errors stay visible before the program
				// exits; success does not wait.
				Console.Read();
				return;
			}

			Console.WriteLine();
			Console.WriteLine("次のファイルが生成されました。");
			Console.WriteLine("　" + to);
		}

		/// <summary>
		/// Prints each compile error with its source range and returns false to the compiler.
		/// </summary>
		static bool compiler_CompileError(string message, Debugger.CodeRange range)
		{
			Console.WriteLine("エラー:" + message + " 場所:" + range);
			return false;
		}
	}
}
