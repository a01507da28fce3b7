// A plain stand-in for Visual Studio, the host of the SolutionZipper add-in: it opens the .sln named on its
// command line, loads the add-in named by SolutionZipper.AddIn, and runs the add-in's command once. Its
// automation objects answer only the members that the add-in calls; it prints what it is asked to do and
// builds and cleans nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Extensibility;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.CommandBars;
using Members = System.Collections.Generic.Dictionary<string, System.Func<object[], object>>;

namespace VisualStudio
{
	/// <summary>An automation object that answers the members in its table, and nothing else</summary>
	public class Automation : DispatchProxy
	{
		private Members _members;

		public static T Make<T>(Members members)
		{
			object proxy = Create<T, Automation>();
			((Automation)proxy)._members = members;
			return (T)proxy;
		}

		/// <summary>
		/// A member missing from the table throws KeyNotFoundException here, while Visual Studio's
		/// automation objects implement every member of their interfaces.
		/// </summary>
		protected override object Invoke(MethodInfo method, object[] args)
		{
			return _members[method.Name](args);
		}
	}

	public static class Host
	{
		/// <summary>Full name of the command that the add-in placed on the Tools menu</summary>
		public static string Command;

		/// <summary>The automation objects of Visual Studio with the given .sln open, or none when it is null</summary>
		public static DTE2 Open(string sln)
		{
			string full = sln == null ? "" : Path.GetFullPath(sln);
			List<Project> projects = new List<Project>();
			if (sln != null) {
				// Project("{type}") = "Name", "relative\path", "{guid}"
				foreach (Match m in Regex.Matches(File.ReadAllText(full), "Project\\(\"[^\"]*\"\\) = \"([^\"]*)\", \"([^\"]*)\"")) {
					string name = m.Groups[1].Value;
					string unique = m.Groups[2].Value.Replace('\\', Path.DirectorySeparatorChar);
					string file = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(full), unique));
					projects.Add(Automation.Make<Project>(new Members {
						{ "get_Name", a => name },
						// web deployment projects have no usable automation object
						{ "get_UniqueName", a => unique.EndsWith(".wdproj") ? throw new NullReferenceException() : unique },
						{ "get_FileName", a => file },
						{ "get_FullName", a => file } }));
				}
			}

			List<SolutionConfiguration> configs = new List<SolutionConfiguration>();
			SolutionConfiguration active = null;
			// Always Debug then Release, whatever the .sln declares; Visual Studio takes the
			// configurations from the solution.
			foreach (string name in new string[] { "Debug", "Release" }) {
				SolutionConfiguration config = null;
				config = Automation.Make<SolutionConfiguration>(new Members {
					{ "get_Name", a => name },
					{ "Activate", a => { Console.WriteLine("Activate " + name); active = config; return null; } } });
				configs.Add(config);
			}
			active = configs[0];
			SolutionBuild2 build = Automation.Make<SolutionBuild2>(new Members {
				{ "get_ActiveConfiguration", a => active },
				{ "get_SolutionConfigurations", a => Automation.Make<SolutionConfigurations>(new Members {
					{ "GetEnumerator", b => configs.GetEnumerator() } }) },
				{ "Clean", a => { Console.WriteLine("Clean " + active.Name); return null; } } });
			Solution solution = Automation.Make<Solution>(new Members {
				{ "get_FullName", a => full },
				{ "get_FileName", a => full },
				{ "get_Projects", a => Automation.Make<Projects>(new Members {
					{ "GetEnumerator", b => projects.GetEnumerator() } }) },
				{ "get_SolutionBuild", a => build } });

			StatusBar bar = Automation.Make<StatusBar>(new Members {
				{ "set_Text", a => { Console.WriteLine("StatusBar: " + a[0]); return null; } },
				{ "Clear", a => { Console.WriteLine("StatusBar cleared"); return null; } } });
			string caption = null;
			Command command = Automation.Make<Command>(new Members {
				{ "AddControl", a => { Console.WriteLine(((CommandBar)a[0]).Name + " > " + caption + " (" + Command + ")"); return null; } } });
			Commands2 commands = Automation.Make<Commands2>(new Members {
				{ "AddNamedCommand2", a => { caption = (string)a[2]; Command = ((AddIn)a[0]).ProgID + "." + a[1]; return command; } } });
			CommandBar tools = Automation.Make<CommandBar>(new Members { { "get_Name", a => "Tools" } });
			Dictionary<object, CommandBarControl> menus = new Dictionary<object, CommandBarControl> {
				{ "Tools", Automation.Make<CommandBarPopup>(new Members { { "get_CommandBar", a => tools } }) } };
			CommandBar menuBar = Automation.Make<CommandBar>(new Members {
				{ "get_Controls", a => Automation.Make<CommandBarControls>(new Members { { "get_Item", b => menus[b[0]] } }) } });
			Dictionary<object, CommandBar> bars = new Dictionary<object, CommandBar> { { "MenuBar", menuBar } };

			// ExecuteCommand only prints its argument here; Visual Studio runs the command.
			return Automation.Make<DTE2>(new Members {
				{ "get_Solution", a => solution },
				{ "get_StatusBar", a => bar },
				{ "ExecuteCommand", a => { Console.WriteLine("ExecuteCommand " + a[0]); return null; } },
				{ "get_Commands", a => commands },
				{ "get_CommandBars", a => Automation.Make<CommandBars>(new Members { { "get_Item", b => bars[b[0]] } }) } });
		}

		/// <summary>Load the add-in that SolutionZipper.AddIn names, as Visual Studio does with CommandPreload 1</summary>
		public static IDTCommandTarget Load(DTE2 dte)
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			XElement addin = XDocument.Load(Path.Combine(dir, "SolutionZipper.AddIn")).Root;
			string assembly = addin.Descendants().First(e => e.Name.LocalName == "Assembly").Value;
			string className = addin.Descendants().First(e => e.Name.LocalName == "FullClassName").Value;
			object connect = Assembly.LoadFrom(Path.Combine(dir, assembly)).CreateInstance(className);
			Array custom = new object[0];
			((IDTExtensibility2)connect).OnConnection(dte, ext_ConnectMode.ext_cm_UISetup,
				Automation.Make<AddIn>(new Members { { "get_ProgID", a => className } }), ref custom);
			return (IDTCommandTarget)connect;
		}

		/// <summary>VisualStudio.exe [Solution.sln]: load the add-in and run its command where it is enabled</summary>
		public static void Main(string[] args)
		{
			IDTCommandTarget addin = Load(Open(args.Length > 0 ? args[0] : null));
			vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
			object text = null;
			addin.QueryStatus(Command, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
			Console.WriteLine("Status: " + string.Join(", ", Enum.GetValues(typeof(vsCommandStatus)).Cast<vsCommandStatus>()
				.Where(flag => flag != 0 && (status & flag) == flag)));
			if ((status & vsCommandStatus.vsCommandStatusEnabled) != 0) {
				object varIn = null, varOut = null;
				bool handled = false;
				addin.Exec(Command, vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled);
			}
		}
	}
}
