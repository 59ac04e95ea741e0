using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using Peaksimple;
using PipeServer;
using Xunit;

// All tests share the fixed pipe names, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ConnectorTests
{
    // Serves one client with the stand-in on a thread, runs the job through a connected connector,
    // and checks that the stand-in sees the client go after Disconnect.
    private static void WithStandIn(Action<PeaksimpleConnector> job)
    {
        Thread server = new Thread(new DataSystem().ServeClient) { IsBackground = true };
        server.Start();
        PeaksimpleConnector connector = new PeaksimpleConnector();
        connector.Connect();
        try { job(connector); }
        finally { connector.Disconnect(); }
        Assert.True(server.Join(5000));
    }

    // A raw peer on the pipes: takes the greeting and one TestCall request, answers with the given
    // bytes (none when null) after the delay, answers a second request with the second bytes when
    // given, then waits for the client to close.
    private static Thread Peer(byte[] reply, int delay = 0, byte[] second = null)
    {
        Thread peer = new Thread(() =>
        {
            // A client that left early ends the peer; the test's asserts report why.
            try
            {
                using (NamedPipeServerStream requests = new NamedPipeServerStream("PeaksimplePipe", PipeDirection.In))
                using (NamedPipeServerStream replies = new NamedPipeServerStream("PeaksimplePipeRespond", PipeDirection.Out))
                {
                    requests.WaitForConnection();
                    replies.WaitForConnection();
                    byte[] buffer = new byte[5];
                    int got = 0, read;
                    while (got < 5 && (read = requests.Read(buffer, got, 5 - got)) > 0) got += read;
                    Thread.Sleep(delay);
                    if (reply != null) replies.Write(reply, 0, reply.Length);
                    if (second != null && requests.Read(buffer, 0, 4) > 0) replies.Write(second, 0, second.Length);
                    while (requests.Read(buffer, 0, 1) > 0) { }
                }
            }
            catch (IOException) { }
        }) { IsBackground = true };
        peer.Start();
        return peer;
    }

    [Fact]
    public void ConnectAndTestCall()
    {
        WithStandIn(connector => Assert.True(connector.TestCall()));
    }

    [Fact]
    public void LoadControlFileTellsWhetherTheFileExists()
    {
        File.WriteAllText("control.con", "");
        // A name over 126 chars needs the high length byte.
        string longName = new string('c', 130) + ".con";
        File.WriteAllText(longName, "");
        WithStandIn(connector =>
        {
            Assert.Equal(1, connector.LoadControlFile(longName));
            Assert.Equal(1, connector.LoadControlFile("control.con"));
            Assert.Equal(0, connector.LoadControlFile("missing.con"));
        });
    }

    [Fact]
    public void SetRunningStartsAndStopsEachChannel()
    {
        WithStandIn(connector =>
        {
            connector.SetRunning(1, true);
            connector.SetRunning(2, true);
            connector.SetRunning(2, false);
            Assert.True(connector.IsRunning(1));
            Assert.False(connector.IsRunning(2));
        });
    }

    [Fact]
    public void ReadDataHandsOutTheWaitingSamples()
    {
        WithStandIn(connector =>
        {
            connector.SetRunning(3, true);
            Thread.Sleep(500);
            connector.SetRunning(3, false);
            short waiting = connector.IsDataAvailable(3);
            Assert.True(waiting > 0);
            int[] values;
            Assert.Equal(waiting, connector.ReadData(3, out values));
            Assert.Equal(Enumerable.Range(3000, waiting), values);
            Assert.Equal(0, connector.IsDataAvailable(3));
        });
    }

    [Fact]
    public void WithoutServerCallsAndConnectFail()
    {
        PeaksimpleConnector connector = new PeaksimpleConnector { TimeOut = 0.2 };
        Assert.Throws<NoConnectionException>(() => connector.TestCall());
        Assert.Throws<ConnectionFailedException>(() => connector.Connect());
        Assert.Throws<ConnectionFailedException>(() => connector.Connect("otherhost"));
    }

    [Theory]
    [InlineData(null, typeof(ConnectionTimeOutException))]
    [InlineData(new byte[] { 6, 0, 28, 8, 0, 0 }, typeof(ConnectionResponseLengthException))]
    [InlineData(new byte[] { 5, 0, 27, 8, 0 }, typeof(ConnectionResponseMessageException))]
    [InlineData(new byte[] { 5, 0, 28, 0, 0 }, typeof(ConnectionTestCallException))]
    public void BadReplyThrowsItsOwnType(byte[] reply, Type expected)
    {
        Thread peer = Peer(reply);
        PeaksimpleConnector connector = new PeaksimpleConnector { TimeOut = 2 };
        connector.Connect();
        try { Assert.Throws(expected, () => connector.TestCall()); }
        finally { connector.Disconnect(); }
        Assert.True(peer.Join(5000));
    }

    [Fact]
    public void SilentTestCallWithoutReplyAndDisconnectAfterIt()
    {
        Thread peer = Peer(null);
        PeaksimpleConnector connector = new PeaksimpleConnector { TimeOut = 2 };
        connector.Connect();
        Assert.False(connector.DoTestCall(true));
        // The read still pending ends when Disconnect closes the pipe; the process must live on.
        connector.Disconnect();
        Assert.True(peer.Join(5000));
        Thread.Sleep(200);
        Assert.Throws<NoConnectionException>(() => connector.TestCall());
    }

    [Fact]
    public void LateReplyAnswersNoLaterCall()
    {
        Thread peer = Peer(new byte[] { 5, 0, 28, 0, 0 }, 1500, new byte[] { 5, 0, 28, 8, 0 });
        PeaksimpleConnector connector = new PeaksimpleConnector { TimeOut = 0.5 };
        connector.Connect();
        try
        {
            Assert.Throws<ConnectionTimeOutException>(() => connector.TestCall());
            Assert.Throws<ConnectionBusyException>(() => connector.TestCall());
            Thread.Sleep(2000);
            connector.TimeOut = 2;
            Assert.True(connector.TestCall());
        }
        // The peer may still be asleep when an assert fails, so it is waited for here.
        finally { connector.Disconnect(); Assert.True(peer.Join(5000)); }
    }
}
