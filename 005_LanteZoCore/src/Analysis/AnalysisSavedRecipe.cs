/*
 * Serializes a saved analysis recipe to a bounded JSON payload and reads it back, and turns it
 * into a filter limited to its roots; the recipe holds a name, a query, a case flag, a
 * presentation metric and a set of root ids. Create, CompileFor, Encode and Decode each run
 * Validate, so a recipe that passes through these methods meets the same limits. A SHA-256
 * fingerprint over the selected roots' bindings, together with the session id and epoch, ties a
 * recipe to one captured location set. BelongsTo compares these values, and CompileFor refuses a
 * recipe that does not match.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LanteZo.Core.Analysis;

internal sealed record AnalysisSavedRecipe(Guid Id,string Name,Guid Session,long Epoch,ImmutableArray<string> RootIds,string ScopeFingerprint,string Query,bool CaseSensitive,AnalysisMetric PresentationMetric){
 /// <summary>
 /// Upper bound in bytes on an encoded recipe. Encode checks it after writing, Decode checks it
 /// before parsing, and the recipe collection passes it as the read limit.
 /// </summary>
 internal const int MaximumBytes=131072;
 /// <summary>
 /// Exact set of top-level JSON property names. Decode rejects unknown or repeated names and
 /// requires all eleven.
 /// </summary>
 private static readonly ImmutableHashSet<string> Fields=ImmutableHashSet.Create(StringComparer.Ordinal,"schema","kind","id","name","session","epoch","roots","scopeFingerprint","query","caseSensitive","metric");
 internal static AnalysisSavedRecipe Create(Guid id,string name,SessionIdentity identity,ImmutableArray<RootBinding> roots,ImmutableArray<string> selectedRoots,string query,bool caseSensitive,AnalysisMetric metric){
  // The fingerprint comes from the current bindings. A selected id with no active binding yields
  // an empty fingerprint, which Validate rejects because it is not 64 characters long.
  var r=new AnalysisSavedRecipe(id,name,identity.SessionId,identity.Epoch,selectedRoots,Fingerprint(roots,selectedRoots),query,caseSensitive,metric);r.Validate();return r;
 }
 internal ScopedFilter CompileFor(SessionIdentity identity,ImmutableArray<RootBinding> roots){
  Validate();if(!BelongsTo(identity,roots))throw new InvalidOperationException("This recipe belongs to a different captured location set. Open its captured analysis or save a new recipe for this one.");
  // An unknown or invalid time zone id falls back to UTC. Parse is told through the `zone is not
  // null` argument whether the real zone was found.
  TimeZoneInfo? zone;try{zone=TimeZoneInfo.FindSystemTimeZoneById(identity.TimeZoneId);}catch(Exception x) when(x is TimeZoneNotFoundException or InvalidTimeZoneException){zone=null;}
  return new(AnalysisFilter.Parse(Query,zone??TimeZoneInfo.Utc,CaseSensitive,false,roots,null,zone is not null,null),RootIds.ToImmutableHashSet(StringComparer.Ordinal));
 }
 /// <summary>
 /// All three values must match. Because the fingerprint is recomputed here, a selected root that
 /// was removed, deactivated or rebound with different hashed fields makes the recipe stop
 /// belonging.
 /// </summary>
 internal bool BelongsTo(SessionIdentity identity,ImmutableArray<RootBinding> roots)=>identity.SessionId==Session&&identity.Epoch==Epoch&&Fingerprint(roots,RootIds)==ScopeFingerprint;
 internal byte[] Encode(){
  Validate();using var stream=new MemoryStream();using var json=new Utf8JsonWriter(stream);
  // Epoch is written as an invariant-culture decimal string rather than a JSON number, which is
  // the form Decode demands. The size limit is checked only after Flush, so the whole payload is
  // counted.
  json.WriteStartObject();json.WriteString("schema","1");json.WriteString("kind","analysis-saved-recipe");json.WriteString("id",Id.ToString("D"));json.WriteString("name",Name);json.WriteString("session",Session.ToString("D"));json.WriteString("epoch",Epoch.ToString(System.Globalization.CultureInfo.InvariantCulture));json.WriteStartArray("roots");foreach(var root in RootIds)json.WriteStringValue(root);json.WriteEndArray();json.WriteString("scopeFingerprint",ScopeFingerprint);json.WriteString("query",Query);json.WriteBoolean("caseSensitive",CaseSensitive);json.WriteString("metric",MetricText(PresentationMetric));json.WriteEndObject();json.Flush();if(stream.Length>MaximumBytes)throw Invalid();return stream.ToArray();
 }
 /// <summary>
 /// Reads a recipe exactly as Encode writes it: every field once, schema 1, and a recipe that
 /// passes Validate.
 /// </summary>
 internal static AnalysisSavedRecipe Decode(byte[] payload){
  // Rejects null, empty and oversized payloads before any parsing.
  if(payload is null||payload.Length is<1 or>MaximumBytes)throw Invalid();
  try{
   // MaxDepth 4 allows the root object and the roots array but refuses deeper nesting. Malformed
   // JSON raises JsonException, which the catch below turns into the format error.
   using var document=JsonDocument.Parse(payload,new JsonDocumentOptions{MaxDepth=4});var root=document.RootElement;
   if(root.ValueKind!=JsonValueKind.Object)throw Invalid();var seen=new HashSet<string>(StringComparer.Ordinal);
   foreach(var property in root.EnumerateObject())if(!Fields.Contains(property.Name)||!seen.Add(property.Name))throw Invalid();
   // Unknown and repeated names are already rejected, so an equal count means every expected field
   // is present and the GetProperty calls below cannot miss.
   if(seen.Count!=Fields.Count)throw Invalid();
   string Text(string name){var e=root.GetProperty(name);return e.ValueKind==JsonValueKind.String?e.GetString()!:throw Invalid();}
   if(Text("schema")!="1"||Text("kind")!="analysis-saved-recipe")throw Invalid();
   // NumberStyles.None refuses signs and whitespace, and the round-trip comparison refuses
   // non-canonical forms. For example, "007" parses to 7, but 7 prints as "7", so it fails. A
   // value of 0 passes here and is rejected by Validate.
   var epochText=Text("epoch");if(!long.TryParse(epochText,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var epoch)||epoch.ToString(System.Globalization.CultureInfo.InvariantCulture)!=epochText)throw Invalid();
   var list=root.GetProperty("roots");if(list.ValueKind!=JsonValueKind.Array)throw Invalid();var roots=ImmutableArray.CreateBuilder<string>();
   // Stops at 32 entries while reading, so a long array is never fully collected; Validate
   // enforces the same cap.
   foreach(var item in list.EnumerateArray()){if(roots.Count>=32)throw Invalid();roots.Add(item.ValueKind==JsonValueKind.String?item.GetString()!:throw Invalid());}
   var caseSensitive=root.GetProperty("caseSensitive");if(caseSensitive.ValueKind is not(JsonValueKind.True or JsonValueKind.False))throw Invalid();
   var metric=Text("metric")switch{"file-size"=>AnalysisMetric.FileSize,"unique-file-size"=>AnalysisMetric.UniqueFileSize,"on-disk"=>AnalysisMetric.OnDisk,"files"=>AnalysisMetric.Files,_=>throw Invalid()};
   var recipe=new AnalysisSavedRecipe(IdText(root.GetProperty("id")),Text("name"),IdText(root.GetProperty("session")),epoch,roots.ToImmutable(),Text("scopeFingerprint"),Text("query"),caseSensitive.GetBoolean(),metric);
   recipe.Validate();return recipe;
  }catch(JsonException){throw Invalid();}
 }
 private void Validate(){
  // Name: at most 120 characters and 240 UTF-8 bytes, already trimmed, no control characters.
  // Query: at most 8192 UTF-8 bytes, no NUL. Root ids: 1 to 32, distinct under ordinal comparison,
  // each at most 256 bytes with no control characters. Fingerprint: exactly 64 lowercase hex
  // digits, as Fingerprint produces.
  if(Id==Guid.Empty||Session==Guid.Empty||Epoch<1||!Enum.IsDefined(PresentationMetric)||ScopeFingerprint is not{Length:64}||!ScopeFingerprint.All(char.IsAsciiHexDigitLower)||!BoundedText(Name,240)||Name.Length>120||Name!=Name.Trim()||Name.Any(char.IsControl)||!BoundedText(Query,8192)||Query.Contains('\0')||RootIds.IsDefaultOrEmpty||RootIds.Length>32||RootIds.Any(id=>!BoundedText(id,256)||id.Any(char.IsControl))||RootIds.Distinct(StringComparer.Ordinal).Count()!=RootIds.Length)throw Invalid();
  // Parses the query against UTC with no root bindings and discards the result, so the query is
  // put through the parser whenever a recipe is validated.
  AnalysisFilter.Parse(Query,TimeZoneInfo.Utc,CaseSensitive,false,null,null,true,null);
 }
 private static string Fingerprint(ImmutableArray<RootBinding> roots,ImmutableArray<string> selected){
  if(selected.IsDefaultOrEmpty||selected.Length>32)throw Invalid();using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
  // Each field is a 4-byte little-endian UTF-16 length (-1 for null), followed by its UTF-16
  // little-endian code units, hashed in blocks of 128 units through a 256-byte stack buffer. The
  // length prefix keeps boundaries unambiguous: "ab","c" hashes as 2,a,b,1,c while "a","bc" hashes
  // as 1,a,2,b,c.
  static void Field(string? value,IncrementalHash h){Span<byte> length=stackalloc byte[4];BinaryPrimitives.WriteInt32LittleEndian(length,value?.Length??-1);h.AppendData(length);if(value is null)return;Span<byte> buffer=stackalloc byte[256];const int UnitsPerBlock=128;for(var i=0;i<value.Length;){var n=Math.Min(UnitsPerBlock,value.Length-i);for(var j=0;j<n;j++)BinaryPrimitives.WriteUInt16LittleEndian(buffer[(j*2)..],value[i+j]);h.AppendData(buffer[..(n*2)]);i+=UnitsPerBlock;}}
  // Ids are sorted ordinally, so selection order does not change the hash. A selected id without
  // an active binding returns an empty string, which never equals a validated 64-digit
  // fingerprint.
  foreach(var id in selected.OrderBy(i=>i,StringComparer.Ordinal)){var root=roots.FirstOrDefault(r=>r.Id==id&&r.Disposition==AnalysisRootDisposition.Active);if(root is null)return string.Empty;Field(root.Id,hash);Field(root.Scheme,hash);Field(root.CanonicalLocator,hash);Field(root.SourceIdentity,hash);Field(root.ObservedObjectIdentity,hash);Field(root.ConnectionIdentityReference,hash);Field(((int)root.Kind).ToString(System.Globalization.CultureInfo.InvariantCulture),hash);Field(((int)root.NameRules).ToString(System.Globalization.CultureInfo.InvariantCulture),hash);}
  // Lowercased to match the lowercase hex rule in Validate.
  return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
 }
 /// <summary>
 /// The limit applies both to the UTF-16 length and to the UTF-8 byte count. Blank or
 /// whitespace-only text is refused.
 /// </summary>
 private static bool BoundedText(string text,int max)=>text is not null&&text.Length<=max&&!string.IsNullOrWhiteSpace(text)&&AnalysisPrivateInventoryStore.WellFormedText(text)&&Encoding.UTF8.GetByteCount(text)<=max;
 /// <summary>
 /// Guid.ToString("D") emits lowercase, so uppercase or otherwise non-canonical text fails the
 /// round-trip comparison even though TryParseExact accepts it.
 /// </summary>
 private static Guid IdText(JsonElement value){var text=value.GetString();if(!Guid.TryParseExact(text,"D",out var id)||id==Guid.Empty||text!=id.ToString("D"))throw Invalid();return id;}
 private static string MetricText(AnalysisMetric metric)=>metric switch{AnalysisMetric.FileSize=>"file-size",AnalysisMetric.UniqueFileSize=>"unique-file-size",AnalysisMetric.OnDisk=>"on-disk",AnalysisMetric.Files=>"files",_=>throw Invalid()};
 private static InvalidDataException Invalid()=>new("The saved recipe has an unsupported or invalid format.");
 /// <summary>
 /// Items whose node root is outside the recipe's root ids evaluate to False without consulting the
 /// filter.
 /// </summary>
 internal sealed class ScopedFilter(AnalysisFilter filter,ImmutableHashSet<string> roots){internal AnalysisFilterNeeds Needs=>filter.Needs;internal bool Includes(string rootId)=>roots.Contains(rootId);internal AnalysisTruth Evaluate(AnalysisFilterItem item)=>Includes(item.Node.RootId)?filter.Evaluate(item):AnalysisTruth.False;}
}
