/*
 * Takes a command line of the form /c program arguments and, only when it names something under a
 * commands-for-Appinventor folder, starts that program with the rest as arguments without waiting
 * for it; every error goes to standard error.
 */
using System;
using System.Linq;
using System.Diagnostics;

namespace IXRIVEL.SPLASH.AppInventor.Ears
{
    class Program
    {
        static void Main(string[] args)
        {
            try {
              if (args.Length > 1 && args[0] == "/c") {
                String strCommand = string.Empty;
                foreach ( String arg in args) {
                  if (arg != "/c") {
                    // An argument after the program's path keeps its spaces inside quotes.
                    strCommand += (((strCommand.Contains("commands-for-Appinventor") && arg.Contains(" ")) ? "\"" + arg + "\"" : arg) + " ");
                  }
                }
                if (strCommand.Contains("commands-for-Appinventor")) {

                    // specific to the apk bundling request 
                    int index = strCommand.IndexOf(" ",strCommand.IndexOf("\\",strCommand.IndexOf ( "commands-for-Appinventor" ) ));
                    String path = strCommand.Substring(0, index);
                    String arguments = strCommand.Substring(index+1);

                    // -- /c output
                    Console.Error.WriteLine("EARS: --> Request recieved to run a program:");
                    Console.Error.WriteLine("EARS: --> path = " + path);
                    Console.Error.WriteLine("EARS: --> arguments = " + arguments);

                    try {
                      Process p = new Process();
                      p.StartInfo.FileName = path;
                      p.StartInfo.Arguments = arguments;
                      p.StartInfo.UseShellExecute = false;
                      p.Start();
                    } catch (Exception e) {
                      Console.Error.WriteLine("EARS: --> ERROR: " + e.Message);
                    }
                }
              }
            } catch (Exception e) {
                Console.Error.WriteLine("EARS: --> ERROR: " + e.Message);
            }
        }
    }
}
