using System;
using System.Windows.Forms;
using Extensibility;
using EnvDTE;
using EnvDTE80;
using System.IO;
using Microsoft.VisualStudio.CommandBars;

using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Checksum;

namespace SolutionZipper
{
	/// <summary>The object for implementing an Add-in.</summary>
	/// <seealso class='IDTExtensibility2' />
	public partial class Connect : IDTExtensibility2, IDTCommandTarget
	{
		private DTE2 _applicationObject;
		private AddIn _addInInstance;

		/// <summary>Implements the constructor for the Add-in object. Place your initialization code within this method.</summary>
		public Connect()
		{
		}

		/// <summary>Implements the OnConnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being loaded.</summary>
		/// <param term='application'>Root object of the host application.</param>
		/// <param term='connectMode'>Describes how the Add-in is being loaded.</param>
		/// <param term='addInInst'>Object representing this Add-in.</param>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
		{
			_applicationObject = (DTE2)application;
			_addInInstance = (AddIn)addInInst;
			// The command and its menu button are created only during UI setup. ArgumentException
			// means they already exist.
			if(connectMode == ext_ConnectMode.ext_cm_UISetup)
			{
				object[] contextGUIDS = new object[] { };
				Commands2 commands = (Commands2)_applicationObject.Commands;
				// find the Tools menu on the MenuBar command bar
				CommandBar menuBarCommandBar = ((CommandBars)_applicationObject.CommandBars)["MenuBar"];
				CommandBarPopup toolsPopup = (CommandBarPopup)menuBarCommandBar.Controls["Tools"];
				try
				{
					// add the command and place its button on the Tools menu
					Command command = commands.AddNamedCommand2(_addInInstance, "SolutionZipper", "SolutionZipper",
					                                            "Zip up the solution", true, 59, ref contextGUIDS,
					                                            (int)vsCommandStatus.vsCommandStatusSupported+(int)vsCommandStatus.vsCommandStatusEnabled,
					                                            (int)vsCommandStyle.vsCommandStylePictAndText, vsCommandControlType.vsCommandControlTypeButton);
					// Position 1 puts the button at the top of the Tools menu.
					command.AddControl(toolsPopup.CommandBar, 1);
				}
				catch(System.ArgumentException)
				{
					// the command already exists: nothing to recreate
				}
			}
		}

		/// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being unloaded.</summary>
		/// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
		{
		}

		/// <summary>Implements the OnAddInsUpdate method of the IDTExtensibility2 interface. Receives notification when the collection of Add-ins has changed.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />		
		public void OnAddInsUpdate(ref Array custom)
		{
		}

		/// <summary>Implements the OnStartupComplete method of the IDTExtensibility2 interface. Receives notification that the host application has completed loading.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnStartupComplete(ref Array custom)
		{
		}

		/// <summary>Implements the OnBeginShutdown method of the IDTExtensibility2 interface. Receives notification that the host application is being unloaded.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnBeginShutdown(ref Array custom)
		{
		}
		
		/// <summary>Implements the QueryStatus method of the IDTCommandTarget interface. This is called when the command's availability is updated</summary>
		/// <param term='commandName'>The name of the command to determine state for.</param>
		/// <param term='neededText'>Text that is needed for the command.</param>
		/// <param term='status'>The state of the command in the user interface.</param>
		/// <param term='commandText'>Text requested by the neededText parameter.</param>
		/// <seealso class='Exec' />
		public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
		{
			if(neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone)
			{
				// The full command name is the add-in's class name plus the name given to
				// AddNamedCommand2.
				if(commandName == "SolutionZipper.Connect.SolutionZipper")
				{
					status = vsCommandStatus.vsCommandStatusSupported|vsCommandStatus.vsCommandStatusEnabled;
					EnvDTE.Solution soln = _applicationObject.Solution;
					// With no saved solution, the command stays visible but disabled.
					if (String.IsNullOrEmpty(soln.FullName))
					{
						status = vsCommandStatus.vsCommandStatusSupported;
					}
				}
			}
		}

		/// <summary>Implements the Exec method of the IDTCommandTarget interface. This is called when the command is invoked.</summary>
		/// <param term='commandName'>The name of the command to execute.</param>
		/// <param term='executeOption'>Describes how the command should be run.</param>
		/// <param term='varIn'>Parameters passed from the caller to the command handler.</param>
		/// <param term='varOut'>Parameters passed from the command handler to the caller.</param>
		/// <param term='handled'>Informs the caller if the command was handled or not.</param>
		/// <seealso class='Exec' />
		public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
		{
			// Other commands and execute options are reported as not handled.
			handled = false;
			if(executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault)
			{
				if(commandName == "SolutionZipper.Connect.SolutionZipper")
				{
					EnvDTE.Solution soln = _applicationObject.Solution;
					handled = true;
					// handled is already true, so an unsaved solution consumes the command without
					// doing anything.
					if (System.String.IsNullOrEmpty(soln.FullName)) {
						return;
					}

					string solution_path = Path.GetDirectoryName(soln.FullName);
					string tmp_dir = null;

					EnvDTE.StatusBar bar = _applicationObject.StatusBar;

					bar.Text = "SolutionZipper: Save All Files...";
					// Unsaved editor changes are saved first so they end up in the archive.
					_applicationObject.ExecuteCommand("File.SaveAll","");

					bar.Text = "SolutionZipper: Cleaning all configurations...";
					SolutionBuild2 slnbld2 = (SolutionBuild2)soln.SolutionBuild;
					// Saved so the user's configuration can be restored after every configuration
					// has been cleaned.
					SolutionConfiguration active_config = slnbld2.ActiveConfiguration;
					// loop through solution configurations
					foreach (SolutionConfiguration slnConfig in slnbld2.SolutionConfigurations) {
						// activate configuration and clean
						// necessary for WiX installers
						slnConfig.Activate();
						// Clean(true) waits for the clean to finish before the next configuration
						// is activated.
						slnbld2.Clean(true);
					}
					// return to previous active configuration
					active_config.Activate();

					/////////////////////////////////////////////////
					// Purge externals
					bar.Text = "SolutionZipper: Handle deployment projects...";
					foreach (EnvDTE.Project prj in soln.Projects) {
						try{
							if (prj.UniqueName.IndexOf(".vdproj", 0, StringComparison.CurrentCultureIgnoreCase) != -1) {
								string path = Path.GetDirectoryName(prj.FullName);
								DeleteDirContents(Path.Combine(path, "Release"));
								DeleteDirContents(Path.Combine(path, "Debug"));
							}
						} catch (NullReferenceException) {
							// When UniqueName throws, the project is assumed to be laid out as
							// <solution>\<Name>\<Name>.wdproj.
							string path = Path.Combine(Path.Combine(solution_path, prj.Name), prj.Name + ".wdproj");
							if (File.Exists(path)) {
								// Only purge contents of output dirs...
								path = Path.Combine(solution_path, prj.Name);
								DeleteDirContents(Path.Combine(path, "Release"));
								DeleteDirContents(Path.Combine(path, "Debug"));
							}
						} catch (Exception e) {
							// Any other failure aborts the whole command before anything is
							// zipped.
							MessageBox.Show(string.Format("An Error has occurred:\n{0}\n\nZip file not created.", e.Message),
							                "SolutionZipper", MessageBoxButtons.OK, MessageBoxIcon.Error);
							bar.Clear();
							return;
						}
					}

					/////////////////////////////////////////////////
					// External projects support
					ExtProjectMap extProjectMap = null;
					bar.Text = "SolutionZipper: Handle external projects...";
					foreach (EnvDTE.Project prj in soln.Projects) {
						// skip weird NULL objects generated when using trial Visual Studio.
						try{
							// Reading UniqueName is only a probe; projects that throw here are
							// skipped.
							string unique_name = prj.UniqueName;
						} catch (NullReferenceException) {
							continue;
						}
						// is this in an external directory?
						if (!String.IsNullOrEmpty(prj.FileName) && Path.IsPathRooted(prj.FileName) &&
						    prj.FileName.IndexOf(solution_path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) == -1) {
							// The separator appended in the test above keeps
							// "C:\AppTools\x.csproj" from counting as inside "C:\App". Projects
							// whose file name is empty or relative are never treated as external.
							if (tmp_dir == null) {
								// Create tmp dir in current solution dir
								tmp_dir = Path.Combine(solution_path, "szExternalProjects");
								if (!Directory.Exists(tmp_dir)) {
									try {
										Directory.CreateDirectory(tmp_dir);
									} catch (Exception e) {
										MessageBox.Show(
											string.Format(
		                                		"Failed to create temporary directory:\n{0}\nError: {1}\n\nZip file not created.",
		                                		tmp_dir, e.Message),
											"SolutionZipper", MessageBoxButtons.OK, MessageBoxIcon.Error);
										bar.Clear();
										return;
									}
								}
								// The map is created only once, for the first external project.
								// init deletes any old map file and writes a fresh header.
								extProjectMap = new ExtProjectMap(tmp_dir);
							}
							// Where is this project's directory?
							string src = Path.GetDirectoryName(prj.FullName);
							// Where are we going to place it in tmp dir?
							string dst = Path.Combine(tmp_dir, Path.GetFileName(src));
							// Now copy it
							try {
								xDirectory.Copy(src, dst);
							} catch (Exception e) {
								MessageBox.Show(
									string.Format("Failed to copy:\n\nSource: {0}\nDestination: {1}\n\nError: {2}\n\nZip file not created.",
			              				src, dst, e.Message),
									"SolutionZipper", MessageBoxButtons.OK, MessageBoxIcon.Error);
								// clean up
								DeleteDirContents(tmp_dir);
								bar.Clear();
								return;
							}
							// keep track of where the external came from
							extProjectMap.Add(Path.GetFileName(src) + "\\" + Path.GetFileName(prj.UniqueName), src);
						}
					}

					/////////////////////////////////////////////////
					// Zip up all the source, deleting contents, if
					// needed
					bar.Text = "SolutionZipper: Creating Zip file...";
					DateTime tstamp = DateTime.Now;
					string sln_name = Path.GetFileName(soln.FileName);
					// Strips the four-character ".sln" from the name and appends a zero-padded
					// date and time, giving a name like "App_YYYYMMDD-HHMMSS.zip".
					string zip_file = string.Format("{0}_{1:D2}{2:D2}{3:D2}-{4:D2}{5:D2}{6:D2}.zip",
					                                sln_name.Substring(0, sln_name.Length - 4),
					                                tstamp.Year, tstamp.Month, tstamp.Day,
					                                tstamp.Hour, tstamp.Minute, tstamp.Second);
					// The archive goes in the solution folder's parent, so it is never picked up
					// by the zipping of solution_path.
					string zip_path = Path.Combine(Path.GetDirectoryName(solution_path), zip_file);
					ZipDirectoryHierarchy zipper = new ZipDirectoryHierarchy();
					try {
						zipper.ZipIt(solution_path, zip_path);
					} catch (Exception e) {
						// Failed attempts delete the partially written archive so no broken zip is
						// left behind.
						MessageBox.Show(string.Format("An Error has occurred:\n{0}\n\nZip file not created.", e.Message),
						                "SolutionZipper", MessageBoxButtons.OK, MessageBoxIcon.Error);
						// clean up
						File.Delete(zip_path);
						// tmp_dir may still be null here; DeleteDirContents returns at once for a
						// missing path.
						DeleteDirContents(tmp_dir);
						bar.Clear();
						return;
					}
					// Clean up
					if (tmp_dir != null) {
						bar.Text = "SolutionZipper: Project clean-up...";
						DeleteDirContents(tmp_dir);
					}

					// Done
					bar.Clear();
                    MessageBox.Show(
                    	string.Format("Successfully created:\n\n{0}\n\n{1}", zip_path, zipper.StatusString),
                    	"SolutionZipper", MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			}
		}

		/// <summary>Delete a directory and all of its contents</summary>
		private void DeleteDirContents(string path) {
			// Recursing also removes the directory itself. Without recursion, only the top-level
			// files are removed.
			DeleteDirContents(path, true);
		}

		/// <summary>Delete the contents of a directory</summary>
		private void DeleteDirContents(string path, bool recurse) {
			// is it there?
			if (!Directory.Exists(path)) {
				return;
			}
			// delete all files in current directory
			string[] files = Directory.GetFiles(path);
			foreach (string filename in files) {
				try {
					// A file that cannot be deleted is left in place, and the directory delete
					// below then fails silently too.
					File.Delete(filename);
				} catch (Exception) {}
			}
			// Now delete directories
			if (recurse) {
				string[] directories = Directory.GetDirectories(path);
				foreach (string dname in directories) {
					DeleteDirContents(dname, true);
				}
				try {
					Directory.Delete(path);
				} catch (Exception) {}
			}
		}

		/// <summary>
		/// Keep a record of external projects
		/// </summary>
		private class ExtProjectMap {
			private const string MAP_FILE_NAME = "ExternalProjectsMap.txt";
			private string m_path;

			public ExtProjectMap(string path) {
				m_path = path;
				init();
			}

			private string FilePath {
				get { return Path.Combine(m_path, MAP_FILE_NAME); }
			}

			private void init() {
				string file = FilePath;
				if (File.Exists(file)) { File.Delete(file); }
				try {
					StreamWriter s = File.CreateText(file);
					s.WriteLine(
						"SolutionZipper: External projects in this directory.\r\n" +
						"\r\n" +
						"Project                        : Original Path\r\n" +
						"----------------------         : -------------"
					);
					s.Close();
				} catch (Exception) {}
			}

			/// <summary>
			/// Errors are swallowed so a failure to write the map never stops the zip.
			/// </summary>
			public void Add(string project, string path) {
				try {
					StreamWriter s = File.AppendText(FilePath);
					// The name is left-aligned in 30 columns to match the header; longer names are
					// not cut.
					s.WriteLine(string.Format("{0,-30} : {1}", project, path));
					s.Close();
				} catch (Exception) {}
			}
		}

		internal class ZipDirectoryHierarchy
		{
			int DirCount=0;
			int FileCount=0;
			long ByteCount=0;

			private void ZipOne(ZipOutputStream s, Crc32 crc, string basedir, string file)
			{
				// This comparison is case-sensitive, so ".NCB" is still archived.
				if( Path.GetExtension( file ) == ".ncb" )
				{
					return;
				}

				FileInfo fi = new FileInfo( file );
				// Hidden files are skipped; hidden directories are skipped below, along with
				// everything under them.
				if( (fi.Attributes & FileAttributes.Hidden) != 0)
				{
					return;
				}

				FileStream fs = File.OpenRead(file);
                // The whole file is read into memory because Size and Crc must be set on the entry
                // before PutNextEntry.
                Byte[] buffer = new Byte[fs.Length];
                try {
                	fs.Read(buffer, 0, buffer.Length);
                } finally {
                	fs.Close();
                }
                // basedir is the parent of the solution folder, so every entry name starts with
                // the solution folder's own name; the +1 skips the separator. With basedir
                // "C:\src", "C:\src\App\Main.cs" becomes "App\Main.cs".
                string relative_path = file.Substring(basedir.Length+1);

                ZipEntry entry = new ZipEntry(relative_path);
                // The entry time is the time of zipping, not the file's last write time.
                entry.DateTime = DateTime.Now;
                entry.Size = buffer.Length;
                FileCount++;
                ByteCount += entry.Size;
                // One Crc32 is shared across all entries, so it must be reset for each file.
                crc.Reset();
                crc.Update(buffer);
                entry.Crc = crc.Value;
                s.PutNextEntry(entry);
                s.Write(buffer, 0, buffer.Length);
			}

			private void ZipDirectory( ZipOutputStream s, Crc32 crc, string basedir, string dirpath )
			{
				string[] filenames = Directory.GetFiles(dirpath);
				// DirCount counts only directories that directly hold at least one file.
				if( filenames.Length > 0 )
				{
					DirCount++;
					foreach (string file in filenames)
					{
						ZipOne( s, crc, basedir, file );
					}
				}

				string[] directorynames = Directory.GetDirectories(dirpath);
				foreach( string directory in directorynames )
				{
					DirectoryInfo di = new DirectoryInfo( directory );
					if( (di.Attributes & FileAttributes.Hidden) == 0)
					{
						ZipDirectory(s, crc, basedir, directory );
					}
				}
			}

			public void ZipIt( string dirpath, string zipname)
			{
				Crc32 crc = new Crc32();
				ZipOutputStream s = new ZipOutputStream(File.Create(zipname));
				// Compression level on SharpZipLib's 0 to 9 scale.
				s.SetLevel(6);

				string basedir = Path.GetDirectoryName(dirpath);
				try
				{
					ZipDirectory( s, crc, basedir, dirpath );

					// Finish writes the zip's central directory; Close in finally releases the
					// file even when zipping throws.
					s.Finish();
				}
				finally
				{
					s.Close();
				}
	        }

	        public string StatusString {
	        	// Integer division: 1500 bytes reports as 1 KB.
	        	get { return string.Format("{0,-6}\tKB (uncompressed)\n{1,-6}\tFiles\n{2,-6}\tDirectories",
	                     				   ByteCount / 1024, FileCount, DirCount); }
	        }
		}

	}
}
