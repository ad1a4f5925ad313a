/*
 * Removes and/or installs each named assembly in the GAC through the Publish class. Arguments are
 * read left to right: a flag (-i, -d, -r) switches the mode, and every other argument is treated
 * as an assembly file name and processed in the current mode. Failures are printed, and the loop
 * moves on to the next argument.
 */
using System;
using System.EnterpriseServices.Internal;
using System.IO;

namespace BrateLin
{
  class BrateLinMain
  {
    public enum UtilOperation
    {
      Reinstall = 0,
      Delete = 1,
      Install = 2
    }

    [STAThread]
    static void Main( string[] args )
    {
      UtilOperation operation = UtilOperation.Reinstall;  // default: remove + install

      string asmPath = AppDomain.CurrentDomain.BaseDirectory;

      Publish gacPublisher = new Publish();

      if ( args.Length == 0 ) Console.WriteLine("Using: bratelin.exe <AssemblyName1> [<AssemblyName2> ..]");

      for (int i = 0; i < args.Length; i++) 
      {
        string asm = args[i]; // got assembly filename

        // Flags ignore case and affect only the names that follow them, so "a.dll -d b.dll"
        // reinstalls a.dll and only removes b.dll.
        if ( string.Compare(asm, "-i", true) == 0 ) { operation = UtilOperation.Install; continue; }
        if ( string.Compare(asm, "-d", true) == 0 ) { operation = UtilOperation.Delete;  continue; }
        if ( string.Compare(asm, "-r", true) == 0 ) { operation = UtilOperation.Reinstall; continue; }

        if ( operation == UtilOperation.Reinstall || operation == UtilOperation.Delete ) 
        {
          // Relative names are resolved against the executable's directory, not the working
          // directory; an absolute name is kept as given.
          string assemblyFullName = Path.Combine(asmPath, asm);
          try
          {
            gacPublisher.GacRemove(assemblyFullName);
            Console.WriteLine("Assembly " + asm + " was successfully removed from GAC");
          }
          catch (Exception e)
          {
            // In Reinstall mode a failed removal still goes on to the install below.
            Console.WriteLine(e.Message);
          }
        }

        if ( (operation == UtilOperation.Reinstall || operation == UtilOperation.Install) ) 
        {
          string assemblyFullName = Path.Combine(asmPath, asm);
          try 
          {
            gacPublisher.GacInstall(assemblyFullName);	
            Console.WriteLine("Assembly " + asm + " was successfully installed into GAC");
          }
          catch (Exception e) 
          {
            Console.WriteLine(e.Message);
          }
        }   
      }
    }
  }
}
