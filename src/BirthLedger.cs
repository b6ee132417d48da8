/*
 * Stores one receipt file per birth, linking a source ID and an output ID to a SHA-256 hash of the
 * lineage string. Reserve writes the receipt; Lookup and Reconcile later read it back.
 */
using System; using System.IO; using System.Security.Cryptography; using System.Text;
namespace RenbeNor; internal static class BirthLedger {
 static byte[] Digest(string lineage){using SHA256 h=SHA256.Create();return h.ComputeHash(Encoding.UTF8.GetBytes(lineage));}
 /// <summary>
 /// Writes a fixed 60-byte layout: version 1 (4 bytes), two IDs (12 bytes each) and the digest (32
 /// bytes). The data is written to a unique temp file and flushed to disk before the move, so a
 /// partial file is never seen under the final path. If the move fails, finally removes the temp
 /// file.
 /// </summary>
 internal static void Reserve(string path,ZDOID source,ZDOID output,string lineage){Directory.CreateDirectory(Path.GetDirectoryName(path));string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(var file=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))using(var w=new BinaryWriter(file)){w.Write(1);w.Write(source.UserID);w.Write(source.ID);w.Write(output.UserID);w.Write(output.ID);w.Write(Digest(lineage));w.Flush();file.Flush(true);}File.Move(temp,path);}finally{if(File.Exists(temp))File.Delete(temp);}}
 /// <summary>
 /// Returns false for a lineage or source mismatch. It also returns false when matches rejects the
 /// stored output ID.
 /// </summary>
 internal static bool Reconcile(string path,ZDOID source,string lineage,Func<ZDOID,bool> matches){var expected=Lookup(path,source,lineage);return expected!=ZDOID.None&&matches(expected);}
 /// <summary>
 /// A file of the wrong size or version throws. A lineage digest that does not match gives None
 /// instead. A null source skips the source check.
 /// </summary>
 internal static ZDOID Lookup(string path,ZDOID? source,string lineage){using var file=File.OpenRead(path);using var r=new BinaryReader(file);if(file.Length!=60||r.ReadInt32()!=1)throw new InvalidDataException("Invalid lifecycle receipt.");var receiptSource=new ZDOID(r.ReadInt64(),r.ReadUInt32());var expected=new ZDOID(r.ReadInt64(),r.ReadUInt32());byte[] a=Digest(lineage),b=r.ReadBytes(a.Length);for(int i=0;i<a.Length;i++)if(a[i]!=b[i])return ZDOID.None;return source==null||receiptSource==source.Value?expected:ZDOID.None;}
}
