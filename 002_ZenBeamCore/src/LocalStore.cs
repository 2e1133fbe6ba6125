/*
 * Keeps one data folder's settings, its identity (a self-signed RSA certificate, a pairing code
 * and a list of people) and its history. Identity and history go through WindowsProtection, while
 * settings are stored as plain JSON. The constructor loads each file or creates defaults. Each
 * change takes the gate lock, updates memory, then rewrites the affected file through Atomic.
 * Getters hand out copies taken under the lock. StartFreshWithBackup builds a new store beside the
 * folder, swaps it in and keeps the old folder as a backup.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
namespace ZenBeam.Core;
public sealed class LocalStore : IDisposable
{
 readonly object gate=new();
 readonly string root;
 Vault vault;
 /// <summary>
 /// Set only after the constructor finishes, so Atomic rewrites all three files only once vault,
 /// Settings and history exist.
 /// </summary>
 bool loaded;
 public X509Certificate2 Certificate{get;}
 public string Id{get;}
 public Preferences Settings{get;private set;}
 public string Code{get{lock(gate) return vault.Code;}}
 public Person[] People{get{lock(gate) return vault.People.ToArray();}}
 List<HistoryEntry> history;
 public List<HistoryEntry> History{get{lock(gate) return [..history];}}
 public LocalStore(string root)
 {
  this.root=Path.GetFullPath(root);
  Directory.CreateDirectory(this.root);
  var pref=Path.Combine(root,"settings.json");
  Settings=File.Exists(pref)?JsonSerializer.Deserialize<Preferences>(File.ReadAllText(pref)):new();
  Settings.Validate();
  var ident=Path.Combine(root,"identity.dat");
  // A decryption failure surfaces here as ProtectedDataUnavailableException.
  if(File.Exists(ident))vault=JsonSerializer.Deserialize<Vault>(WindowsProtection.Unprotect(File.ReadAllBytes(ident)));
  else
  {
   using var rsa=RSA.Create(3072);
   // Validity starts a day back and runs ten years. The key-usage extension is marked critical.
   using var cert=new CertificateRequest("CN=ZenBeam",rsa,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1){CertificateExtensions={new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment|X509KeyUsageFlags.DigitalSignature,true)}}.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1),DateTimeOffset.UtcNow.AddYears(10));
   // Saved at once, while loaded is still false, so only identity.dat is written.
   vault=new(Convert.ToBase64String(cert.Export(X509ContentType.Pfx)),NewCode(),[]);SaveVault();
  }
  var hist=Path.Combine(root,"history.dat");
  history=File.Exists(hist)?JsonSerializer.Deserialize<List<HistoryEntry>>(WindowsProtection.Unprotect(File.ReadAllBytes(hist))):[];
  Certificate=new(Convert.FromBase64String(vault.Certificate),(string?)null,X509KeyStorageFlags.UserKeySet);
  // Uppercase hex of the SHA-256 of the DER certificate, 64 characters long.
  Id=Fingerprint(Certificate);
  loaded=true;
 }

 public static string StartFreshWithBackup(string directory)
 {
  string path=Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
  // GetDirectoryName returns null for a drive root, so a root is rejected.
  if(Path.GetDirectoryName(path)==null||!Directory.Exists(path))throw new IOException("A valid existing ZenBeam data folder is required.");
  if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Cannot reset a linked data folder. Choose a separate data folder instead.");

  // The eight GUID hex characters keep two resets within the same second apart.
  var stamp=DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")[..8];
  string replacement=path+".new-"+stamp,backup=path+".backup-"+stamp;
  // Create a usable identity first. If this fails, current data has not been moved.
  using(new LocalStore(replacement)){}
  Directory.Move(path,backup);
  // If the swap fails, the old folder is moved back and the error rethrown. The replacement folder
  // is left behind.
  try{Directory.Move(replacement,path);}catch{Directory.Move(backup,path);throw;}
  return backup;
 }

 /// <summary>
 /// Ten independent cryptographic digits with leading zeros kept, giving 10^10 possible codes.
 /// </summary>
 public static string NewCode()=>string.Concat(Enumerable.Range(0,10).Select(_=>RandomNumberGenerator.GetInt32(10).ToString()));
 public static string Fingerprint(X509Certificate certificate)=>Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData()));
 public Person Self(string ip="")=>new(Id,Settings.Name,ip,Settings.Port,Settings.Avatar);
 public bool IsTrusted(string id){lock(gate)return vault.People.Any(p=>p.Id==id);}
 /// <summary>
 /// Removing first keeps at most one entry per Id, with the newest details placed last.
 /// </summary>
 public void Trust(Person person){lock(gate){vault.People.RemoveAll(p=>p.Id==person.Id);vault.People.Add(person);SaveVault();}}
 public void Forget(string id){lock(gate){vault.People.RemoveAll(p=>p.Id==id);SaveVault();}}
 public void SetCode(string code){if(code.Length!=10||code.Any(c=>c is<'0'or>'9'))throw new ArgumentException("Pairing code must contain exactly 10 digits.");lock(gate){vault=vault with{Code=code};SaveVault();}}
 /// <summary>
 /// Settings is replaced only after the write succeeds, so a failed write leaves the old value.
 /// </summary>
 public void SavePreferences(Preferences value){value.Validate();lock(gate){Atomic("settings.json",JsonSerializer.SerializeToUtf8Bytes(value,new JsonSerializerOptions{WriteIndented=true}));Settings=value;}}
 /// <summary>
 /// Keeps the newest 2000 entries: at 2003 entries, the oldest three are dropped.
 /// </summary>
 public void AddHistory(HistoryEntry entry){lock(gate){history.Add(entry);if(history.Count>2000)history.RemoveRange(0,history.Count-2000);Atomic("history.dat",WindowsProtection.Protect(JsonSerializer.SerializeToUtf8Bytes(history)));}}
 /// <summary>
 /// Only message and group entries survive. Every other Kind is removed.
 /// </summary>
 public void ClearTransferHistory(){lock(gate){history.RemoveAll(h=>h.Kind is not("message-in"or"message-out"or"group-in"or"group-out"));Atomic("history.dat",WindowsProtection.Protect(JsonSerializer.SerializeToUtf8Bytes(history)));}}
 public void ClearConversation(string id){lock(gate){history.RemoveAll(h=>h.PersonId==id||h.Group?.Id==id);Atomic("history.dat",WindowsProtection.Protect(JsonSerializer.SerializeToUtf8Bytes(history)));}}
 public void ClearHistory(){lock(gate){history.Clear();Atomic("history.dat",WindowsProtection.Protect(JsonSerializer.SerializeToUtf8Bytes(history)));}}
 void SaveVault()=>Atomic("identity.dat",WindowsProtection.Protect(JsonSerializer.SerializeToUtf8Bytes(vault)));
 /// <summary>
 /// If the folder vanished, it is recreated and all three files are rebuilt from memory before the
 /// requested one, which is then written twice.
 /// </summary>
 void Atomic(string name,byte[] bytes){if(!Directory.Exists(root)){Directory.CreateDirectory(root);if(loaded){WriteAtomic("identity.dat",WindowsProtection.Protect(JsonSerializer.SerializeToUtf8Bytes(vault)));WriteAtomic("settings.json",JsonSerializer.SerializeToUtf8Bytes(Settings));WriteAtomic("history.dat",WindowsProtection.Protect(JsonSerializer.SerializeToUtf8Bytes(history)));}}WriteAtomic(name,bytes);}
 /// <summary>
 /// The final file is replaced by one move rather than written in place.
 /// </summary>
 void WriteAtomic(string name,byte[] bytes){var final=Path.Combine(root,name);File.WriteAllBytes(final+".tmp",bytes);File.Move(final+".tmp",final,true);}
 /// <summary>
 /// Only the certificate holds resources to release.
 /// </summary>
 public void Dispose()=>Certificate.Dispose();
}
