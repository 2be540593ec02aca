/*
 * Connects a pair of blocking raw streams to the archive protocol through two background threads
 * and two in-memory pipe streams. A reader thread fills pooled chunk buffers from the raw input
 * and passes them through a two-slot queue to Input, which drains each chunk and zeroes it as it
 * goes. Output collects writes into chunk-sized buffers and hands each full or flushed buffer
 * through a one-slot queue to a writer thread, and the caller stays blocked until that write
 * finishes. A failure on either raw stream is captured and rethrown to the next caller of the
 * matching pipe, while cancellation or Dispose stops both threads and zeroes buffered bytes. The
 * file also holds a record of two consent flags and a validated folder delete or rename request.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace LanteZo.Core.Archives;

internal sealed class ArchiveWorkerTransport:IDisposable
{
    /// <summary>
    /// Size of every pooled input buffer and every Output batch; no single raw read or write goes
    /// beyond it.
    /// </summary>
    internal const int MaximumChunkBytes = 65524;
    private readonly Stream rawInput,rawOutput; private readonly CancellationTokenSource stop; private readonly CancellationToken token;
    /// <summary>
    /// The bound of two makes the reader thread block once two chunks are waiting unread, and the
    /// free pool is kept at four buffers or fewer by Recycle.
    /// </summary>
    private readonly BlockingCollection<InputChunk> incoming=new(2); private readonly ConcurrentQueue<byte[]> free=new(); private ExceptionDispatchInfo? inputFailure;
    /// <summary>
    /// Capacity one means at most one write request waits while another is being written.
    /// </summary>
    private readonly BlockingCollection<OutputRequest> outgoing=new(1); private ExceptionDispatchInfo? outputFailure;
    internal Stream Input{get;} internal Stream Output{get;} private int disposed;
    internal ArchiveWorkerTransport(Stream input,Stream output,CancellationToken cancellation)
    {
        // The linked source lets Dispose stop both threads without cancelling the caller's token,
        // and both threads start here, so the transport is live as soon as it is built.
        rawInput=input;rawOutput=output;stop=CancellationTokenSource.CreateLinkedTokenSource(cancellation);token=stop.Token;Input=new Reader(this);Output=new Writer(this);
        var readThread=new Thread(Read){IsBackground=true,Name="LanteZo archive protocol input"};
        var outputThread=new Thread(Write){IsBackground=true,Name="LanteZo archive protocol output"};
        readThread.Start();outputThread.Start();
    }
    private void Read()
    {
        try
        {
            while(true)
            {
                // A pooled buffer is reused when one is available; otherwise a new chunk-sized one
                // is allocated.
                token.ThrowIfCancellationRequested();if(!free.TryDequeue(out var buffer))buffer=new byte[MaximumChunkBytes];var taken=false;
                // The uint cast also rejects negative counts, since -1 becomes 4294967295, which
                // is above 65524. A zero count means end of stream, and the CompleteAdding in
                // finally then lets Input return 0 once the queue is empty.
                try{var count=rawInput.Read(buffer,0,buffer.Length);if((uint)count>buffer.Length)throw new IOException("Archive input returned an invalid byte count.");if(count==0)break;incoming.Add(new(buffer,count),token);taken=true;}
                finally{if(!taken)CryptographicOperations.ZeroMemory(buffer);}
            }
        }
        catch(OperationCanceledException) when(token.IsCancellationRequested){}catch(Exception ex) when(ex is IOException or ObjectDisposedException){Volatile.Write(ref inputFailure,ExceptionDispatchInfo.Capture(ex));}
        finally{incoming.CompleteAdding(); if(token.IsCancellationRequested)ClearInputQueue();}
    }
    private void ClearInputQueue()
    {
        while(incoming.TryTake(out var chunk))CryptographicOperations.ZeroMemory(chunk.Bytes);
        // Pooled buffers are just dropped, because Recycle already zeroed the range they used.
        while(free.TryDequeue(out _)){}
    }
    private void Recycle(InputChunk chunk)
    {
        CryptographicOperations.ZeroMemory(chunk.Bytes.AsSpan(0,chunk.Count));
        // No buffer goes back into the pool after Dispose, and the pool holds at most four.
        if(Volatile.Read(ref disposed)==0&&free.Count<4)free.Enqueue(chunk.Bytes);
    }
    private void Write()
    {
        try
        {
            foreach(var request in outgoing.GetConsumingEnumerable(token))
            {
                Exception? exception=null;bool cancelled=false;
                try
                {
                    // A request with Count 0 and Flush set only flushes, which is what
                    // Output.Flush sends when nothing is pending.
                    try{token.ThrowIfCancellationRequested();if(request.Count!=0)rawOutput.Write(request.Bytes,0,request.Count);if(request.Flush)rawOutput.Flush();}
                    catch(Exception ex) when(ex is IOException or ObjectDisposedException){Volatile.Write(ref outputFailure,ExceptionDispatchInfo.Capture(ex));exception=ex;}
                    catch(OperationCanceledException) when(token.IsCancellationRequested){cancelled=true;}
                }finally{CryptographicOperations.ZeroMemory(request.Bytes.AsSpan(0,request.Count));}
                // After the first failure or cancellation the loop stops, and the finally block
                // fails or cancels every request still queued.
                if(exception!=null){request.Done.TrySetException(exception);break;}
                if(cancelled){request.Done.TrySetCanceled(token);break;}
                request.Done.TrySetResult();
            }
        }
        catch(OperationCanceledException) when(token.IsCancellationRequested){}
        finally{outgoing.CompleteAdding();ClearOutputQueue();}
    }
    private void Send(byte[] bytes,int count,bool flush)
    {
        var request=new OutputRequest(bytes,count,flush,new(TaskCreationOptions.None));var taken=false;
        try
        {
            token.ThrowIfCancellationRequested();Volatile.Read(ref outputFailure)?.Throw();
            // Add throws InvalidOperationException once the writer thread has completed the queue,
            // so the captured output failure is reported if there is one, or else a generic
            // IOException.
            try{outgoing.Add(request,token);taken=true;}catch(InvalidOperationException){Volatile.Read(ref outputFailure)?.Throw();throw new IOException("Archive output stopped.");}
            // The AggregateException is swallowed so that GetResult on the next line rethrows the
            // original exception unwrapped; cancelling the token during the wait still throws
            // OperationCanceledException.
            try{request.Done.Task.Wait(token);}catch(AggregateException){}
            request.Done.Task.GetAwaiter().GetResult();
        }finally{if(!taken)CryptographicOperations.ZeroMemory(bytes);}
    }
    private void ClearOutputQueue()
    {
        while(outgoing.TryTake(out var request))
        {
            CryptographicOperations.ZeroMemory(request.Bytes);
            // Requests still waiting are cancelled if the stop came from cancellation and failed
            // with an IOException otherwise, so no sender blocks forever.
            if(token.IsCancellationRequested)request.Done.TrySetCanceled(token);else request.Done.TrySetException(new IOException("Archive output stopped."));
        }
    }
    private sealed record InputChunk(byte[] Bytes,int Count);private sealed record OutputRequest(byte[] Bytes,int Count,bool Flush,TaskCompletionSource Done);
    private abstract class PipeStream:Stream
    {
        public override bool CanSeek=>false;public override long Length=>throw new NotSupportedException();public override long Position{get=>throw new NotSupportedException();set=>throw new NotSupportedException();}
        public override long Seek(long offset,SeekOrigin origin)=>throw new NotSupportedException();public override void SetLength(long value)=>throw new NotSupportedException();
    }
    private sealed class Reader(ArchiveWorkerTransport owner):PipeStream
    {
        private readonly object gate=new();private ArchiveWorkerTransport owner=owner;private InputChunk? current;private int offset;
        public override bool CanRead=>true;public override bool CanWrite=>false;
        public override int Read(byte[] buffer,int offset,int count)=>Read(buffer.AsSpan(offset,count));
        public override int Read(Span<byte> buffer)
        {
            lock(gate)
            {
                // TryTake returning false means the reader thread finished and the queue is empty,
                // so a captured input failure is rethrown and otherwise 0 signals end of stream.
                owner.token.ThrowIfCancellationRequested();if(buffer.IsEmpty)return 0;if(current==null){if(!owner.incoming.TryTake(out current,-1,owner.token)){Volatile.Read(in owner.inputFailure)?.Throw();return 0;}offset=0;}
                // For example, a 100-byte chunk read with 30-byte buffers returns 30, 30, 30 and
                // then 10, and each copied range is zeroed straight away.
                var count=Math.Min(buffer.Length,current.Count-offset);var source=current.Bytes.AsSpan(offset,count);source.CopyTo(buffer);CryptographicOperations.ZeroMemory(source);offset+=count;
                if(offset==current.Count){owner.Recycle(current);current=null;offset=0;}return count;
            }
        }
        /// <summary>
        /// Called by Dispose to zero any chunk that was only partly read.
        /// </summary>
        internal void Clear(){lock(gate){if(current!=null)CryptographicOperations.ZeroMemory(current.Bytes);current=null;offset=0;}}
        public override void Flush(){}public override void Write(byte[] buffer,int offset,int count)=>throw new NotSupportedException();
    }
    private sealed class Writer(ArchiveWorkerTransport owner):PipeStream
    {
        private readonly object gate=new();private ArchiveWorkerTransport owner=owner;private byte[]? pending;private int length;
        public override bool CanRead=>false;public override bool CanWrite=>true;
        public override void Write(byte[] buffer,int offset,int count)=>Write(buffer.AsSpan(offset,count));
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            lock(gate)
            {
                owner.token.ThrowIfCancellationRequested();while(!buffer.IsEmpty)
                {
                    // The buffer is created lazily and kept for reuse after a successful send. For
                    // example, writing 70000 bytes sends 65524 of them at once and keeps 4476
                    // pending until a flush or more writes.
                    pending??=new byte[MaximumChunkBytes];var count=Math.Min(buffer.Length,MaximumChunkBytes-length);
                    buffer[..count].CopyTo(pending.AsSpan(length));length+=count;buffer=buffer[count..];if(length==MaximumChunkBytes)Send(false);
                }
            }
        }
        /// <summary>
        /// Always sends, even with zero bytes pending, so the raw output is still flushed.
        /// </summary>
        public override void Flush(){lock(gate)Send(true);}
        private void Send(bool flush)
        {
            // Length is reset before sending. If the send fails, pending is dropped so the next
            // write starts a fresh buffer.
            var bytes=pending??[];var count=length;var sent=false;length=0;
            try{owner.Send(bytes,count,flush);sent=true;}finally{if(!sent)pending=null;}
        }
        internal void Clear(){lock(gate){if(pending!=null)CryptographicOperations.ZeroMemory(pending);pending=null;length=0;}}
        public override int Read(byte[] buffer,int offset,int count)=>throw new NotSupportedException();
    }
    public void Dispose()
    {
        // The exchange turns any second Dispose into a no-op. Cancelling first stops both threads
        // before the buffers and queues are zeroed.
        if(Interlocked.Exchange(ref disposed,1)!=0)return;stop.Cancel();
        ((Reader)Input).Clear();((Writer)Output).Clear();ClearInputQueue();ClearOutputQueue();
    }
}
/// <summary>
/// Carries two independent boolean consent flags.
/// </summary>
internal sealed record ArchiveCabConsents(bool OmittedDirectories,bool AdjustedTimes);
internal sealed record ArchiveFolderChange
{
    internal ArchiveFolderChange(ArchiveChangeKind kind,string catalogRevision,string path,string? newPath=null)
    {
        // Only Delete or Rename are accepted, and Delete must have no new path. Trailing slashes
        // are trimmed only after validation, so "a/b/" is stored as "a/b".
        ArchiveWritePolicy.ValidateDigest(catalogRevision);ArchiveWritePolicy.ValidateName(path,ArchiveMemberType.Directory);if(kind is not (ArchiveChangeKind.Delete or ArchiveChangeKind.Rename) || kind==ArchiveChangeKind.Delete && newPath!=null)throw Invalid();if(kind==ArchiveChangeKind.Rename)ArchiveWritePolicy.ValidateName(newPath,ArchiveMemberType.Directory);Kind=kind;CatalogRevision=catalogRevision;Path=path.TrimEnd('/');NewPath=newPath?.TrimEnd('/');
    }
    internal ArchiveChangeKind Kind{get;}internal string CatalogRevision{get;}internal string Path{get;}internal string? NewPath{get;}
    /// <summary>
    /// Every request the constructor rejects raises this same InvalidRequest error.
    /// </summary>
    private static ArchiveWriteException Invalid()=>new(ArchiveWriteReason.InvalidRequest,"The recursive archive operation is invalid.");
}
