using System;
using System.Threading.Tasks;

// Compile-only placeholder until the sync issue is done.
internal static class NotesAccountSync
{
  internal sealed class Note
  {
    public string id { get; set; }
    public string body { get; set; }
    public long created { get; set; }
    public bool image { get; set; }
    public bool pinned { get; set; }
    public int repeat { get; set; }
    public bool deleted { get; set; }
    public string photo { get; set; }
  }
  internal static bool Configured { get { return false; } }
  internal static string ReadCode() { throw new NotImplementedException(); }
  internal static string NewCode() { throw new NotImplementedException(); }
  internal static int CodeStrength(string code) { throw new NotImplementedException(); }
  internal static Task<bool> HasRemoteKey() { throw new NotImplementedException(); }
  internal static Task Configure(string code) { throw new NotImplementedException(); }
  internal static Task Exchange() { throw new NotImplementedException(); }
}
