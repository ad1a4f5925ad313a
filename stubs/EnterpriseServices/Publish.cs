// Stand-in for System.EnterpriseServices.Internal.Publish (System.EnterpriseServices.dll), for BrateLin.
// Mono's Publish throws NotImplementedException even in its constructor; this one hands the work on to Mono's
// gacutil. If the environment variable BRATELIN_GAC_ROOT names a folder, gacutil uses it as the GAC root (-root)
// instead of the system GAC.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace System.EnterpriseServices.Internal
{
  public class Publish
  {
    public void GacInstall(string AssemblyPath)
    {
      RunGacutil("-i", AssemblyPath);
    }

    // gacutil removes by assembly name, so the name is read from the file (written without blanks, as gacutil wants it)
    // (Mono's FileNotFoundException for a missing file has an empty message, so the path is named here)
    public void GacRemove(string AssemblyPath)
    {
      if (!File.Exists(AssemblyPath)) throw new FileNotFoundException("Cannot find the file " + AssemblyPath, AssemblyPath);
      RunGacutil("-u", AssemblyName.GetAssemblyName(AssemblyPath).FullName.Replace(", ", ","));
    }

    private static void RunGacutil(string command, string target)
    {
      string args = command + " \"" + target + "\"";
      string root = Environment.GetEnvironmentVariable("BRATELIN_GAC_ROOT");
      if (!string.IsNullOrEmpty(root)) args += " -root \"" + root + "\"";

      ProcessStartInfo info = new ProcessStartInfo("gacutil", args);
      info.UseShellExecute = false;
      info.RedirectStandardOutput = true;
      info.RedirectStandardError = true;
      using (Process gacutil = Process.Start(info)) {
        string output = gacutil.StandardOutput.ReadToEnd() + gacutil.StandardError.ReadToEnd();
        gacutil.WaitForExit();
        if (gacutil.ExitCode != 0)
          throw new Exception(output.Trim());
      }
    }
  }
}
