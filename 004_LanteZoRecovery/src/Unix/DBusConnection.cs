/*
 * Speaks the D-Bus wire protocol over a Unix stream socket, blocking on every step. Connect runs
 * the text handshake through SendLine and ReadLine, then sends the bus's Hello through CallRaw,
 * which is the only way messages go out. CallRaw reads messages through ReadMessage until the
 * reply carrying its serial arrives. ReadMessage takes bytes from the shared _pending buffer and
 * descriptors from the _descriptors queue, both of which Fill feeds. The serial counter and
 * buffers have no locking, so one call runs at a time.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Recovery.Unix;

/// <summary>
/// A connection to a D-Bus message bus over its Unix socket: EXTERNAL authentication with descriptor
/// passing agreed, the bus's Hello, then one method call at a time, each waiting for its reply.
/// Disposing it ends a call in progress with a transport failure.
/// </summary>
internal sealed class DBusConnection : IDisposable
{
    /// <summary>
    /// Message type codes of the D-Bus wire format.
    /// </summary>
    private const byte MethodCall = 1, MethodReturn = 2, Error = 3;
    private readonly Socket _socket;
    private readonly int _maxReply;
    /// <summary>
    /// Bytes received past the end of the message being read wait here for the next ReadMessage.
    /// </summary>
    private readonly List<byte> _pending = [];
    /// <summary>
    /// Descriptors arrive with socket reads; ReadMessage takes as many as its header states, in
    /// arrival order.
    /// </summary>
    private readonly Queue<int> _descriptors = new();
    /// <summary>
    /// Pre-incremented per call, so the first serial is 1; a message without a reply-serial field
    /// reads as 0 and can never match.
    /// </summary>
    private uint _serial;
    /// <summary>
    /// Set to 1 only once, through Interlocked, so Dispose can run from the cancellation callback
    /// on another thread.
    /// </summary>
    private int _disposed;

    private DBusConnection(Socket socket, int maxReply)
    {
        _socket = socket;
        _maxReply = maxReply;
    }

    /// <summary>The name the bus gave this connection.</summary>
    public string UniqueName { get; private set; } = "";

    private int Handle => (int)_socket.SafeHandle.DangerousGetHandle();

    public static DBusConnection Connect(string socketPath, int maxReplyBytes, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        var connection = new DBusConnection(socket, maxReplyBytes);
        try
        {
            // Cancellation disposes the connection, which shuts the socket down and makes a
            // blocking connect or receive fail, so a silent bus cannot stall the handshake.
            using (cancellation.Register(connection.Dispose))
            {
                socket.Connect(new UnixDomainSocketEndPoint(socketPath));
                // EXTERNAL takes the effective user id as hex of its decimal ASCII digits: uid
                // 1000 is sent as 31303030.
                var uid = Convert.ToHexString(Encoding.ASCII.GetBytes(UnixNative.EffectiveUser().ToString(CultureInfo.InvariantCulture)));
                // The leading NUL is the single byte the protocol expects before any
                // authentication text.
                connection.SendLine("\0AUTH EXTERNAL " + uid);
                if (!connection.ReadLine().StartsWith("OK ", StringComparison.Ordinal)) throw new IOException("The system bus refused LanteZo's authentication.");
                // Descriptor passing must be agreed before BEGIN; calls later send and receive
                // descriptors.
                connection.SendLine("NEGOTIATE_UNIX_FD");
                if (connection.ReadLine() != "AGREE_UNIX_FD") throw new IOException("The system bus does not pass file descriptors.");
                connection.SendLine("BEGIN");
                // Hello must be the first message; its reply body is the unique name, and that
                // reply must come from the bus itself.
                var hello = connection.CallRaw("org.freedesktop.DBus", "/org/freedesktop/DBus", "org.freedesktop.DBus", "Hello", "", new DBusWriter(), null, "org.freedesktop.DBus");
                connection.UniqueName = hello.Body().String();
            }
            // A cancellation that fired after the last blocking step still fails the connect, and
            // the catch disposes the connection.
            cancellation.ThrowIfCancellationRequested();
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Handshake lines carry no descriptor.
    /// </summary>
    private void SendLine(string line) => UnixNative.Send(Handle, Encoding.ASCII.GetBytes(line + "\r\n"), null);

    private string ReadLine()
    {
        var line = new StringBuilder();
        var one = new byte[1];
        var descriptors = new List<int>();
        while (true)
        {
            // Reads one byte at a time so nothing past the line end leaves the socket; after BEGIN
            // the binary messages follow and must remain for Fill.
            if (UnixNative.Receive(Handle, one, descriptors) <= 0) throw new IOException("The system bus closed the connection.");
            // A line ends at CRLF, and the CR is dropped from the result.
            if (one[0] == '\n' && line.Length > 0 && line[^1] == '\r') return line.ToString(0, line.Length - 1);
            // A line longer than 512 characters fails instead of growing without bound.
            if (line.Length > 512) throw new IOException("The system bus sent an overlong line.");
            line.Append((char)one[0]);
        }
    }

    /// <summary>
    /// Calls <paramref name="member"/> and waits for its reply, passing <paramref name="descriptor"/>
    /// as the body's handle 0 when given. A reply must come from <paramref name="expectedSender"/>
    /// when one is named; an error reply becomes a <see cref="DBusException"/>.
    /// </summary>
    public DBusReply CallRaw(string destination, string path, string @interface, string member, string signature,
        DBusWriter body, SafeFileHandle? descriptor, string? expectedSender)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // Each call gets a fresh serial, which is the only thing that ties a reply to it.
        var serial = ++_serial;
        var header = new DBusWriter();
        // Fixed header: l for little endian, message type, flags 0, protocol version 1, then body
        // length and serial before the field array.
        header.Byte((byte)'l');
        header.Byte(MethodCall);
        header.Byte(0);
        header.Byte(1);
        header.UInt32((uint)body.Length);
        header.UInt32(serial);
        // Each field is a struct on an 8-byte boundary: code byte, variant signature, value. Codes
        // 1, 2, 3 and 6 are path, interface, member and destination.
        var fields = header.BeginArray(8);
        void Field(byte code, string type, Action write)
        {
            header.Pad(8);
            header.Byte(code);
            header.Signature(type);
            write();
        }
        Field(1, "o", () => header.String(path));
        Field(2, "s", () => header.String(@interface));
        Field(3, "s", () => header.String(member));
        Field(6, "s", () => header.String(destination));
        // Field 8 carries the body signature and is left out for an empty body.
        if (signature.Length > 0) Field(8, "g", () => header.Signature(signature));
        // Field 9 gives the number of descriptors sent with the message, which here is always one.
        if (descriptor is not null) Field(9, "u", () => header.UInt32(1));
        header.EndArray(fields, 8);
        // The body starts on an 8-byte boundary after the field array, the same rule ReadMessage
        // applies to replies.
        header.Pad(8);
        var message = new byte[header.Length + body.Length];
        header.Written.CopyTo(message);
        body.Written.CopyTo(message.AsSpan(header.Length));
        // The descriptor goes out in the same send as the bytes, so it travels with this message.
        UnixNative.Send(Handle, message, descriptor is null ? null : (int)descriptor.DangerousGetHandle());
        while (true)
        {
            var reply = ReadMessage(out var type, out var replySerial, out var errorName);
            // Anything but a return or error carrying this serial is skipped. Its descriptors were
            // already dequeued for it, so they are closed here and never reach a later message.
            if (type is not (MethodReturn or Error) || replySerial != serial)
            {
                // Signals and other traffic are no answer to this call; what they carried is closed.
                foreach (var fd in reply.Fds) UnixNative.Close(fd);
                continue;
            }
            // The sender is checked before the error case, so an error from another sender raises
            // IOException, not DBusException.
            if (expectedSender is not null && reply.Sender != expectedSender)
            {
                foreach (var fd in reply.Fds) UnixNative.Close(fd);
                throw new IOException("A D-Bus reply came from an unexpected sender.");
            }
            if (type == Error)
            {
                foreach (var fd in reply.Fds) UnixNative.Close(fd);
                // The error text is the body's leading string when the signature starts with one,
                // otherwise the error name itself.
                var text = reply.Signature.StartsWith('s') ? reply.Body().String() : errorName;
                throw new DBusException(errorName ?? "org.freedesktop.DBus.Error.Failed", text ?? "", reply.Sender);
            }
            // Descriptors in the returned reply are left open for the caller.
            return reply;
        }
    }

    private DBusReply ReadMessage(out byte type, out uint replySerial, out string? errorName)
    {
        // The first 16 bytes hold the endianness mark, the type, the body length at offset 4 and
        // the field array length at offset 12.
        Fill(16);
        var head = _pending.GetRange(0, 16).ToArray();
        // Only little-endian messages are read.
        if (head[0] != 'l') throw new IOException("The system bus sent a big-endian message.");
        var bodyLength = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(4));
        var fieldsLength = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(12));
        // The body starts after the field array, rounded up to 8: 61 bytes of fields give (16 + 61
        // + 7) / 8 * 8 = 80.
        var bodyStart = (16 + (long)fieldsLength + 7) / 8 * 8;
        var total = bodyStart + bodyLength;
        // The size is checked before Fill, so an oversized announced length fails before it is
        // buffered; the limit is maxReplyBytes plus 4096.
        if (total > _maxReply + 4096L) throw new IOException("A D-Bus message exceeded LanteZo's limit.");
        Fill((int)total);
        var message = _pending.GetRange(0, (int)total).ToArray();
        // Only this message's bytes are removed; anything after it stays for the next read.
        _pending.RemoveRange(0, (int)total);
        type = message[1];
        replySerial = 0;
        errorName = null;
        string sender = "", signature = "";
        uint descriptors = 0;
        // The reader spans offsets 16 up to the end of the field array.
        var fields = new DBusReader(message, 16, 16 + (int)fieldsLength);
        while (fields.Remaining > 0)
        {
            fields.Pad(8);
            if (fields.Remaining <= 0) break;
            var code = fields.Byte();
            var valueType = fields.Signature();
            switch (valueType)
            {
                // Codes used: 4 error name, 7 sender, 8 body signature, 5 reply serial, 9
                // descriptor count. Other codes of these types are read and ignored, and any other
                // value type throws.
                case "s" or "o":
                    var text = fields.String();
                    if (code == 4) errorName = text;
                    else if (code == 7) sender = text;
                    break;
                case "g":
                    var value = fields.Signature();
                    if (code == 8) signature = value;
                    break;
                case "u":
                    var number = fields.UInt32();
                    if (code == 5) replySerial = number;
                    else if (code == 9) descriptors = number;
                    break;
                default:
                    throw new IOException("A D-Bus header field had an unexpected type.");
            }
        }
        var fds = new List<int>();
        // Descriptors are taken in arrival order up to the stated count, and fewer are taken when
        // fewer arrived.
        for (var i = 0; i < descriptors && _descriptors.Count > 0; i++) fds.Add(_descriptors.Dequeue());
        return new DBusReply(message, (int)bodyStart, signature, sender, fds);
    }

    private void Fill(int count)
    {
        var chunk = new byte[4096];
        var received = new List<int>();
        // Reads 4096-byte chunks until enough bytes are buffered; a chunk may also hold the start
        // of the next message.
        while (_pending.Count < count)
        {
            var read = UnixNative.Receive(Handle, chunk, received);
            // Descriptors are queued before the closed-connection check, so any that came with a
            // final read are still closed by Dispose.
            foreach (var fd in received) _descriptors.Enqueue(fd);
            received.Clear();
            if (read <= 0) throw new IOException("The system bus closed the connection.");
            _pending.AddRange(chunk.AsSpan(0, read).ToArray());
        }
    }

    public void Dispose()
    {
        // Only the first call does the work.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Shutdown wakes a thread blocked in a receive on this socket; errors from a socket that
        // is already broken or disposed are ignored.
        try { _socket.Shutdown(SocketShutdown.Both); } catch (SocketException) { } catch (ObjectDisposedException) { }
        _socket.Dispose();
        while (_descriptors.TryDequeue(out var fd)) UnixNative.Close(fd);
    }
}
