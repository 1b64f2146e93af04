using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace Mirivio.Tests;

/// <summary>
/// A program of the solution started from the test output folder (dotnet {program}.dll), on a free
/// localhost port, with the environment's variables set (or removed, where null); it is up once it
/// says where it listens.
/// </summary>
internal sealed class ProgramProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    internal ProgramProcess(string program, string workingDirectory, IReadOnlyDictionary<string, string?> environment, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // The dll comes from the test output folder, while the process runs in the working
        // directory given by the caller.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
        // The URL goes after the caller's arguments; port 0 lets the operating system choose a
        // free port.
        foreach (var arg in args.Concat(["--urls", "http://127.0.0.1:0"]))
        {
            start.ArgumentList.Add(arg);
        }

        foreach (var (name, value) in environment)
        {
            // A null value removes a variable inherited from this process, rather than setting it
            // to empty.
            if (value == null)
            {
                start.Environment.Remove(name);
            }
            else
            {
                start.Environment[name] = value;
            }
        }

        // RunContinuationsAsynchronously keeps the waiting code from running on the output event's
        // thread.
        var listening = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _process = new Process { StartInfo = start };
        // The handler runs on a background thread, hence the lock. line.Data is null when the
        // stream closes, which is appended as an empty line.
        _process.OutputDataReceived += (_, line) =>
        {
            lock (_output)
            {
                _output.AppendLine(line.Data);
            }

            var match = Regex.Match(line.Data ?? "", @"Now listening on: (http://\S+)");
            if (match.Success)
            {
                // TrySetResult keeps the first match and ignores any later ones.
                listening.TrySetResult(match.Groups[1].Value);
            }
        };
        _process.Start();
        _process.BeginOutputReadLine();
        // Standard error is read as well, though nothing is stored, so the child cannot stall on a
        // full error pipe.
        _process.BeginErrorReadLine();

        // If no address appears within 60 seconds, the process is killed and everything it printed
        // goes into the exception message.
        if (!listening.Task.Wait(TimeSpan.FromSeconds(60)))
        {
            Dispose();
            throw new InvalidOperationException($"{program} did not start:\n{Output}");
        }

        Address = new Uri(listening.Task.Result);
    }

    internal Uri Address { get; }

    internal string Output
    {
        get
        {
            lock (_output)
            {
                return _output.ToString();
            }
        }
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }
}
