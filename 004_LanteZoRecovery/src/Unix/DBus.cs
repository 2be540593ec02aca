/*
 * Carries D-Bus error replies as IOExceptions, whose error name can be turned into a plain
 * explanation of why the permissions service refused a change. It also holds a small set of
 * decoded D-Bus value types, and a reply record that keeps the whole message buffer together with
 * where its body begins.
 */
using System.Collections.Generic;

namespace LanteZo.Recovery.Unix;

/// <summary>An error reply from a D-Bus service.</summary>
public sealed class DBusException : global::System.IO.IOException
{
  public DBusException(string name, string message)
      : base(message)
  {
    this.Name = name;
    this.Sender = "";
  }

  /// <summary>
  /// Chains to the public constructor, which sets Sender to empty, and then replaces it with the
  /// given sender.
  /// </summary>
  internal DBusException(string name, string message, string sender)
      : this(name, message)
      => this.Sender = sender;

  /// <summary>
  /// The bus error name that PermissionsRefusal matches on; any unmatched name yields just the
  /// message.
  /// </summary>
  public string Name { get; }
  internal string Sender { get; }

  /// <summary>Names the permissions boundary instead of the bus spelling.</summary>
  public string PermissionsRefusal => this.Name switch
  {
    "System.Error.EXDEV" => "The permissions service sees a different mount for this item than LanteZo does, for example because LanteZo runs in another mount namespace or container, or the file system changed. Start LanteZo from your desktop session and inspect the item again. (" + this.Message + ")",
    "System.Error.EOPNOTSUPP" => "The permissions service does not change items on this kind of mount, such as an ID-mapped mount. (" + this.Message + ")",
    "System.Error.EPERM" or "System.Error.EACCES" => "The permissions service did not accept this LanteZo process or request. Use the installed LanteZo from your desktop session. (" + this.Message + ")",
    "System.Error.ESTALE" => "The item changed after LanteZo reviewed it. Inspect it again. (" + this.Message + ")",
    "System.Error.EROFS" => "The item is on a read-only mount. (" + this.Message + ")",
    "System.Error.EMLINK" => "Another name refers to this file, so only a change that removes access can be approved. (" + this.Message + ")",
    _ => this.Message,
  };
}

/// <summary>A decoded D-Bus value.</summary>
internal abstract record DBusValue
{
  public sealed record Str(string Value) : DBusValue;
  public sealed record Bool(bool Value) : DBusValue;
  public sealed record Int32(int Value) : DBusValue;
  /// <summary>
  /// Entries stay an ordered list of pairs, so duplicate keys are kept rather than merged.
  /// </summary>
  public sealed record Dict(IReadOnlyList<(string Key, DBusValue Value)> Entries) : DBusValue;
}

/// <summary>A reply message with the offset of its body, its body signature, its sender and the descriptors it carried.</summary>
internal sealed record DBusReply(byte[] Message, int BodyStart, string Signature, string Sender, List<int> Fds)
{
  /// <summary>
  /// Each call makes a new reader at BodyStart in the full message, so the body can be read more
  /// than once.
  /// </summary>
  public DBusReader Body() => new DBusReader(Message, BodyStart, null);
}
