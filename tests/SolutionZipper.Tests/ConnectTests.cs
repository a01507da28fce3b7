/*
 * Runs the SolutionZipper add-in through the VisualStudio Host and checks what it leaves behind.
 * Each test builds a solution under its own temporary folder, runs Host.Main or the add-in's Exec,
 * and captures the console output. Message boxes are closed as they appear and their text is kept
 * in _boxes. The zips written into that folder are then read back with SharpZipLib. xUnit makes a
 * new instance for each test, so _dir and _boxes are never shared between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using EnvDTE;
using ICSharpCode.SharpZipLib.Zip;
using VisualStudio;
using Xunit;

namespace SolutionZipper.Tests
{
	/// <summary>Connect, loaded and run by the Visual Studio stand-in on solutions made in a temporary folder</summary>
	public class ConnectTests : IDisposable
	{
		/// <summary>
		/// The zip lands beside the Sol folder, so it ends up directly in _dir, which is where Zips
		/// looks.
		/// </summary>
		private string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sz" + Guid.NewGuid().ToString("N"))).FullName;
		/// <summary>
		/// Kept in the order the boxes appeared, so a test that runs twice reads the second run's
		/// box at index 1.
		/// </summary>
		private List<string> _boxes = new List<string>();

		public void Dispose()
		{
			// The recursive delete also removes the solution, external project copies and zips.
			Directory.Delete(_dir, true);
		}

		/// <summary>Make each file (named relative to the test's folder) and Sol/Sol.sln naming the given projects</summary>
		private string Solution(string[] projects, params string[] files)
		{
			// Each file's content is its own relative path, so no file is empty; parent folders
			// such as Sol/App are created first.
			foreach (string file in files) {
				Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_dir, file)));
				File.WriteAllText(Path.Combine(_dir, file), file);
			}
			string sln = Path.Combine(_dir, "Sol", "Sol.sln");
			Directory.CreateDirectory(Path.GetDirectoryName(sln));
			// Writes one Project line per entry in the form Host.Open's regex reads. For
			// "App\App.csproj" the name is "App"; the backslash becomes '/' first so the name is
			// found off Windows too. An empty array still leaves an existing, empty .sln.
			File.WriteAllLines(sln, projects.Select(p => string.Format(
				"Project(\"{{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}}\") = \"{0}\", \"{1}\", \"{{{2}}}\"\r\nEndProject",
				Path.GetFileNameWithoutExtension(p.Replace('\\', '/')), p, Guid.NewGuid())));
			return sln;
		}

		/// <summary>Run the stand-in on the given arguments; returns what it printed</summary>
		private string Run(params string[] args)
		{
			return Run(() => Host.Main(args));
		}

		/// <summary>Run the host, closing and keeping the text of each message box; returns what it printed</summary>
		private string Run(Action host)
		{
			// Console.Out is restored in finally so a failing run does not leave later output
			// going into this writer.
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			// This WinForms timer ticks on the message loop that a modal message box runs, so
			// every 100 ms it can close a box that is blocking host().
			using (Timer timer = new Timer()) {
				timer.Interval = 100;
				timer.Tick += (sender, e) => {
					// ToArray copies the list because closing a form changes
					// Application.OpenForms; the text comes from each form's private msgbox_text
					// field.
					foreach (Form box in Application.OpenForms.Cast<Form>().ToArray()) {
						_boxes.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
						box.Close();
					}
				};
				timer.Start();
				try {
					host();
				} finally {
					Console.SetOut(console);
				}
			}
			return output.ToString();
		}

		/// <summary>The zips written beside the solution's folder, with their entries</summary>
		private Dictionary<string, string[]> Zips()
		{
			return Directory.GetFiles(_dir, "*.zip").ToDictionary(zip => zip, zip => {
				using (ZipFile file = new ZipFile(zip)) {
					// Entry names are sorted so the tests compare them without depending on the
					// zip's order.
					return file.Cast<ZipEntry>().Select(entry => entry.Name).OrderBy(name => name).ToArray();
				}
			});
		}

		[Fact]
		public void LoadPlacesCommandOnToolsMenu()
		{
			Assert.Contains("Tools > SolutionZipper (SolutionZipper.Connect.SolutionZipper)" + Environment.NewLine, Run());
		}

		[Fact]
		public void CommandIsEnabledOnlyWithSolutionOpen()
		{
			// Without a solution the status line ends right after Supported, and no StatusBar
			// output shows Exec never ran.
			Assert.Contains("Status: vsCommandStatusSupported, vsCommandStatusEnabled", Run(Solution(new string[0])));
			string output = Run();
			Assert.Contains("Status: vsCommandStatusSupported" + Environment.NewLine, output);
			Assert.DoesNotContain("StatusBar", output);

			// Called directly with no solution, Exec prints nothing yet still reports the command
			// as handled.
			IDTCommandTarget addin = Host.Load(Host.Open(null));
			object varIn = null, varOut = null;
			bool handled = false;
			Assert.Equal("", Run(() => addin.Exec(Host.Command, vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled)));
			Assert.True(handled);
		}

		[Fact]
		public void ExecCleansAndZipsSolutionFolder()
		{
			string output = Run(Solution(new string[] { "App\\App.csproj" }, "Sol/App/App.csproj", "Sol/App/Program.cs", "Sol/Sol.ncb", "Sol/.vs/cache.txt"));

			// Each configuration is activated and cleaned in turn, then Debug, the one active
			// before, is activated again; TrimEnd drops any trailing carriage return.
			Assert.Equal(new string[] { "Activate Debug", "Clean Debug", "Activate Release", "Clean Release", "Activate Debug" },
			             Regex.Matches(output, "^(Activate|Clean) .*$", RegexOptions.Multiline).Cast<Match>().Select(m => m.Value.TrimEnd()));
			KeyValuePair<string, string[]> zip = Assert.Single(Zips());
			Assert.Matches("Sol_\\d{8}-\\d{6}\\.zip$", zip.Key);
			// Sol.ncb and the .vs folder are absent from the zip.
			Assert.Equal(new string[] { "Sol/App/App.csproj", "Sol/App/Program.cs", "Sol/Sol.sln" }, zip.Value);
			Assert.StartsWith("Successfully created:\n\n" + zip.Key + "\n\n", Assert.Single(_boxes));
			Assert.Contains("3     \tFiles\n2     \tDirectories", _boxes[0]);
		}

		[Fact]
		public void ExecPurgesDeploymentProjectOutputs()
		{
			Run(Solution(new string[] { "Setup\\Setup.vdproj", "Web\\Web.wdproj" },
			             "Sol/Setup/Setup.vdproj", "Sol/Setup/Release/Setup.msi", "Sol/Setup/Debug/Setup.msi",
			             "Sol/Web/Web.wdproj", "Sol/Web/Release/Web.dll", "Sol/Web/Debug/Web.dll"));

			Assert.Equal(new string[] { "Sol/Setup/Setup.vdproj", "Sol/Sol.sln", "Sol/Web/Web.wdproj" }, Zips().Values.Single());
			// The Debug and Release output folders of both deployment projects are deleted on
			// disk, not only left out of the zip.
			Assert.Equal(new string[] { "Setup.vdproj" }, Directory.GetFileSystemEntries(Path.Combine(_dir, "Sol", "Setup")).Select(Path.GetFileName));
			Assert.Equal(new string[] { "Web.wdproj" }, Directory.GetFileSystemEntries(Path.Combine(_dir, "Sol", "Web")).Select(Path.GetFileName));
		}

		[Fact]
		public void ExecZipsCopiesOfExternalProjects()
		{
			// a sibling folder whose name begins with the solution folder's is outside it too
			Run(Solution(new string[] { "..\\SolLib\\Lib.csproj" }, "SolLib/Lib.csproj", "SolLib/Src/Code.cs"));

			KeyValuePair<string, string[]> entries = Assert.Single(Zips());
			Assert.Equal(new string[] { "Sol/Sol.sln", "Sol/szExternalProjects/ExternalProjectsMap.txt", "Sol/szExternalProjects/SolLib/Lib.csproj",
			                            "Sol/szExternalProjects/SolLib/Src/Code.cs" }, entries.Value);
			using (ZipFile zip = new ZipFile(entries.Key))
			using (StreamReader map = new StreamReader(zip.GetInputStream(zip.GetEntry("Sol/szExternalProjects/ExternalProjectsMap.txt")))) {
				// The map pairs each external project's path with the full path of the folder it
				// was copied from.
				Assert.Matches("SolLib\\\\Lib.csproj +: " + Regex.Escape(Path.Combine(_dir, "SolLib")), map.ReadToEnd());
			}
			Assert.False(Directory.Exists(Path.Combine(_dir, "Sol", "szExternalProjects")));
		}

		[Fact]
		public void ExecWritesNoZipWhenExternalProjectCannotBeCopiedOrFileRead()
		{
			Run(Solution(new string[] { "..\\Missing\\Missing.csproj" }));

			Assert.Empty(Zips());
			Assert.StartsWith("Failed to copy:", Assert.Single(_boxes));
			Assert.False(Directory.Exists(Path.Combine(_dir, "Sol", "szExternalProjects")));

			string sln = Solution(new string[] { "..\\Ext\\Ext.csproj" }, "Ext/Ext.csproj", "Sol/Locked.txt");
			// FileShare.None keeps the add-in from reading Locked.txt while the zip is written.
			using (new FileStream(Path.Combine(_dir, "Sol", "Locked.txt"), FileMode.Open, FileAccess.Read, FileShare.None)) {
				Assert.EndsWith("StatusBar cleared" + Environment.NewLine, Run(sln));
			}
			Assert.Empty(Zips());
			Assert.StartsWith("An Error has occurred:", _boxes[1]);
			Assert.False(Directory.Exists(Path.Combine(_dir, "Sol", "szExternalProjects")));
		}
	}
}
