/*
 * Starts the echo server as a child process once for the test class and then talks to it over TCP
 * on localhost port 13000. The tests check the handshake replies, the echoed frames and the lines
 * the server prints. Server collects the process's standard output, and Printed polls that list.
 * Connect raises the shared Clients counter for each connection and waits until "Listening..." has
 * appeared that many times, so every connection in a test must go through Connect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace WebSocketsEchoServer.Tests
{
  // Starts the built server once for the test class and keeps every line it prints.
  public sealed class Server : IDisposable
  {
    readonly Process process = new Process();
    /// <summary>
    /// The output handler adds to this list from another thread while tests read it, so both sides
    /// lock it.
    /// </summary>
    readonly List<string> lines = new List<string>();
    /// <summary>
    /// Counts the connections opened through Connect, which is also the number of "Listening..."
    /// lines expected so far.
    /// </summary>
    public int Clients;

    public Server()
    {
      process.StartInfo = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "WebSocketsEchoServer.dll")) { RedirectStandardOutput = true };
      process.OutputDataReceived += (sender, e) => { lock (lines) lines.Add(e.Data); };
      process.Start();
      // Asynchronous reading needs the process to be started already, so it comes after Start.
      process.BeginOutputReadLine();
    }

    public bool Printed(string line, int times = 1)
    {
      // Only exact line matches count, so times can wait for the nth repeat of a line. For
      // example, the third client waits for three "Listening..." lines. Returns false after 10
      // seconds.
      return SpinWait.SpinUntil(() => { lock (lines) return lines.Count(l => l == line) >= times; }, 10000);
    }

    public void Dispose()
    {
      process.Kill();
      // Waits after Kill so the process has ended before the fixture is gone.
      process.WaitForExit();
    }
  }

  public class ProgramTests : IClassFixture<Server>
  {
    /// <summary>
    /// {0} takes the Sec-WebSocket-Key and {1} the version.
    /// </summary>
    const string Rfc6455Request = "GET / HTTP/1.1\r\nHost: example.com\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: {0}\r\nSec-WebSocket-Version: {1}\r\n\r\n";
    /// <summary>
    /// The eight bytes after the blank line are the Hixie-76 key body, and the expected reply ends
    /// with the 16-byte answer derived from it.
    /// </summary>
    const string Hixie76Request = "GET / HTTP/1.1\r\nHost: example.com\r\nConnection: Upgrade\r\nSec-WebSocket-Key2: 12998 5 Y3 1  .P00\r\nUpgrade: WebSocket\r\nSec-WebSocket-Key1: 4 @1  46546xW%0l 1 5\r\nOrigin: http://example.com\r\n\r\n^n:ds[4U";
    const string Refused = "GET / HTTP/1.1\r\nHost: example.com\r\n\r\n";

    readonly Server server;

    public ProgramTests(Server server)
    {
      this.server = server;
    }

    // The server stops its listener after each client, so wait until it listens again for the
    // next one, and retry while the listener is still being restarted.
    NetworkStream Connect()
    {
      // The first connection waits for one "Listening..." line, the second for two, and so on.
      Assert.True(server.Printed("Listening...", ++server.Clients));
      for (int tries = 0; ; tries++)
      {
        try
        {
          NetworkStream stream = new TcpClient("127.0.0.1", 13000).GetStream();
          // A missing reply fails the test after five seconds instead of hanging it.
          stream.ReadTimeout = 5000;
          return stream;
        }
        catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionRefused && tries < 100)
        {
          Thread.Sleep(50);
        }
      }
    }

    // Sends the text as one write of Latin-1 bytes and returns the one reply, or "" once closed.
    static string Send(NetworkStream stream, string text)
    {
      // Latin-1 maps each character 0–255 to one byte, so frame bytes such as \xFF and \x81 pass
      // through unchanged.
      byte[] bytes = Encoding.Latin1.GetBytes(text);
      stream.Write(bytes, 0, bytes.Length);
      bytes = new byte[1024];
      // A single Read returns whatever arrived, up to 1024 bytes. It returns 0 once the server
      // closes, giving "".
      return Encoding.Latin1.GetString(bytes, 0, stream.Read(bytes, 0, bytes.Length));
    }

    [Fact]
    public void ListensOnPort13000()
    {
      using (NetworkStream stream = Connect())
        Assert.True(server.Printed("Connected...", server.Clients));
    }

    [Theory]
    [InlineData("13", "dGhlIHNhbXBsZSBub25jZQ==", "s3pPLMBiTxaQ9kYGzzhZRbK+xOo=")]
    [InlineData("8", "x3JJHMbDL1EzLkh9GBhXDw==", "HSmrc0sMlYUkAGmm5OPpG2HaGWk=")]
    public void AnswersRfc6455Handshake(string version, string key, string accept)
    {
      using (NetworkStream stream = Connect())
        Assert.Equal(
          "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n",
          Send(stream, string.Format(Rfc6455Request, key, version)));
    }

    [Fact]
    public void AnswersHixie76Handshake()
    {
      using (NetworkStream stream = Connect())
        Assert.Equal(
          "HTTP/1.1 101 WebSocket Protocol Handshake\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Origin: http://example.com\r\nSec-WebSocket-location: ws://example.com/\r\n\r\n8jKS'y:G*Co,Wxa-",
          Send(stream, Hixie76Request));
    }

    [Fact]
    public void ClosesOtherRequestsWithoutReply()
    {
      // A Key1 without a space goes first, so the client after it shows the server lived on.
      foreach (string request in new[] { Hixie76Request.Replace("4 @1  46546xW%0l 1 5", "4@146546xW%0l15"), Refused })
        using (NetworkStream stream = Connect())
          Assert.Equal("", Send(stream, request));
    }

    [Fact]
    public void EchoesEachMessageAndPrintsItsText()
    {
      using (NetworkStream stream = Connect())
      {
        Send(stream, Hixie76Request);
        // Hixie-76 messages are framed as 0x00, the text, then 0xFF.
        Assert.Equal("\0hello\xFF", Send(stream, "\0hello\xFF"));
        Assert.Equal("\0second\xFF", Send(stream, "\0second\xFF"));
      }
      Assert.True(server.Printed("hello"));
      Assert.True(server.Printed("second"));

      // RFC 6455 frames come back unmasked: a masked "Hello", then 126 bytes behind a 16-bit length.
      string text = new string('a', 126);
      using (NetworkStream stream = Connect())
      {
        Send(stream, string.Format(Rfc6455Request, "dGhlIHNhbXBsZSBub25jZQ==", "13"));
        // 0x85 is the mask bit plus length 5. The reply's 0x05 has no mask bit and carries plain
        // text.
        Assert.Equal("\x81\x05Hello", Send(stream, "\x81\x85\x37\xFA\x21\x3D\x7F\x9F\x4D\x51\x58"));
        // 0xFE is the mask bit plus 126, meaning a 16-bit length follows, here 0x007E = 126. The
        // all-zero mask leaves the payload unchanged.
        Assert.Equal("\x81\x7E\0\x7E" + text, Send(stream, "\x81\xFE\0\x7E\0\0\0\0" + text));
      }
      Assert.True(server.Printed("Hello"));
      Assert.True(server.Printed(text));
    }

    [Fact]
    public void ServesTheNextClientAfterOneIsRefusedOrLeaves()
    {
      using (NetworkStream refused = Connect())
        Assert.Equal("", Send(refused, Refused));
      // One resets the connection after its handshake.
      using (NetworkStream reset = Connect())
      {
        Send(reset, string.Format(Rfc6455Request, "dGhlIHNhbXBsZSBub25jZQ==", "13"));
        // Closing with a zero timeout drops the connection abruptly instead of shutting it down.
        reset.Socket.Close(0);
      }
      // Two more handshakes succeeding show the server recovered from both the refused and the
      // reset client.
      for (int client = 0; client < 2; client++)
        using (NetworkStream stream = Connect())
          Assert.StartsWith("HTTP/1.1 101 Switching Protocols\r\n", Send(stream, string.Format(Rfc6455Request, "dGhlIHNhbXBsZSBub25jZQ==", "13")));
    }
  }
}
