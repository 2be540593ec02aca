/*
 * Grants one turn at a time per scan device key, with keys compared ignoring case and at most two
 * keys tracked at once. Each key has a reference count and a one-slot semaphore. AcquireAsync
 * waits for the slot and returns a lease whose Dispose frees it, and dropping the last reference
 * removes the key and disposes its semaphore.
 */
namespace LanteZo.Core.Analysis;

internal static class AnalysisScanDevices{
 private static readonly object Sync=new();
 private static readonly Dictionary<string,Device> Devices=new(StringComparer.OrdinalIgnoreCase);
 public static async Task<IDisposable> AcquireAsync(string key,CancellationToken cancellation){
  if(string.IsNullOrWhiteSpace(key)||key.Length>1024)throw new ArgumentException("A bounded scan device key is required.",nameof(key));Device device;
  lock(Sync){if(!Devices.TryGetValue(key,out device!)){if(Devices.Count>=2)throw new InvalidOperationException("The active scan device budget was reached.");Devices.Add(key,device=new());}device.References++;}
  // If the wait is cancelled or fails, the reference taken above is dropped, so an unused key does
  // not stay in the table.
  try{await device.Turn.WaitAsync(cancellation).ConfigureAwait(false);return new Lease(key,device);}catch{Forget(key,device);throw;}
 }
 private static void Forget(string key,Device device){lock(Sync){if(--device.References!=0)return;Devices.Remove(key);device.Turn.Dispose();}}
 private sealed class Device{public int References;public readonly SemaphoreSlim Turn=new(1,1);}
 /// <summary>
 /// The exchange ensures repeated Dispose calls release the semaphore and the reference only once.
 /// </summary>
 private sealed class Lease(string key,Device device):IDisposable{private int _released;public void Dispose(){if(Interlocked.Exchange(ref _released,1)!=0)return;device.Turn.Release();Forget(key,device);}}
}

/// <summary>
/// Carries the scratch limit that was hit and uses its message as the exception message.
/// </summary>
internal sealed class AnalysisScratchLimitException(AnalysisScratchLimit limit):IOException(limit.Message){internal AnalysisScratchLimit Limit{get;}=limit;}
