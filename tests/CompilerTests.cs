/*
 * Runs the compiler's entry point in-process with the given switches, captures what it prints, and
 * then checks the files it writes. Built programs are run with `dotnet`, and their PE headers and
 * metadata are read back. Each test writes its scripts and project files into `dir`, and the
 * outputs land beside them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Xunit;

namespace Produire.Tests
{
	/// <summary>
	/// コンパイラを利用者と同じように起動して確かめるテストです。
	/// </summary>
	public class CompilerTests
	{
		/// <summary>
		/// xUnit creates a new instance for each test, so each test gets its own temporary
		/// directory.
		/// </summary>
		readonly string dir = Directory.CreateTempSubdirectory("rdr").FullName;

		string Write(string name, string text)
		{
			string path = Path.Combine(dir, name);
			// Creates parent folders so names such as "sub/s.rdr" can be written.
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
			return path;
		}

		/// <summary>
		/// コンパイラの入口を呼び出し、表示された内容を返します。
		/// </summary>
		static string Run(params string[] args)
		{
			StringWriter output = new StringWriter();
			TextWriter saved = Console.Out;
			Console.SetOut(output);
			// An empty reader makes any read of Console.In see end of input at once instead of
			// waiting on the test.
			Console.SetIn(new StringReader(""));
			try {
				// The object array holds `args` as the single argument of Main(string[]).
				Assembly.Load("rdrcompiler").EntryPoint.Invoke(null, new object[] { args });
			} finally {
				// Restored in finally so that a throwing entry point does not leave later tests
				// writing into this test's writer.
				Console.SetOut(saved);
			}
			return output.ToString();
		}

		static string Dotnet(string file)
		{
			// The built program is run through `dotnet`, and its exit code must be 0. Carriage
			// returns are removed so that expected texts can use "\n" alone.
			Process process = Process.Start(new ProcessStartInfo("dotnet", file) { RedirectStandardOutput = true });
			string output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			Assert.Equal(0, process.ExitCode);
			return output.Replace("\r", "");
		}

		static PEReader Read(string file)
		{
			// Reading the bytes first keeps the file closed, so a later Run can overwrite the same
			// output.
			return new PEReader(new MemoryStream(File.ReadAllBytes(file)));
		}

		[Fact]
		public void HelpPrintsUsageThenNoFileMessage()
		{
			string output = Run("/help");
			Assert.Contains("使い方: rdrcompiler", output);
			// Help is printed before the missing-file message, so the run goes on after showing
			// the usage.
			Assert.True(output.IndexOf("/version 0.0.0.0") < output.IndexOf("指定されていません"));
		}

		[Fact]
		public void ScriptCompilesToProgramThatPrintsItsTexts()
		{
			// The blank line and the spaces around the second statement must be skipped. The
			// quotes and backslash must come out unchanged.
			string script = Write("hello.RDR", "「こんにちは」を表示する\n\n  「He said \"hi\" \\ ok」を表示する  \n");
			Assert.Contains("完了しました", Run("/anycpu", script));
			Assert.Equal("こんにちは\nHe said \"hi\" \\ ok\n", Dotnet(Path.Combine(dir, "hello.exe")));
		}

		[Fact]
		public void SwitchesReachTheOutput()
		{
			string script = Write("a.rdr", "「a」を表示する");
			Run(script);
			// Without /anycpu the output targets x86.
			Assert.Equal(Machine.I386, Read(Path.Combine(dir, "a.exe")).PEHeaders.CoffHeader.Machine);

			byte[] image = Enumerable.Range(0, 40).Select(i => (byte)(i * 7 + 3)).ToArray();
			byte[] icon = new byte[] { 0, 0, 1, 0, 1, 0, 1, 1, 0, 0, 1, 0, 32, 0, 40, 0, 0, 0, 22, 0, 0, 0 }.Concat(image).ToArray();
			File.WriteAllBytes(Path.Combine(dir, "a.ico"), icon);
			Run("/desktop", "/version", "1.2.3.4", "/icon", Path.Combine(dir, "a.ico"), script);
			byte[] exe = File.ReadAllBytes(Path.Combine(dir, "a.exe"));
			PEReader desktop = Read(Path.Combine(dir, "a.exe"));
			Assert.Equal(Subsystem.WindowsGui, desktop.PEHeaders.PEHeader.Subsystem);
			Assert.Equal(new Version(1, 2, 3, 4), desktop.GetMetadataReader().GetAssemblyDefinition().Version);
			// The icon's image bytes must appear somewhere in the executable.
			Assert.Contains(Convert.ToHexString(image), Convert.ToHexString(exe));

			Run("/library", script);
			// A library has no entry point, so the token is 0.
			Assert.Equal(0, Read(Path.Combine(dir, "a.dll")).PEHeaders.CorHeader.EntryPointTokenOrRelativeVirtualAddress);
		}

		[Fact]
		public void ProjectCompilesStartFileFirstWithItsVersion()
		{
			Write("sub/s.rdr", "「sub」を表示する");
			Write("main.rdr", "「start」を表示する");
			Write("z", "「z」を表示する");
			string project = Write("app.xml", "<プロジェクト><一覧><項目 位置=\"sub/s.rdr\"/><項目 位置=\"main.rdr\" 開始=\"○\"/><項目 位置=\"z\"/></一覧>"
				+ "<バージョン 値=\"2.3.4.5\"><項目 名前=\"作者\" 値=\"me\"/></バージョン><実行開始 形式=\"Console\"/></プロジェクト>");
			Run("/anycpu", project);
			string exe = Path.Combine(dir, "app.exe");
			// The file marked 開始 runs first, and the others keep their listed order, including the
			// file named "z" that has no extension.
			Assert.Equal("start\nsub\nz\n", Dotnet(exe));
			Assembly assembly = Assembly.LoadFile(exe);
			Assert.Equal(new Version(2, 3, 4, 5), assembly.GetName().Version);
			Assert.Equal("me", assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "作者").Value);

			File.WriteAllText(project, File.ReadAllText(project).Replace("Console", "Library"));
			Run(project);
			Assert.True(File.Exists(Path.Combine(dir, "app.dll")));
		}

		[Fact]
		public void LineThatIsNotAStatementFails()
		{
			string output = Run(Write("bad.rdr", "「a」を表示する\nfoo\n"));
			Assert.Contains("エラー:", output);
			Assert.Contains("bad.rdr(2)", output);
			Assert.Contains("失敗しました", output);
			Assert.DoesNotContain("生成されました", output);
			// After an error, no executable is written.
			Assert.False(File.Exists(Path.Combine(dir, "bad.exe")));
		}

		[Fact]
		public void FileThatIsNotAProjectGivesTheNoFileMessage()
		{
			Assert.Contains("指定されていません", Run(Write("notes.txt", "notes")));
			Assert.Contains("指定されていません", Run(Write("empty.xml", "<プロジェクト/>")));
		}
	}
}
