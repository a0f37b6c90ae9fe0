/*
 * Optionally runs startup scripts through a DLR ScriptRuntime, then shows the Agent form. A
 * configuration file in a per-user application-data folder is preferred, with the executable's own
 * config as the fallback. Its "Scripts" setting names a folder, and every file there whose
 * extension maps to an engine is compiled and run in its own scope.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Scripting.Hosting;

namespace Apricot
{
  internal static class Program
  {
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main()
    {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      // per-user directory holding the configuration and the scripts
      DirectoryInfo dir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Assembly.GetEntryAssembly().GetName().Name));
      Configuration config = null;
      ScriptRuntime rt = null;
      // if there's a per-application configuration, use that
      if (dir.Exists)
      {
        var app = Path.GetFileName(Assembly.GetEntryAssembly().Location);
        var re = new Regex(Regex.Escape(@".config") + "$", RegexOptions.IgnoreCase);
        foreach (var fi in dir.GetFiles())
        {
          // The match is ordinal and case-sensitive on the name: with app "Apricot.exe", only a
          // file named "Apricot.exe.config" is used.
          if (re.IsMatch(fi.Extension) && string.Equals(app, Path.GetFileNameWithoutExtension(fi.Name)))
          {
            config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap{ ExeConfigFilename = fi.FullName }, ConfigurationUserLevel.None);
            break;
          }
        }
      }
      // fall back on the application.exe.config file
      if (config == null)
      {
        config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        // Clearing dir makes a relative Scripts path resolve against the current working directory
        // instead of the per-user folder.
        dir = null;
      }
      // The do/while(false) lets each break skip script loading while still reaching
      // Application.Run.
      do
      {
        if (!config.HasFile || config.AppSettings.Settings["Scripts"] == null)
        {
          break;
        }
        var scriptsPath = config.AppSettings.Settings["Scripts"].Value;
        if (dir != null)
        {
          // A rooted Scripts value is returned unchanged by Path.Combine.
          scriptsPath = Path.Combine(dir.FullName, scriptsPath);
        }
        if (!Directory.Exists(scriptsPath))
        {
          break;
        }
        // create a runtime, then compile and run every script it has an engine for
        try
        {
          rt = new ScriptRuntime(ScriptRuntimeSetup.ReadConfiguration());
          foreach (var fi in new DirectoryInfo(scriptsPath).GetFiles())
          {
            ScriptEngine engine = null;
            if (rt.TryGetEngineByFileExtension(fi.Extension, out engine))
            {
              var src = engine.CreateScriptSourceFromFile(fi.FullName);
              var compiled = src.Compile();
              compiled.Execute(rt.CreateScope());
            }
          }
        }
        catch (Exception ex)
        {
          // The first failing script stops all remaining ones, but the form still opens.
          Trace.WriteLine(ex.ToString());
        }
      }
      while (false);
      Application.Run(new Agent());
      // rt may be set even after a failure, so it is shut down once the message loop ends.
      if (rt != null)
      {
        rt.Shutdown();
      }
    }
  }
}
