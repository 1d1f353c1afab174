/*
 * Starts the CRM server executable under mono on a free local port and waits until it prints its
 * listening line. Every later line it prints is kept as a request record, which CountRequests uses
 * to tell whether a call reached the server. Chain builds a data access chain pointed at that
 * server but does not connect it. Query and Rows turn results into string rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using EvdeFen.Sql;
using MetadataCache;
using Xunit;

public sealed class CrmServerFixture : IDisposable
{
    readonly Process process;
    public readonly string Url;
    public readonly List<string> Requests = new List<string>();

    public CrmServerFixture()
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
        // Port 0 lets the OS pick a free port, which is released again so the server can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = "http://127.0.0.1:" + port;
        string data = Path.Combine(root, "stubs/CrmServer/data.json");
        // The working directory is the root, so the relative path to the executable resolves.
        process = Process.Start(new ProcessStartInfo("mono", "stubs/CrmServer/bin/Release/net48/CrmServer.exe " + port + " " + data)
        {
            WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        });
        var listening = new System.Threading.ManualResetEvent(false);
        // Output is read on another thread, so Requests is locked both here and in CountRequests.
        process.OutputDataReceived += (s, e) =>
        {
            if (e.Data == null) return;
            if (e.Data.StartsWith("listening")) listening.Set();
            else lock (Requests) Requests.Add(e.Data);
        };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        if (!listening.WaitOne(30000)) { Dispose(); throw new InvalidOperationException("The CRM server stand-in did not start."); }
    }

    public int CountRequests(string prefix)
    {
        // Output lines arrive asynchronously, so this gives the log line for the last request time
        // to be read.
        System.Threading.Thread.Sleep(100);
        lock (Requests) return Requests.FindAll(r => r.StartsWith(prefix)).Count;
    }

    public IDataAccess Chain(DataAccessOptions option = DataAccessOptions.Default, string password = "secret")
    {
        IDataAccess chain = DataAccessProvider.CreateDataAccess(option);
        IDataAccess bottom = chain;
        while (bottom.GetNext() != null) bottom = bottom.GetNext();
        var connection = (ConnectionWrapper)bottom;
        connection.SetConnectionProperty("URL", Url);
        connection.SetConnectionProperty("User", "admin");
        connection.SetConnectionProperty("Password", password);
        return chain;
    }

    /// <summary>A connected chain whose connection has the given name, value pairs set.</summary>
    public IDataAccess Connected(params string[] properties)
    {
        IDataAccess chain = Chain();
        IDataAccess bottom = chain;
        while (bottom.GetNext() != null) bottom = bottom.GetNext();
        // Properties come as name, value pairs, so an odd count throws on the last index.
        for (int i = 0; i < properties.Length; i += 2) ((ConnectionWrapper)bottom).SetConnectionProperty(properties[i], properties[i + 1]);
        chain.Connect();
        return chain;
    }

    public static List<string[]> Query(IDataAccess chain, string sql, QueryParameterCollection parameters = null)
    {
        return Rows(chain.ExecuteQuery(new SQLQuery(sql), parameters ?? new QueryParameterCollection(), 0));
    }

    public static List<string[]> Rows(IResultSet result)
    {
        var rows = new List<string[]>();
        int count = result.GetMetadata().Length;
        while (result.Next())
        {
            var row = new string[count];
            // A null value becomes an empty string through Convert.ToString.
            for (int i = 0; i < count; i++) row[i] = Convert.ToString(result.GetValue(i, 16));
            rows.Add(row);
        }
        result.Close();
        return rows;
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited.
        try { process.Kill(); } catch (InvalidOperationException) { }
    }
}

/// <summary>
/// All test classes in the crm collection share one server instance, and xUnit does not run them in
/// parallel with each other.
/// </summary>
[CollectionDefinition("crm")]
public sealed class CrmCollection : ICollectionFixture<CrmServerFixture> { }
