/*
 * A WebSocket echo server on TCP port 13000 that serves one client at a time. It reads the
 * client's opening handshake in a single read of up to 1024 bytes and answers it in one of two
 * ways: RFC 6455 style (versions 8 or 13, SHA-1 accept key) or the older hixie-76 style (two
 * numeric keys plus the request's last 8 bytes, hashed with MD5). It then writes each later read
 * back to the client. Main does all of this, and TryDecodeKey turns a hixie-76 key into its
 * number.
 */
using System;
using System.Security.Cryptography;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;

namespace WebSocketsEchoServer
{
  class Program
  {
    static void Main(string[] args)
    {
      // The listener binds on all interfaces; it is started at the top of each loop pass and
      // stopped when the session ends, so each client gets its own Start and Stop.
      TcpListener tl = new TcpListener(IPAddress.Any, 13000);

      while (true)
      {
        Console.WriteLine("Listening...");
        tl.Start();
        using (TcpClient tc = tl.AcceptTcpClient())
        {
          using (NetworkStream ns = tc.GetStream())
          {
            using (StreamReader sr = new StreamReader(ns))
            {
              using (StreamWriter sw = new StreamWriter(ns))
              {
                Console.WriteLine("Connected...");

                int version = 0;
                string key = "";
                string key2 = "";
                string Host = "";
                string Origin = "";

                try
                {
                  // read websocket handshake from client
                  Byte[] bytes = new Byte[1024];
                  // The headers, and for hixie-76 the 8-byte body, are taken from this one read
                  // only.
                  int length = ns.Read(bytes, 0, bytes.Length);
                  // Carriage returns are dropped so that splitting on newline gives the header
                  // lines; lines with no colon past index 0, such as the request line, are
                  // skipped.
                  string data = Encoding.ASCII.GetString(bytes, 0, length).Replace("\r", "");
                  foreach (String line in data.Split('\n'))
                  {
                    Console.WriteLine(line);

                    int keyIndex = line.IndexOf(':');
                    if (keyIndex > 0)
                    {
                      string sKey = line.Substring(0, keyIndex).Trim();
                      string sValue = line.Substring(keyIndex + 1).Trim();

                      // Names match in any case, and a repeated header keeps its last value; Key
                      // and Key1 both fill key because a client sends only one of them.
                      if (sKey.ToLower() == "sec-websocket-key") key = sValue;
                      else if (sKey.ToLower() == "sec-websocket-key1") key = sValue;
                      else if (sKey.ToLower() == "sec-websocket-key2") key2 = sValue;
                      else if (sKey.ToLower() == "host") Host = sValue;
                      else if (sKey.ToLower() == "origin") Origin = sValue;
                      else if (sKey.ToLower() == "sec-websocket-version") int.TryParse(sValue, out version);
                    }
                  }
                  Console.WriteLine("");

                  // write websocket handshake to client
                  bool handshaken = true;
                  uint n1, n2;
                  // Version stays 0 when the header is absent or not a number, which sends the
                  // request to the hixie-76 branch.
                  if (version == 8 || version == 13)
                  {
                    SHA1 sha1 = new SHA1CryptoServiceProvider();
                    // The key plus the protocol's fixed GUID is hashed; the 20-byte SHA-1 digest
                    // becomes 28 base64 characters.
                    byte[] hashBytes = sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5" + "-E914-" + "47DA-95CA-" + "C5AB0DC85" + "B11"));
                    char[] hashChars = new char[1024];
                    int count = Convert.ToBase64CharArray(hashBytes, 0, hashBytes.Length, hashChars, 0);

                    string header = 
                        "HTTP/1.1 101 Switching Protocols\r\n" 
                      + "Upgrade: websocket\r\n" 
                      + "Connection: Upgrade\r\n" 
                      + "Sec-WebSocket-Accept: " + new string(hashChars, 0, count) + "\r\n\r\n";

                    Console.WriteLine(header);
                    Byte[] response = Encoding.ASCII.GetBytes(header);

                    ns.Write(response, 0, response.Length);
                    ns.Flush();
                  }
                  else if (TryDecodeKey(key, out n1) && TryDecodeKey(key2, out n2) && length >= 8)
                  {
                    // assemble byte array to compute challange response
                    byte[] skey = new byte[16];
                    // BitConverter uses machine order, so the reversal makes each number
                    // big-endian on a little-endian machine; for example, 0x01020304 becomes bytes
                    // 01 02 03 04 at offsets 0-3.
                    byte[] n1b = BitConverter.GetBytes(n1);
                    byte[] n2b = BitConverter.GetBytes(n2);
                    Array.Reverse(n1b);
                    Array.Reverse(n2b);
                    n1b.CopyTo(skey, 0);
                    n2b.CopyTo(skey, 4);
                    // Offsets 8-15 take the read's last 8 bytes, the request body; the length
                    // check before this branch keeps the index from going negative.
                    Array.Copy(bytes, length - 8, skey, 8, 8);

                    // compute md5 response
                    MD5 md5 = new MD5CryptoServiceProvider();
                    Byte[] md5r = md5.ComputeHash(skey);

                    // send challange response to client
                    string header = "HTTP/1.1 101 WebSocket Protocol Handshake\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Origin: " + Origin + "\r\nSec-WebSocket-location: ws://" + Host + "/\r\n\r\n";
                    Console.WriteLine(header);
                    Byte[] response = new Byte[header.Length + md5r.Length];
                    Encoding.ASCII.GetBytes(header).CopyTo(response, 0);
                    // ASCII gives one byte per char, so header.Length is also where the 16-byte
                    // digest starts.
                    md5r.CopyTo(response, header.Length);

                    ns.Write(response, 0, response.Length);
                    ns.Flush();
                  }
                  else
                  {
                    // Length is then 0, so the echo loop is skipped and the connection closes.
                    handshaken = false;
                  }

                  // listen and echo websocket input from client
                  bytes = new Byte[1024];
                  length = handshaken ? ns.Read(bytes, 0, bytes.Length) : 0;
                  while (length != 0)
                  {
                    // Each read is taken as one message. hixie-76 wraps it in a start and end marker
                    // byte, echoed as they are. An RFC 6455 client frame, 6 bytes at the least, has a
                    // 2, 4 or 10-byte header and a 4-byte mask before its payload; a server must not
                    // mask, so the payload is unmasked and the header, its mask bit cleared, is moved
                    // up over the mask.
                    int first = 1, last = 1, skip = 0;
                    if ((version == 8 || version == 13) && length >= 6)
                    {
                      // mask is the offset of the masking key. A 7-bit length of 126 adds 2 length
                      // bytes (offset 4), 127 adds 8 (offset 10), and anything else gives offset
                      // 2.
                      int mask = (bytes[1] & 127) == 126 ? 4 : (bytes[1] & 127) == 127 ? 10 : 2;
                      first = mask + 4;
                      last = 0;
                      skip = 4;
                      // For a masked "Hello", length is 11 and first is 6, so bytes 6-10 are XORed
                      // with key bytes 2-5 in turn.
                      for (int i = first; i < length; i++)
                        bytes[i] ^= bytes[mask + (i - first) % 4];
                      bytes[1] &= 127;
                      // Array.Copy handles the overlap, so the 2-byte header lands at bytes 4-5
                      // and the write sends 81 05 Hello.
                      Array.Copy(bytes, 0, bytes, skip, mask);
                    }
                    // With fewer bytes than the framing, an empty string is printed.
                    string input = length >= first + last ? Encoding.UTF8.GetString(bytes, first, length - first - last) : "";
                    Console.WriteLine(input);

                    ns.Write(bytes, skip, length - skip);

                    // A read of 0 means the client closed its side, which ends the loop.
                    length = ns.Read(bytes, 0, bytes.Length);
                  }
                }
                catch (IOException)
                {
                  // A client that resets or drops the connection ends its own session, not the server.
                }

                Console.WriteLine("...Disconnected");
                // Stopping the listener here lets the next pass start it again for a new client.
                tl.Stop();
              }
            }
          }
        }
      }
    }

    // compute key response
    private static bool TryDecodeKey(string key, out uint value)
    {
      // Digits are joined in order and divided by the number of spaces; for example, "4 0 0" gives
      // 400 / 2 = 200.
      value = 0;
      string digits = "";
      int spaces = 0;
      foreach (char c in key)
        if (c >= '0' && c <= '9')
          digits += c;
        else if (c == ' ')
          spaces++;
      long number;
      // False when there are no spaces, no digits, more digits than a long holds, or a quotient
      // above uint.MaxValue; an empty key fails the same way.
      if (spaces == 0 || !long.TryParse(digits, out number) || number / spaces > uint.MaxValue)
        return false;
      value = (uint)(number / spaces);
      return true;
    }
  }
}
