/*
 * Validates a 7z folder's coder graph against structural, size and memory limits, then builds a
 * pull-based chain of decoder streams and exposes the final coder's output as a read-only,
 * forward-only stream. The constructor checks bindings, packed inputs and acyclicity and charges
 * the metadata and heap budget. It then recursively wraps each coder in a Node that enforces its
 * declared size, fed either by other Nodes or by PackRange views of packed streams in the shared
 * source. Every PackRange hashes what passes through it. After the final output has ended and
 * every node and pack reports complete, Witnesses pairs each physical pack with its digest.
 */
using System.Buffers.Binary;
using System.Buffers;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using LanteZo.Core.Archives;
using SharpCompress.Compressors.Filters;
using LanteZo.Stubs.SharpCompress.Filters;
namespace LanteZo.Archives.Writing;
internal sealed class StrictSevenZipFolderDecoder:Stream{
/// <summary>
/// Nodes in build order, which is post-order: a coder's input nodes are added before it, so the
/// final coder's node comes last.
/// </summary>
private readonly List<Node> nodes=[];
/// <summary>
/// Pack ranges in folder order; index i corresponds to PackedInputs[i], which is what packed[input]
/// indexes into.
/// </summary>
private readonly List<PackRange> packs=[];
private readonly Node last;
private bool disposed;
/// <summary>
/// 64 KiB per packed input plus the Heap estimate of every coder, reserved before any decoder is
/// created.
/// </summary>
internal long ReservedDecoderHeapBytes{get;}
/// <summary>
/// Stays false while any packed stream has unread bytes or any node has not reached its declared
/// size and verified its end.
/// </summary>
internal bool Complete=>last.Complete&&nodes.All(node=>node.Complete)&&packs.All(pack=>pack.Complete);
/// <summary>
/// Throws until Complete; each Digest can also throw on a CRC mismatch.
/// </summary>
internal IReadOnlyList<SevenZipPackedWitness> Witnesses{get{ObjectDisposedException.ThrowIf(disposed,this);
if(!Complete)throw Invalid();
return packs.Select(pack=>new SevenZipPackedWitness(pack.Physical,pack.Digest)).ToArray();}}
/// <summary>
/// Requires a readable, seekable source and 1 to 32 coders with one unpacked size each. It also
/// requires exactly total-1 bindings, 1 to 128 packed inputs and a pack slice inside physical. The
/// FirstPack check subtracts rather than adds, so it cannot overflow.
/// </summary>
internal StrictSevenZipFolderDecoder(Stream source,SevenZipRawFolder folder,IReadOnlyList<SevenZipRawPack> physical,SevenZipReadPasswordSession? password,ArchiveWriteBudget budget,CancellationToken ct){ArgumentNullException.ThrowIfNull(source);ct.ThrowIfCancellationRequested();int total=folder.Coders.Count;if(!source.CanRead||!source.CanSeek||total<1||total>32||folder.UnpackedSizes.Count!=total||folder.FinalOutput<0||folder.FinalOutput>=total||folder.Bindings.Count!=total-1||folder.PackedInputs.Count is<1 or>128||folder.FirstPack<0||folder.FirstPack>physical.Count-folder.PackedInputs.Count)throw Invalid();
// starts[i] is the flat index of coder i's first input.
int[] starts=new int[total];int inputs=0;long heap=checked(65536L*folder.PackedInputs.Count);ulong totalOut=0;
// Each coder has one output and four inputs for the method Create hands to StrictBcj2ReadStream,
// otherwise one. Sizes are capped at 80 GiB each and 256 GiB in total: three 80 GiB coders (240
// GiB) pass, and a fourth fails.
for(int i=0;i<total;i++){ct.ThrowIfCancellationRequested();SevenZipCoder? coder=folder.Coders[i];starts[i]=inputs;if(coder is null||coder.Outputs!=1||coder.Inputs!=(SevenZipStrictMetadata.Method(coder)==0x0303011BUL?4:1))throw Invalid();inputs=checked(inputs+coder.Inputs);if(inputs>128)throw Invalid();long size=folder.UnpackedSizes[i];if(size<0||size>85899345920)throw Limit();totalOut=checked(totalOut+(ulong)size);if(totalOut>274877906944)throw Limit();heap=checked(heap+Heap(coder));}
// For each flat input, bound holds the coder feeding it and packed holds its pack index; -1 means
// none. produced marks outputs already consumed.
int[] bound=[.. Enumerable.Repeat(-1,inputs)];int[] packed=[.. Enumerable.Repeat(-1,inputs)];bool[] produced=new bool[total];
// No input or output may be used twice, so each input has at most one producer and each output at
// most one consumer.
foreach(SevenZipBinding binding in folder.Bindings){if(binding.Input<0||binding.Input>=inputs||binding.Output<0||binding.Output>=total||bound[binding.Input]>=0||produced[binding.Output])throw Invalid();bound[binding.Input]=binding.Output;produced[binding.Output]=true;}
// total-1 distinct consumed outputs leave exactly one free, and it must be FinalOutput.
if(produced[folder.FinalOutput]||produced.Count(value=>!value)!=1)throw Invalid();
// A packed input must not also be bound or packed twice, and its bytes must lie at offset 32 or
// later inside the source.
for(int i=0;i<folder.PackedInputs.Count;i++){int input=folder.PackedInputs[i];if(input<0||input>=inputs||bound[input]>=0||packed[input]>=0)throw Invalid();packed[input]=i;SevenZipRawPack pack=physical[folder.FirstPack+i];if(pack.Offset<32||pack.Length<0||pack.Offset>source.Length||pack.Length>source.Length-pack.Offset)throw Invalid();}
// Every input must now have exactly one source.
if(Enumerable.Range(0,inputs).Any(i=>bound[i]<0&&packed[i]<0))throw Invalid();
byte[] admission=new byte[total];
// Depth-first walk where 1 means on the current path and 2 means finished. If coder 0's input is
// bound to coder 1 and coder 1's to coder 0, Admit(0) reaches Admit(1), then meets 0 still marked
// 1 and throws.
void Admit(int index){if(admission[index]==1)throw Invalid();if(admission[index]==2)return;admission[index]=1;for(int i=starts[index];i<starts[index]+folder.Coders[index].Inputs;i++)if(bound[i]>=0)Admit(bound[i]);admission[index]=2;}
// Coders unreachable from the final output are rejected. The password check comes before any
// budget is charged.
Admit(folder.FinalOutput);if(admission.Any(value=>value!=2))throw Invalid();if(folder.Encrypted&&password is null)throw ArchiveWriteException.PasswordRequired();
// Metadata costs 256 per coder plus 128 per pack; two coders and one pack give 640. The heap
// estimate goes to Reserve with the 960 MiB ceiling.
budget.AddMetadata(0,checked(total*256L+folder.PackedInputs.Count*128L));ArchiveWriteBudget.Reserve(budget.RetainedHeapBytes,heap,1006632960L);ReservedDecoderHeapBytes=heap;
byte[] state=new byte[total];Node?[] built=new Node?[total];
// Pack ranges exist first so decode can wire unbound inputs to them. decode repeats the cycle
// guard via state while building nodes post-order.
try{foreach(SevenZipRawPack pack in physical.Skip(folder.FirstPack).Take(folder.PackedInputs.Count))packs.Add(new PackRange(source,pack,ct));Node decode(int index){ct.ThrowIfCancellationRequested();if(state[index]==1)throw Invalid();if(built[index] is Node existing)return existing;state[index]=1;SevenZipCoder coder=folder.Coders[index];Stream[] streams=new Stream[coder.Inputs];long[] lengths=new long[streams.Length];
// Each input stream's Length is collected for the coder's constructor.
for(int i=0;i<streams.Length;i++){int input=starts[index]+i;int bind=bound[input];if(bind>=0){Node node=decode(bind);streams[i]=node;lengths[i]=node.Length;}else{PackRange range=packs[packed[input]];streams[i]=range;lengths[i]=range.Length;}}
// Outputs over 64 MiB may be at most 1000 times their input. With 10 KiB of input, 100 MiB is
// rejected, while 64 MiB stays allowed. Math.Max lets empty input still reach 64 MiB.
long size=folder.UnpackedSizes[index];long sum=lengths.Sum();if(size>67108864L&&size>Math.Max(1L,sum)*1000L)throw Limit();
// If the Node constructor throws, the decoder is in no list yet, so it is disposed here.
Stream decoder=Create(coder,streams,lengths,size,password,ct);try{built[index]=new Node(decoder,size,ct);}catch{decoder.Dispose();throw;}
nodes.Add(built[index]!);state[index]=2;return built[index]!;}
// On any failure, already-built nodes and packs are disposed, and cleanup errors are dropped so
// the original exception propagates.
last=decode(folder.FinalOutput);if(state.Any(value=>value!=2))throw Invalid();}
catch{try{DisposeOwned();}catch{}throw;}}
/// <summary>
/// Returns a heap estimate starting at 256 KiB and validates properties, which are limited to 64
/// bytes with method IDs of 1 to 8 bytes. The LZMA2 byte b gives (2|(b&amp;1))&lt;&lt;(b/2+11): b=0
/// gives 4096, b=28 gives 64 MiB (accepted) and b=29 gives 96 MiB (Limit). LZMA reads a
/// little-endian dictionary with a 4096 floor. Both add dictionary plus 6 MiB. For PPMd, memory
/// must be 2048 to 32 MiB and adds memory plus 1 MiB.
/// </summary>
private static long Heap(SevenZipCoder coder){Span<byte> properties=coder.Properties;if(properties.Length>64||coder.MethodId.Length<1||coder.MethodId.Length>8)throw Invalid();ulong method=SevenZipStrictMetadata.Method(coder);long value=256L<<10;
// These methods must have empty properties; bzip2 adds 10 MiB and deflate 1 MiB. Other branches
// accept one delta byte, check ARM64/RISC-V starts through InitialPosition, accept one fixed zstd
// shape (plus 72 MiB) and bound the AES exponent. Any other method is Unsupported.
if(method is 0x00UL or 0x020302UL or 0x020304UL or 0x040108UL or 0x040202UL or 0x03030103UL or 0x0303011BUL or 0x03030205UL or 0x03030401UL or 0x03030501UL or 0x03030701UL or 0x03030805UL){if(!properties.IsEmpty)throw Unsupported();if(method is 0x040202UL)value+=10L<<20;if(method is 0x040108UL)value+=1L<<20;}
else if(method is 0x03UL){if(properties.Length!=1)throw Invalid();}
else if(method is 0x0A or 0x0B){BranchFilterProperties.InitialPosition(coder.Properties,method==0x0A?3u:1u);}
else if(method is 0x21UL or 0x030101UL){long dictionary;if(method==0x21){if(properties.Length!=1||properties[0]>40)throw Invalid();dictionary=properties[0]==40?uint.MaxValue:(2L|(properties[0]&1L))<<((int)(properties[0]>>1)+11);}else{if(properties.Length!=5||properties[0]>=225)throw Invalid();dictionary=Math.Max(4096L,BinaryPrimitives.ReadUInt32LittleEndian(properties[1..]));}if(dictionary>67108864)throw Limit();value+=dictionary+(6L<<20);}
else if(method==0x030401){if(properties.Length!=5||properties[0] is<2 or>64)throw Invalid();uint memory=BinaryPrimitives.ReadUInt32LittleEndian(properties[1..]);if(memory<2048)throw Invalid();if(memory>33554432)throw Limit();value+=memory+(1L<<20);}
else if(method==0x04f71101){if(properties.Length!=5||properties[0]!=1||properties[1]!=5||properties[3]!=0||properties[4]!=0)throw Unsupported();value+=(8L<<20)+(64L<<20);}
else if(method==0x06f10701){if(properties.Length is<1 or>34)throw Invalid();int exponent=properties[0]&63;if(exponent>24&&exponent!=63)throw Limit();}
else throw Unsupported();
return value;}
/// <summary>
/// Method IDs match Heap, which already vetted the properties. The four-input method receives every
/// source and length.
/// </summary>
private static Stream Create(SevenZipCoder coder,Stream[] sources,long[] lengths,long length,SevenZipReadPasswordSession? password,CancellationToken ct){ulong method=SevenZipStrictMetadata.Method(coder);byte[] properties=coder.Properties;Stream first=sources[0];if(method==0x0303011BUL)return new StrictBcj2ReadStream(sources,lengths,length,ct);
// These filters preserve length, so output must equal input length. Borrowed does not override
// Dispose, so disposing a filter leaves its input to DisposeOwned.
if(method is 0x03UL or 0xA or 0xB or 0x020302UL or 0x020304UL or 0x03030103UL or 0x03030205UL or 0x03030401UL or 0x03030501UL or 0x03030701UL or 0x03030805UL){if(length!=lengths[0])throw Invalid();var borrowed=new Borrowed(first);return method switch{0x03UL=>new DeltaFilter(false,borrowed,properties),0xA=>new BCJFilterARM64(false,borrowed,BranchFilterProperties.InitialPosition(properties,3)),0xB=>new BCJFilterRISCV(false,borrowed,BranchFilterProperties.InitialPosition(properties,1)),0x020302UL=>new SwapFilter(false,borrowed,2),0x020304UL=>new SwapFilter(false,borrowed,4),0x03030103UL=>new BCJFilter(false,borrowed),0x03030205UL=>new BCJFilterPPC(false,borrowed),0x03030401UL=>new BCJFilterIA64(false,borrowed),0x03030501UL=>new BCJFilterARM(false,borrowed),0x03030701UL=>new BCJFilterARMT(false,borrowed),_=>new BCJFilterSPARC(false,borrowed)};}
// Bzip2 and zstd get no output length; the wrapping Node enforces it. The LZMA-family stream gets
// the same 64 MiB dictionary cap as Heap.
return method switch{0x00UL=>lengths[0]==length?StrictSevenZipHeaderDecoder.Copy(first,length,ct):throw Invalid(),0x21UL or 0x030101UL=>new StrictLzmaReadStream(first,properties,method==0x21,lengths[0],length,ct,67108864),0x030401UL=>new StrictPpmdReadStream(first,properties,lengths[0],length,ct),0x040108UL=>new StrictDeflateReadStream(first,lengths[0],length,ct),0x040202UL=>new StrictBzip2ReadStream(first,lengths[0],ct),0x04f71101UL=>new StrictZstdReadStream(first,lengths[0],ct),0x06f10701UL=>StrictSevenZipHeaderDecoder.Aes(first,lengths[0],length,properties,password,ct),_=>throw Unsupported()};}
/// <summary>
/// Reverse build order disposes each consumer before its inputs. Every dispose is attempted even if
/// an earlier one throws.
/// </summary>
private void DisposeOwned(){Exception? first=null;for(int i=nodes.Count-1;i>=0;i--)try{nodes[i].Dispose();}catch(Exception exception){first??=exception;}nodes.Clear();
foreach(PackRange pack in packs)try{pack.Dispose();}catch(Exception exception){first??=exception;}packs.Clear();
// The first failure is rethrown with its original stack trace.
if(first is not null)ExceptionDispatchInfo.Capture(first).Throw();}
// Once the final output has ended, an inner coder whose consumer stopped exactly at its declared size
// (LZMA2 over AES ends at its own end marker) is probed for its end too; leftover output is invalid.
public override int Read(Span<byte> buffer){ObjectDisposedException.ThrowIf(disposed,this);int read=last.Read(buffer);if(read==0&&last.Complete)foreach(var node in nodes)if(!node.Complete&&node.ReadByte()!=-1)throw Invalid();return read;}public override int Read(byte[] b,int o,int c)=>Read(b.AsSpan(o,c));protected override void Dispose(bool disposing){if(disposing&&!disposed){disposed=true;DisposeOwned();}base.Dispose(disposing);}
/// <summary>
/// Length and Position mirror the final node; writing and seeking are unsupported.
/// </summary>
public override bool CanRead=>!disposed;public override bool CanWrite=>false;public override bool CanSeek=>false;public override long Length=>last.Length;public override long Position{get=>last.Position;set=>throw new NotSupportedException();}public override void Flush(){}public override long Seek(long o,SeekOrigin s)=>throw new NotSupportedException();public override void SetLength(long n)=>throw new NotSupportedException();public override void Write(byte[] b,int o,int c)=>throw new NotSupportedException();
/// <summary>
/// The three failure kinds map onto distinct ArchiveWriteReason values.
/// </summary>
private static ArchiveWriteException Invalid()=>new(ArchiveWriteReason.InvalidConfiguration,"The 7z graph has invalid bindings, sizes, incomplete nodes or trailing input.");private static ArchiveWriteException Unsupported()=>new(ArchiveWriteReason.UnsupportedFeature,"The 7z graph method or properties need a separately qualified decoder profile.");private static ArchiveWriteException Limit()=>new(ArchiveWriteReason.LimitExceeded,"The complete 7z graph exceeds its size, work, expansion or simultaneous decoder-memory budget.");
/// <summary>
/// Node passes out at most length bytes through a 65524-byte buffer. A zero or oversized read
/// before the end throws. At the end it asks the decoder for one more byte: any data is trailing
/// output and invalid, otherwise the node becomes Complete. After any exception every later read
/// throws. Dispose wipes the buffer, which has held decoded bytes.
/// </summary>
private sealed class Node:Stream{private Stream decoder;private long length;private CancellationToken token;private readonly byte[] bytes=new byte[65524];private long position;private bool disposed,failed;public Node(Stream decoder,long length,CancellationToken ct){this.decoder=decoder;this.length=length;token=ct;}internal bool Complete{get;private set;}public override int Read(Span<byte> buffer){ObjectDisposedException.ThrowIf(disposed,this);token.ThrowIfCancellationRequested();if(failed)throw Invalid();if(buffer.IsEmpty||Complete)return 0;try{int limit=(int)Math.Min(Math.Min(buffer.Length,bytes.Length),length-position);if(limit==0){if(decoder.Read(bytes,0,1)!=0)throw Invalid();Complete=true;return 0;}int count=decoder.Read(bytes,0,limit);if(count<=0||count>limit)throw Invalid();bytes.AsSpan(0,count).CopyTo(buffer);position+=count;return count;}catch{failed=true;throw;}}public override int ReadByte(){Span<byte> value=stackalloc byte[1];return Read(value)==0?-1:value[0];}public override int Read(byte[] buffer,int offset,int count)=>Read(buffer.AsSpan(offset,count));protected override void Dispose(bool disposing){if(disposing&&!disposed){disposed=true;try{decoder.Dispose();}finally{CryptographicOperations.ZeroMemory(bytes);}}base.Dispose(disposing);}public override bool CanRead=>!disposed;public override bool CanWrite=>false;public override bool CanSeek=>false;public override long Length=>length;public override long Position{get=>position;set=>throw new NotSupportedException();}public override void Flush(){}public override long Seek(long o,SeekOrigin s)=>throw new NotSupportedException();public override void SetLength(long n)=>throw new NotSupportedException();public override void Write(byte[] b,int o,int c)=>throw new NotSupportedException();}
/// <summary>
/// Digest demands a full read and a matching CRC when one is declared. The hex string is cached
/// because GetHashAndReset clears the hash.
/// </summary>
private sealed class PackRange:Stream{private Stream source;private SevenZipRawPack physical;private CancellationToken token;private readonly IncrementalHash hash;private ArchiveCrc32 crc;private long position;private string? digest;private bool disposed;public PackRange(Stream source,SevenZipRawPack physical,CancellationToken ct){this.source=source;this.physical=physical;token=ct;hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);}internal SevenZipRawPack Physical=>physical;internal bool Complete=>position==physical.Length;internal string Digest{get{if(!Complete||physical.Crc32 is uint expected&&expected!=crc.Value)throw Invalid();return digest??=Convert.ToHexString(hash.GetHashAndReset());}}
/// <summary>
/// Position is reset before every read because all ranges share one source stream and coders
/// interleave their reads. SHA-256 and CRC32 see exactly the bytes handed out.
/// </summary>
public override int Read(Span<byte> buffer){ObjectDisposedException.ThrowIf(disposed,this);token.ThrowIfCancellationRequested();if(buffer.IsEmpty||Complete)return 0;int limit=(int)Math.Min(Math.Min(buffer.Length,65524),physical.Length-position);source.Position=checked(physical.Offset+position);int count=source.Read(buffer[..limit]);if(count<=0||count>limit)throw Invalid();hash.AppendData(buffer[..count]);crc.Append(buffer[..count]);position+=count;return count;}public override int ReadByte(){Span<byte> value=stackalloc byte[1];return Read(value)==0?-1:value[0];}public override int Read(byte[] b,int o,int c)=>Read(b.AsSpan(o,c));protected override void Dispose(bool disposing){if(disposing&&!disposed){disposed=true;hash.Dispose();}base.Dispose(disposing);}public override bool CanRead=>!disposed;public override bool CanWrite=>false;public override bool CanSeek=>false;public override long Length=>physical.Length;public override long Position{get=>position;set=>throw new NotSupportedException();}public override void Flush(){}public override long Seek(long o,SeekOrigin s)=>throw new NotSupportedException();public override void SetLength(long n)=>throw new NotSupportedException();public override void Write(byte[] b,int o,int c)=>throw new NotSupportedException();}
/// <summary>
/// Forwards reads only; read-only and non-seekable whatever the input supports.
/// </summary>
private sealed class Borrowed(Stream input):Stream{public override int Read(byte[] b,int o,int c)=>input.Read(b,o,c);public override int Read(Span<byte> b)=>input.Read(b);public override bool CanRead=>input.CanRead;public override bool CanWrite=>false;public override bool CanSeek=>false;public override long Length=>input.Length;public override long Position{get=>input.Position;set=>throw new NotSupportedException();}public override void Flush(){}public override long Seek(long o,SeekOrigin s)=>throw new NotSupportedException();public override void SetLength(long n)=>throw new NotSupportedException();public override void Write(byte[] b,int o,int c)=>throw new NotSupportedException();}
}
