using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

// Starts the built program of a stand-in in stubs/ on a free port of this machine; Lines holds what it prints.
public sealed class StandIn : IDisposable
{
    public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
    public readonly int Port;
    public readonly List<string> Lines = new List<string>();
    private readonly Process process;

    public StandIn(string name, string arguments)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var program = new DirectoryInfo(Path.Combine(Root, "stubs", name, "bin")).GetFiles(name + ".dll", SearchOption.AllDirectories)
            .OrderBy(file => file.LastWriteTime).Last();
        process = Process.Start(new ProcessStartInfo("dotnet", "\"" + program.FullName + "\" " + string.Format(arguments, Port))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            WorkingDirectory = program.DirectoryName
        });
        // Output lines arrive on another thread, hence the lock, which readers of Lines take as
        // well.
        process.OutputDataReceived += (sender, e) => { lock (Lines) Lines.Add(e.Data); };
        process.BeginOutputReadLine();
        // Retries every 100 ms, up to 300 times or about 30 seconds. After that, or once the
        // process has exited, the connection failure is thrown.
        for (var tries = 0; ; tries++)
        {
            try
            {
                using (new TcpClient("127.0.0.1", Port))
                    return;
            }
            catch (SocketException) when (tries < 300 && !process.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    // The SQL Server stand-in on a fresh database from db/schooldb.sql and db/sample.sql; SCHOOLDB_CONNECTION points at it.
    public static StandIn SqlServer()
    {
        var db = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        var server = new StandIn("SqlServer", "{0} \"" + db + "\" \"" + Path.Combine(Root, "db", "schooldb.sql") + "\" \"" + Path.Combine(Root, "db", "sample.sql") + "\"");
        Environment.SetEnvironmentVariable("SCHOOLDB_CONNECTION", "Data Source=127.0.0.1," + server.Port + ";Initial Catalog=schooldb;User ID=test;Password=test");
        return server;
    }

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
    }

    private static string FindRoot(string dir)
    {
        return Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar)));
    }
}
