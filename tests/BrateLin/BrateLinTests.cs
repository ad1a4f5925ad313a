/*
 * Builds small assemblies with Reflection.Emit in a scratch folder made for each test instance,
 * calls BrateLin's non-public static Main through reflection with Console.Out captured, and then
 * checks both the printed messages and whether a matching .dll appears under the scratch GAC
 * folder. The constructor sets the process-wide environment variable before any test runs, and
 * Dispose clears it and deletes the whole folder, installed files included.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

namespace BackEnd.Tests.BrateLin
{
  // Runs BrateLin's own Main against a scratch GAC root (BRATELIN_GAC_ROOT), never the system GAC.
  public class BrateLinTests : IDisposable
  {
    readonly string dir = Path.Combine(Path.GetTempPath(), "bratelin-" + Guid.NewGuid().ToString("N"));

    public BrateLinTests()
    {
      Directory.CreateDirectory(dir);
      // The Publish stub passes this folder to gacutil as -root, so installs land inside dir and
      // are removed with it in Dispose.
      Environment.SetEnvironmentVariable("BRATELIN_GAC_ROOT", Path.Combine(dir, "gac"));
    }

    public void Dispose()
    {
      Environment.SetEnvironmentVariable("BRATELIN_GAC_ROOT", null);
      Directory.Delete(dir, true);
    }

    // A small assembly written to the scratch folder, strong-named with the test key when signed is true.
    string MakeAssembly(string name, bool signed)
    {
      AssemblyName an = new AssemblyName(name) { Version = new Version(1, 0, 0, 0) };
      string key = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "brateLin", "test.snk");
      // The key file is read from data/brateLin beside the test binaries; an unsigned assembly
      // gets no key pair and so no strong name, which the refusal test needs.
      if (signed) an.KeyPair = new StrongNameKeyPair(File.ReadAllBytes(key));
      AssemblyBuilder ab = AppDomain.CurrentDomain.DefineDynamicAssembly(an, AssemblyBuilderAccess.Save, dir);
      ab.DefineDynamicModule(name + ".dll", name + ".dll");
      ab.Save(name + ".dll");
      return Path.Combine(dir, name + ".dll");
    }

    string RunMain(params string[] args)
    {
      // Main is non-public, so it is reached by reflection; an exception thrown inside it arrives
      // wrapped in a TargetInvocationException.
      MethodInfo main = Assembly.Load("BrateLin").GetType("BrateLin.BrateLinMain").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
      TextWriter old = Console.Out;
      StringWriter output = new StringWriter();
      Console.SetOut(output);
      try { main.Invoke(null, new object[] { args }); }
      finally { Console.SetOut(old); }
      return output.ToString();
    }

    bool InGac(string name)
    {
      string gac = Path.Combine(dir, "gac");
      // The search is recursive because gacutil files an assembly in nested folders under the
      // root; only the file name is matched.
      return Directory.Exists(gac) && Directory.GetFiles(gac, name + ".dll", SearchOption.AllDirectories).Length > 0;
    }

    [Fact]
    public void InstallThenDeleteStrongNamedAssembly()
    {
      string lib = MakeAssembly("BrateLinSigned", true);
      Assert.Contains("BrateLinSigned.dll was successfully installed into GAC", RunMain("-i", lib));
      Assert.True(InGac("BrateLinSigned"));
      Assert.Contains("successfully removed", RunMain("-d", lib));
      Assert.False(InGac("BrateLinSigned"));
    }

    [Fact]
    public void UnsignedAssemblyIsRefusedAndNextNameStillInstalled()
    {
      string plain = MakeAssembly("BrateLinPlain", false), lib = MakeAssembly("BrateLinSigned2", true);
      // Both paths go in one call: refusing the first must not stop the second from being
      // installed.
      string output = RunMain("-i", plain, lib);
      Assert.Contains("without a strong name", output);
      Assert.False(InGac("BrateLinPlain"));
      Assert.True(InGac("BrateLinSigned2"));
    }
  }
}
