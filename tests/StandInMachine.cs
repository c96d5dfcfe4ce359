using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GARVIDEX.TSV.Tests
{
  /// <summary>
  /// The stand-in machine of stubs/ on a port of its own, in a new folder that is the working directory while it runs.
  /// </summary>
  public sealed class StandInMachine : IDisposable
  {
    readonly string _previousDirectory = Environment.CurrentDirectory;
    readonly string _directory = Directory.CreateTempSubdirectory("jofemar").FullName;
    readonly List<string> _output = new List<string>();
    readonly Process _process;

    public StandInMachine()
    {
      Port = Path.Combine(_directory, "port");
      _process = Start("JofemarMachine.dll", Port);
      _process.OutputDataReceived += (sender, e) =>
      {
        lock (_output)
        {
          // A null Data at the end of the stream is kept as an empty line.
          _output.Add(e.Data ?? "");
        }
      };
      _process.BeginOutputReadLine();
      Assert.True(WaitFor("Ready"));
      Environment.CurrentDirectory = _directory;
    }

    public string Port { get; }

    public void Type(string command)
    {
      _process.StandardInput.WriteLine(command);
    }

    /// <summary>
    /// Waits until the machine has printed lines holding these texts, in this order.
    /// </summary>
    public bool WaitFor(params string[] texts)
    {
      // Makes up to 200 tries 50 ms apart, about 10 seconds. The whole output since start is
      // searched, so lines printed before the call count too, and one line can match at most one
      // text.
      for (int wait = 0; wait < 200; wait++)
      {
        lock (_output)
        {
          int found = 0;
          foreach (string line in _output)
          {
            if (found < texts.Length && line.Contains(texts[found]))
              found++;
          }
          if (found == texts.Length)
            return true;
        }
        Thread.Sleep(50);
      }
      return false;
    }

    public static (string Output, string Error) RunTestVend(params string[] args)
    {
      using (Process process = Start("testvend.dll", args))
      {
        // Standard error is read in the background while standard output is read to its end, so a
        // full pipe cannot stall the child.
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (output, error.Result);
      }
    }

    static Process Start(string assembly, params string[] args)
    {
      var info = new ProcessStartInfo("dotnet")
      {
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true
      };
      info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assembly));
      foreach (string arg in args)
        info.ArgumentList.Add(arg);
      return Process.Start(info);
    }

    public void Dispose()
    {
      Environment.CurrentDirectory = _previousDirectory;
      _process.Kill(true);
      _process.WaitForExit();
      Directory.Delete(_directory, true);
    }
  }
}
