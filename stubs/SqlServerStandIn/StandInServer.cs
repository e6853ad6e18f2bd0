// Stand-in for SQL Server: the in-process entry that starts the TDS listener on loopback and stops it.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

/// <summary>A running stand-in: a TDS listener on 127.0.0.1 in front of a SQLite-backed engine.</summary>
public sealed class StandInServer : IDisposable
{
    private readonly SqliteEngine engine;
    private readonly TcpListener listener;
    private readonly string user;
    private readonly string password;
    private readonly HashSet<TcpClient> clients = [];
    private int nextSpid = 50;
    private int active;

    private StandInServer(SqliteEngine engine, string user, string password, int port)
    {
        this.engine = engine;
        this.user = user;
        this.password = password;
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = AcceptAsync();
    }

    /// <summary>The TCP port it listens on.</summary>
    public int Port { get; }

    /// <summary>
    /// Starts a stand-in that accepts the given SQL login, on the given port (0 picks a free one).
    /// Databases live in SQLite files under dataDirectory, or in memory without it. Each seed file
    /// runs first, split at GO lines; a failing batch stops the start with an exception.
    /// </summary>
    public static StandInServer Start(string user, string password, int port = 0, string? dataDirectory = null, IEnumerable<string>? seedFiles = null)
    {
        var engine = new SqliteEngine(dataDirectory);
        try
        {
            foreach (var file in seedFiles ?? []) Seed(engine, file);
            return new StandInServer(engine, user, password, port);
        }
        catch
        {
            engine.Dispose();
            throw;
        }
    }

    /// <summary>Stops listening, closes the connections and disposes the engine.</summary>
    public void Dispose()
    {
        listener.Stop();
        lock (clients)
            foreach (var client in clients) client.Dispose();
        SpinWait.SpinUntil(() => Volatile.Read(ref active) == 0, TimeSpan.FromSeconds(5));
        engine.Dispose();
    }

    private static void Seed(ISqlEngine engine, string file)
    {
        var session = new Session("master");
        var batch = new StringBuilder();
        int lineNumber = 0, batchStart = 1;
        foreach (var line in File.ReadLines(file).Append("GO"))
        {
            lineNumber++;
            if (!line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase))
            {
                batch.AppendLine(line);
                continue;
            }
            var sql = batch.ToString();
            batch.Clear();
            if (!string.IsNullOrWhiteSpace(sql))
            {
                try
                {
                    engine.ExecuteBatch(session, sql, [], _ => { });
                }
                catch (Exception e)
                {
                    var number = e is SqlServerError s ? $" (error {s.Number})" : "";
                    throw new InvalidOperationException($"Seed file {file}, batch at line {batchStart}{number}: {e.Message}", e);
                }
            }
            batchStart = lineNumber + 1;
        }
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync();
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
                return;
            }
            client.NoDelay = true;
            lock (clients) clients.Add(client);
            Interlocked.Increment(ref active);
            var spid = Interlocked.Increment(ref nextSpid);
            _ = Task.Factory.StartNew(() => Serve(client, spid), TaskCreationOptions.LongRunning);
        }
    }

    private void Serve(TcpClient client, int spid)
    {
        try
        {
            new TdsConnection(client.GetStream(), engine, user, password, spid).Run();
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"Stand-in connection {spid} ended: {e}");
        }
        finally
        {
            lock (clients) clients.Remove(client);
            client.Dispose();
            Interlocked.Decrement(ref active);
        }
    }
}
