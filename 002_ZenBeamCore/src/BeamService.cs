/*
 * Runs a peer-to-peer messaging and file-transfer endpoint over mutually authenticated TLS, acting
 * as both the listening server and the connecting client. Accept hands each incoming socket to
 * Handle, which checks the shared BeamWeb proof, reads one request packet and dispatches on its
 * Kind. Send, DriveRequest and the public wrappers open the client side of the same exchange. Each
 * session ends the same way: the server replies "ok" with its own profile, the client answers
 * "done", and both close TLS. File bodies move through Copy, which resumes from a partial file and
 * reports progress.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace ZenBeam.Core;
/// <summary>
/// Start must be called before peers can connect, and DisposeAsync cancels the shared stop token
/// that every listener and client operation links to.
/// </summary>
public sealed class BeamService : IAsyncDisposable{
    /// <summary>
    /// slots caps concurrent incoming sessions at 8; receiving holds the key of each file currently
    /// being written; clients is guarded by its own lock because Accept and DisposeAsync both touch
    /// it.
    /// </summary>
    private readonly LocalStore store; private readonly string beamWebTag; private int activeFileRequests; public bool HasActiveTransfers=>!receiving.IsEmpty||Volatile.Read(ref activeFileRequests)>0; private readonly CancellationTokenSource stop=new(); private readonly TcpListener listener; private Task? accept; private readonly SemaphoreSlim slots=new(8); private readonly ConcurrentDictionary<string,byte> receiving=new(); private readonly List<Task> clients=[];
    /// <summary>
    /// Handle runs on thread-pool tasks, so the events raised while serving a connection do not
    /// fire on the thread that called Start.
    /// </summary>
    public event Action<Person,string>? Message; public event Action<Person,GroupConversation,string>? GroupMessage; public event Action<Person>? Profile;public event Action<TransferProgress>? Progress;public event Action<Person,string>? FileReceived;public event Action<Person,GroupConversation,string>? GroupFileReceived;public event Action<string,bool,string>? TransferEnded;public event Action<string>? Log;
    /// <summary>
    /// The listener binds every IPv4 interface on the configured port but does not accept until
    /// Start.
    /// </summary>
    public BeamService(LocalStore store){this.store=store; beamWebTag=BeamWeb.RequireTag(store.Settings.BeamWebKey); listener=new(IPAddress.Any,store.Settings.Port);}
    /// <summary>
    /// The receive folder is created first so an early incoming file has somewhere to go.
    /// </summary>
    public void Start(){Directory.CreateDirectory(store.Settings.ReceiveFolder);listener.Start();accept=Accept();}
    private async Task Accept()
    {
        try
        {
            while(!stop.IsCancellationRequested)
            {
                TcpClient socket=await listener.AcceptTcpClientAsync(stop.Token);
                // A socket that cannot get a slot within 2 seconds is closed unanswered; the slot
                // it does get is released in Handle's finally.
                bool acquired=await slots.WaitAsync(TimeSpan.FromSeconds(2),stop.Token).ConfigureAwait(false);
                if(!acquired)
                {
                    socket.Close();
                    continue;
                }
                Task client=Task.Run(() => Handle(socket),stop.Token);
                lock(clients)
                {
                    // Finished tasks are pruned on each add so the list stays bounded to roughly
                    // the running sessions.
                    clients.RemoveAll(task => task.IsCompleted);
                    clients.Add(client);
                }
            }
        }
        catch when(stop.IsCancellationRequested){}
    }
    /// <summary>
    /// The certificate callback accepts any non-null certificate because identity comes from its
    /// fingerprint and the BeamWeb proof, not from a chain. The 15-second deadline covers the
    /// handshake and request and is lengthened per case below.
    /// </summary>
    private async Task Handle(TcpClient client){using(client){using var deadline=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);deadline.CancelAfter(TimeSpan.FromSeconds(15));using var ssl=new SslStream(client.GetStream(),false,static(_,cert,_,_)=>cert!=null);try{
        await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions{ServerCertificate=store.Certificate,ClientCertificateRequired=true,EnabledSslProtocols=SslProtocols.Tls12|SslProtocols.Tls13,CertificateRevocationCheckMode=X509RevocationMode.NoCheck},deadline.Token);
        // id is the client's certificate fingerprint and is used both in the proof and to check
        // the claimed profile.
        var id=LocalStore.Fingerprint(ssl.RemoteCertificate??throw new AuthenticationException("Client identity missing."));
        var first=await Wire.Read(ssl,deadline.Token);
        // The client's proof of the BeamWeb tag must be the first packet after TLS. Only after it
        // matches does the peer's profile get read and trusted, so a device with a different key
        // never reaches store.Trust.
        if(first.Kind!="beamweb"||!BeamWeb.Matches(Proof("client",id,store.Id),first.Text)) throw new AuthenticationException("BeamWeb does not match. Join the same BeamWeb on both devices.");
        // The reply proof uses the "server" role, so a client cannot pass by echoing its own proof
        // back.
        await Wire.Write(ssl,new("beamweb-ok",null,Proof("server",id,store.Id)),deadline.Token);
        // Validate gets the TLS fingerprint and the socket's remote address, so the claimed
        // profile is checked against the connection itself.
        var request=await Wire.Read(ssl,deadline.Token);var person=Wire.Validate(request.Person,id,((IPEndPoint)client.Client.RemoteEndPoint!).Address.ToString());
        // The lease keeps HasActiveTransfers true for the whole file request and is released when
        // Handle leaves this scope.
        using var activeRequest=TrackFileRequest(request.Kind is "file" or "drive-get" or "drive-put");
        store.Trust(person);Profile?.Invoke(person);
        switch(request.Kind)
        {
            case "drive-thumbnail":
                if(store.Settings.DisableTransfers) throw new IOException("Transfers disabled.");
                var thumbPath=Shares.Resolve(request.Share,request.Path,false);
                // With no Thumbnail delegate the reply carries an empty base64 string, which
                // GetThumbnail decodes to zero bytes.
                var thumb=Thumbnail?.Invoke(thumbPath)??[];
                await Wire.Write(ssl,new("ok",store.Self(""),Convert.ToBase64String(thumb)),deadline.Token);
                if((await Wire.Read(ssl,deadline.Token)).Kind!="done") throw new IOException("Confirmation missing.");
                await CloseCompletedSession(ssl);
                return;
            case "drive-list":
                await Wire.Write(ssl,new("ok",store.Self(""),JsonSerializer.Serialize(ListDrive(request))),deadline.Token);
                if((await Wire.Read(ssl,deadline.Token)).Kind!="done") throw new IOException("Confirmation missing.");
                await CloseCompletedSession(ssl);
                return;
            case "drive-get":
                if(store.Settings.DisableTransfers) throw new IOException("Transfers disabled.");
                // The deadline grows to 12 hours because zipping a folder and sending it back can
                // take far longer than 15 seconds.
                var shared=Shares.Resolve(request.Share,request.Path);deadline.CancelAfter(TimeSpan.FromHours(12));
                if(Directory.Exists(shared))
                {
                    var staging=Path.Combine(Path.GetTempPath(),"ZenBeam-folder-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(staging);
                    // A drive root such as "C:\" has the Name "C:\", which trims to "C" and yields
                    // "C.zip"; a name that trims to empty falls back to "Shared folder.zip".
                    var folderName=new DirectoryInfo(shared).Name.TrimEnd(':','\\');
                    var zip=Path.Combine(staging,(string.IsNullOrEmpty(folderName)?"Shared folder":folderName)+".zip");
                    try{await FolderPackage.Create(shared,zip,staging,deadline.Token);await SendFile(person,zip,"drive-"+Guid.NewGuid().ToString("N"),deadline.Token);}
                    finally{if(File.Exists(zip))File.Delete(zip);Directory.Delete(staging);}break;
                }
                // SendFile opens a separate connection to the requester's own listener, so the
                // file arrives there as a normal "file" request while this session waits to send
                // "ok".
                await SendFile(person,shared,"drive-"+Guid.NewGuid().ToString("N"),deadline.Token);break;
            case "drive-put":
                if(store.Settings.DisableTransfers) throw new IOException("Transfers disabled.");
                var folder=Shares.Resolve(request.Share,request.Path,true);
                if(!Directory.Exists(folder)) throw new IOException("Folder unavailable.");
                await ReceiveFile(ssl,person,request,deadline,folder);break;
            case "group-message":
                if(store.Settings.DisableMessages) throw new IOException("Messages are disabled on this device.");
                if(string.IsNullOrWhiteSpace(request.Text)||request.Text.Length>8000) throw new IOException("Message must be 1–8000 characters.");
                // The group must list both the sender and this device, and the validated copy is
                // what gets raised.
                var group=(request.Group??throw new IOException("Group missing.")).Validate(person,store.Self(""));
                GroupMessage?.Invoke(person,group,request.Text);break;
            case "message":
                if(store.Settings.DisableMessages) throw new IOException("Messages are disabled on this device.");
                if(string.IsNullOrWhiteSpace(request.Text)||request.Text.Length>8000) throw new IOException("Message must be 1–8000 characters.");
                Message?.Invoke(person,request.Text);break;
            case "file":
                if(store.Settings.DisableTransfers) throw new IOException("Transfers are disabled on this device.");
                // The request is replaced with the validated group so ReceiveFile reports the
                // checked membership.
                if(request.Group!=null) request=request with{Group=request.Group.Validate(person,store.Self(""))};
                await ReceiveFile(ssl,person,request,deadline);break;
            case "profile":
                await Wire.Write(ssl,new("ok",store.Self("")),deadline.Token);
                if((await Wire.Read(ssl,deadline.Token)).Kind!="done") throw new IOException("Confirmation missing.");
                await CloseCompletedSession(ssl);return;
            default:
                throw new IOException("Unknown request. Update ZenBeam on both PCs.");
        }
        // The message, file and drive-get/put cases share this tail: after "ok" the client must
        // answer "done" before the session closes.
        await Wire.Write(ssl,new("ok",store.Self("")),deadline.Token);if((await Wire.Read(ssl,deadline.Token)).Kind!="done")throw new IOException("Confirmation missing.");
        await CloseCompletedSession(ssl);
    }catch(Exception ex){if(!stop.IsCancellationRequested){
        // Surface protocol/file errors in the GUI log so users can see why transfers fail.
        Log?.Invoke(ex.GetBaseException().Message==ex.Message?ex.Message:$"{ex.Message} Details: {ex.GetBaseException().Message}");
        // Authentication errors are sent verbatim and others get a prefix; the 1.5-second limit
        // keeps a closed peer from stalling the slot release.
        try{using var errorTimeout=new CancellationTokenSource(1500);if(ssl.IsAuthenticated)await Wire.Write(ssl,new("error",null,ex is AuthenticationException ? ex.Message : "Request failed: "+ex.Message),errorTimeout.Token);}
        catch{
            /* Peer may already have closed TLS. */
        }
    }}
    finally{slots.Release();}}}
    /// <summary>
    /// ShutdownAsync sends the TLS close, then one read waits for the peer's close or end of
    /// stream, all within 2 seconds.
    /// </summary>
    private static async Task CloseCompletedSession(SslStream ssl)
    {
        using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try
        {
            await ssl.ShutdownAsync().WaitAsync(timeout.Token);
            var ignored=new byte[1];
            await ssl.ReadAsync(ignored,timeout.Token);
        }
        catch(Exception ex) when(ex is IOException or AuthenticationException or OperationCanceledException or SocketException)
        {
            // The confirmed payload is already complete; a missing close notification does not affect delivery.
        }
    }
    /// <summary>
    /// The client computes its proof with itself as client and the server's certificate fingerprint
    /// as server, the same order Handle uses, then checks the server's "server"-role proof.
    /// </summary>
    private async Task EnterBeamWeb(SslStream ssl,CancellationToken ct)
    {var server=LocalStore.Fingerprint(ssl.RemoteCertificate!);await Wire.Write(ssl,new("beamweb",null,Proof("client",store.Id,server)),ct);var reply=await Wire.Read(ssl,ct);if(reply.Kind!="beamweb-ok"||!BeamWeb.Matches(Proof("server",store.Id,server),reply.Text))throw new IOException("BeamWeb does not match. Update both devices and use the same key.");}
    /// <summary>
    /// Each side sends an HMAC of its role and both certificate Ids under the tag, not the tag itself,
    /// so a host that is no member learns nothing to reuse, and echoing a proof never matches.
    /// </summary>
    private string Proof(string role,string clientId,string serverId)=>Convert.ToHexString(HMACSHA256.HashData(System.Text.Encoding.UTF8.GetBytes(beamWebTag),System.Text.Encoding.UTF8.GetBytes(role+":"+clientId+":"+serverId)));
    /// <summary>
    /// An inactive request gets a no-op lease so callers can always use using without branching.
    /// </summary>
    private IDisposable TrackFileRequest(bool active)
    {
        if(!active)return new FileRequestLease(() => { });
        Interlocked.Increment(ref activeFileRequests);
        return new FileRequestLease(() => Interlocked.Decrement(ref activeFileRequests));
    }
    public Task<Person> RefreshProfile(Person person,CancellationToken ct=default)=>Send(person,new("profile",store.Self("")),null,null,ct);
    /// <summary>
    /// The checks run before any connection is made, and the limit matches what Handle enforces on
    /// the receiving side.
    /// </summary>
    public Task<Person> SendMessage(Person person,string text,CancellationToken ct=default)=>store.Settings.DisableMessages?throw new IOException("Messages are disabled. Enable them in the tray menu."):string.IsNullOrWhiteSpace(text)||text.Length>8000?throw new ArgumentException("Message must be 1–8000 characters."):Send(person,new("message",store.Self(""),text),null,null,ct);
    public Task<Person> SendGroupMessage(Person person,GroupConversation group,string text,CancellationToken ct=default)
    {
        if(store.Settings.DisableMessages)throw new IOException("Messages are disabled. Enable them in the tray menu.");
        if(string.IsNullOrWhiteSpace(text)||text.Length>8000)throw new ArgumentException("Message must be 1–8000 characters.");
        // Both this device and the destination must be members, mirroring the Validate call the
        // receiver makes.
        if(!group.Members.Any(p=>p.Id==store.Id)||!group.Members.Any(p=>p.Id==person.Id))throw new IOException("Not a group member.");
        return Send(person,new("group-message",store.Self(""),text,Group:group),null,null,ct);
    }
    /// <summary>
    /// The whole file is hashed first, then rewound, so the receiver can verify it after a resumed
    /// transfer. The name is validated here with the same rules the receiver applies.
    /// </summary>
    public async Task SendFile(Person person,string path,string transferId,CancellationToken ct=default,GroupConversation? group=null)
    {
        if(store.Settings.DisableTransfers) throw new IOException("Transfers are disabled. Enable them in the tray menu.");
        // This lease and the one inside Send overlap, so the counter reads 2 during a send and
        // drops to 0 only when both end.
        using var preparationActivity=TrackFileRequest(true);
        ValidateFileName(Path.GetFileName(path));
        await using var file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,131072,true);
        var hash=Convert.ToHexString(await SHA256.HashDataAsync(file,ct));file.Position=0;
        await Send(person,new("file",store.Self(""),Name:Path.GetFileName(path),Size:file.Length,Hash:hash,Group:group),file,transferId,ct);
    }
    private async Task<Person> Send(Person destination,Packet request,FileStream? file,string transferId,CancellationToken ct)
    {
        using var fileRequestActivity=TrackFileRequest(request.Kind is "file" or "drive-get" or "drive-put");
        if(!IPAddress.TryParse(destination.IP,out var host)||host.AddressFamily!=AddressFamily.InterNetwork)throw new ArgumentException("Enter an IPv4 address.");
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct,stop.Token);deadline.CancelAfter(TimeSpan.FromSeconds(15));using var client=new TcpClient{NoDelay=true};
        await client.ConnectAsync(host,destination.Port,deadline.Token);
        // An empty destination Id accepts any certificate, as on first contact; otherwise the
        // fingerprint must match exactly.
        using var ssl=new SslStream(client.GetStream(),false,(_,cert,_,_)=>cert!=null&&(destination.Id.Length==0||LocalStore.Fingerprint(cert)==destination.Id));
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions{TargetHost="ZenBeam",ClientCertificates=[store.Certificate],LocalCertificateSelectionCallback=(_,_,_,_,_)=>store.Certificate,EnabledSslProtocols=SslProtocols.Tls12|SslProtocols.Tls13,CertificateRevocationCheckMode=X509RevocationMode.NoCheck},deadline.Token);
        await EnterBeamWeb(ssl,deadline.Token);
        // actualId is taken from the negotiated certificate and is later used to validate the
        // profile in the reply.
        var actualId=LocalStore.Fingerprint(ssl.RemoteCertificate!);
        await Wire.Write(ssl,request,deadline.Token);
        if(file!=null){
            // The receiver answers "ready" with the length of its partial file. An offset above
            // the file length or below zero is refused; for example, 4096 resumes after the first
            // 4096 bytes.
            deadline.CancelAfter(TimeSpan.FromMinutes(10));var ready=await Wire.Read(ssl,deadline.Token);if(ready.Kind!="ready"||ready.Size<0||ready.Size>file.Length) throw new IOException("Invalid resume offset.");
            var offset=ready.Size;file.Position=offset;await Copy(file,ssl,offset,file.Length,transferId,destination,request.Name,false,deadline);
            // After the body, 10 minutes are allowed because the receiver rehashes the whole file
            // before answering.
            deadline.CancelAfter(TimeSpan.FromMinutes(10));
        }
        // A drive-get reply only comes after the server has sent the file back over its own
        // connection, hence the 12-hour wait.
        if(request.Kind=="drive-get") deadline.CancelAfter(TimeSpan.FromHours(12));
        var reply=await Wire.Read(ssl,deadline.Token);if(reply.Kind!="ok")throw new IOException("Delivery not confirmed.");
        var peer=Wire.Validate(reply.Person,actualId,destination.IP);store.Trust(peer);Profile?.Invoke(peer);
        await Wire.Write(ssl,new("done"),deadline.Token);
        await CloseCompletedSession(ssl);
        return peer;
    }
    public static void ValidateFileName(string name)
    {
        // The stem is the text before the first dot, so "com3.txt" gives "COM3" and is rejected,
        // while "CONFIG.txt" gives "CONFIG" and passes.
        var stem=name.Split('.')[0].ToUpperInvariant();
        if(string.IsNullOrWhiteSpace(name)||name.Length>180||name=="."||name==".."||name.EndsWith('.')||name.EndsWith(' ')||name.IndexOfAny(Path.GetInvalidFileNameChars())>=0||name.Contains('/')||name.Contains('\\')||name.Contains(':')||stem is "CON" or "PRN" or "AUX" or "NUL"||(stem.Length==4&&(stem.StartsWith("COM")||stem.StartsWith("LPT"))&&char.IsDigit(stem[3])))
            throw new IOException("Unsafe or unsupported filename.");
    }
    private async Task ReceiveFile(SslStream ssl,Person person,Packet request,CancellationTokenSource deadline,string? destinationFolder=null)
    {
        ValidateFileName(request.Name);
        // The hash must be exactly 64 hex characters, the length of a hex SHA-256 digest, and the
        // size must be within the configured maximum.
        if(request.Size<0||request.Size>store.Settings.MaxFileBytes||request.Hash.Length!=64||!request.Hash.All(Uri.IsHexDigit)) throw new IOException("Invalid file size or checksum.");
        var folder=destinationFolder??store.Settings.ReceiveFolder;var partialDirectory=Path.Combine(folder,".zenbeam-partials");Directory.CreateDirectory(partialDirectory);
        // A partial folder that is a reparse point is refused rather than written through.
        if((File.GetAttributes(partialDirectory)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked partial folder is unsupported.");
        // The key joins folder, sender, name and hash, so a retry of the same file from the same
        // sender into the same folder finds the same partial and resumes it.
        var key=Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(folder+person.Id+request.Name+request.Hash)));
        // Only one receive per key may run at a time; the finally below frees the key whatever the
        // outcome.
        if(!receiving.TryAdd(key,0))throw new IOException("This file is already being received.");
        var partial=Path.Combine(partialDirectory,key+".partial");
        try
        {
        await using(var output=new FileStream(partial,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None,131072,true))
        {
            // A partial longer than the announced size cannot belong to this file, so it restarts
            // from zero.
            if(output.Length>request.Size)output.SetLength(0);
            var offset=output.Length;output.Position=offset;
            await Wire.Write(ssl,new("ready",Size:offset),deadline.Token);
            await Copy(ssl,output,offset,request.Size,"in-"+key,person,request.Name,true,deadline);
            await output.FlushAsync(deadline.Token);
            deadline.CancelAfter(TimeSpan.FromMinutes(10));
            // On a mismatch the partial is truncated, so the next attempt starts from byte 0
            // instead of resuming corrupt data.
            output.Position=0;if(!Convert.ToHexString(await SHA256.HashDataAsync(output,deadline.Token)).Equals(request.Hash,StringComparison.OrdinalIgnoreCase)){output.SetLength(0);throw new IOException("Checksum mismatch; partial reset. Retry the file.");}
        }
        string? final=null;
        // If "report.pdf" exists, the next tries are "report (1).pdf", "report (2).pdf" and so on
        // up to 9999.
        for(var number=0;number<10000;number++)
        {
            var candidate=Path.Combine(folder,number==0?request.Name:$"{Path.GetFileNameWithoutExtension(request.Name)} ({number}){Path.GetExtension(request.Name)}");
            try{File.Move(partial,candidate);final=candidate;break;}
            catch(IOException) when(File.Exists(candidate)){}
        }
        if(final is null)throw new IOException("Too many duplicate names.");
        if(request.Group!=null)GroupFileReceived?.Invoke(person,request.Group,final);else FileReceived?.Invoke(person,final);
        TransferEnded?.Invoke("in-"+key,true,"Received · verified");
        }catch{TransferEnded?.Invoke("in-"+key,false,"Interrupted · waiting for sender retry");throw;}
        finally{receiving.TryRemove(key,out _);}
    }
    /// <summary>
    /// Copy moves bytes from offset to total in 128 KiB chunks and reports speed only for bytes
    /// sent in this session.
    /// </summary>
    private async Task Copy(Stream source,Stream target,long offset,long total,string id,Person person,string name,bool incoming,CancellationTokenSource deadline){var bytes=new byte[131072];var done=offset;var last=0L;var watch=System.Diagnostics.Stopwatch.StartNew();Progress?.Invoke(new(id,person,name,done,total,0,incoming));
        // Each chunk resets the deadline to 60 seconds, making it an idle timeout. The settings
        // flag is checked per chunk so disabling transfers stops mid-file, and a zero read means
        // the peer vanished. Progress fires on the first chunk, then at most about every 120 ms,
        // and at the end; Math.Max keeps the speed division off zero.
        while(done<total){if(store.Settings.DisableTransfers)throw new IOException("Transfers disabled. Enable and retry to resume.");deadline.CancelAfter(TimeSpan.FromSeconds(60));var count=await source.ReadAsync(bytes.AsMemory(0,(int)Math.Min(bytes.Length,total-done)),deadline.Token);if(count==0)throw new EndOfStreamException("Transfer interrupted. Retry to resume.");await target.WriteAsync(bytes.AsMemory(0,count),deadline.Token);done+=count;if(done-offset==count||watch.ElapsedMilliseconds-last>120||done==total){Progress?.Invoke(new(id,person,name,done,total,(done-offset)/Math.Max(0.01,watch.Elapsed.TotalSeconds),incoming));last=watch.ElapsedMilliseconds;}}Progress?.Invoke(new(id,person,name,done,total,(done-offset)/Math.Max(0.01,watch.Elapsed.TotalSeconds),incoming));}
    /// <summary>
    /// Stopping the listener ends Accept, and the client tasks are snapshotted under the lock and
    /// awaited before the semaphore and token source they use are disposed.
    /// </summary>
    public async ValueTask DisposeAsync(){stop.Cancel();listener.Stop();if(accept!=null)await accept;Task[] active;lock(clients)active=[.. clients];await Task.WhenAll(active);slots.Dispose();stop.Dispose();}

    /// <summary>
    /// Shares maps share Ids and relative paths to local folders for the drive requests.
    /// </summary>
    public DriveShares? Shares{get;set;}
    public Func<string,byte[]>? Thumbnail{get;set;}
    /// <summary>
    /// Page must be between 0 and 100000, which keeps Page*100 within int range; each page holds
    /// 100 entries.
    /// </summary>
    private DriveEntry[] ListDrive(Packet request)
    {if(store.Settings.DisableTransfers)throw new IOException("Transfers disabled.");
     if(request.Page<0||request.Page>100000)throw new IOException("Invalid page.");
     // An empty share Id lists every share as a directory entry.
     if(request.Share=="")return Shares.All.Select(s=>new DriveEntry(s.Name,"",true,0,s.Id,s.Upload)).ToArray();
     var dir=Shares.Resolve(request.Share,request.Path);var share=Shares.All.First(s=>s.Id==request.Share);
     // Reparse points and the partial folder are hidden, and entries are sorted case-insensitively
     // so pages stay stable. For example, a request with Path "docs/" and name "a.txt" gives
     // "docs/a.txt", and an empty Path gives "a.txt".
     return new DirectoryInfo(dir).EnumerateFileSystemInfos().Where(f=>(f.Attributes&FileAttributes.ReparsePoint)==0&&f.Name!=".zenbeam-partials").OrderBy(f=>f.Name,StringComparer.OrdinalIgnoreCase).Skip(request.Page*100).Take(100).Select(f=>new DriveEntry(f.Name,(request.Path.TrimEnd('/')+"/"+f.Name).TrimStart('/'),f is DirectoryInfo,f is FileInfo file?file.Length:0,share.Id,share.Upload)).ToArray();}

    /// <summary>
    /// A null deserialization result becomes an empty array.
    /// </summary>
    public async Task<DriveEntry[]> BrowseDrive(Person person,string share="",string path="",int page=0,CancellationToken ct=default)
        =>JsonSerializer.Deserialize<DriveEntry[]>(await DriveRequest(person,new("drive-list",store.Self(""),Share:share,Path:path,Page:page),ct))??[];
    public async Task<byte[]> GetThumbnail(Person person,DriveEntry entry,CancellationToken ct=default)
        =>Convert.FromBase64String(await DriveRequest(person,new("drive-thumbnail",store.Self(""),Share:entry.Share,Path:entry.Path),ct));
    /// <summary>
    /// Unlike Send, this requires the peer's fingerprint to match person.Id exactly, and the
    /// reply's Text is returned as the payload.
    /// </summary>
    private async Task<string> DriveRequest(Person person,Packet request,CancellationToken ct)
    {
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct,stop.Token);deadline.CancelAfter(TimeSpan.FromSeconds(15));using var client=new TcpClient();
        await client.ConnectAsync(person.IP,person.Port,deadline.Token);
        using var ssl=new SslStream(client.GetStream(),false,(_,cert,_,_)=>cert!=null&&LocalStore.Fingerprint(cert)==person.Id);
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions{TargetHost="ZenBeam",ClientCertificates=[store.Certificate],LocalCertificateSelectionCallback=(_,_,_,_,_)=>store.Certificate,EnabledSslProtocols=SslProtocols.Tls12|SslProtocols.Tls13,CertificateRevocationCheckMode=X509RevocationMode.NoCheck},deadline.Token);
        await EnterBeamWeb(ssl,deadline.Token);await Wire.Write(ssl,request,deadline.Token);var reply=await Wire.Read(ssl,deadline.Token);if(reply.Kind!="ok")throw new IOException("Drive unavailable.");await Wire.Write(ssl,new("done"),deadline.Token);
        await CloseCompletedSession(ssl);return reply.Text;}
    /// <summary>
    /// The file itself arrives through this device's listener as an incoming "file" request; this
    /// call returns once the server confirms.
    /// </summary>
    public Task<Person> DownloadDrive(Person person,DriveEntry entry,CancellationToken ct=default)=>Send(person,new("drive-get",store.Self(""),Share:entry.Share,Path:entry.Path),null,null,ct);
    /// <summary>
    /// The receiver checks the name, size and hash and writes into the resolved share folder.
    /// </summary>
    public async Task UploadDrive(Person person,string share,string path,string filePath,CancellationToken ct=default)
    {
        using var fileRequestActivity=TrackFileRequest(true);
        if(store.Settings.DisableTransfers)throw new IOException("Transfers disabled.");
        await using var file=new FileStream(filePath,FileMode.Open,FileAccess.Read,FileShare.Read,131072,true);
        var hash=Convert.ToHexString(await SHA256.HashDataAsync(file,ct));file.Position=0;
        await Send(person,new("drive-put",store.Self(""),Name:Path.GetFileName(filePath),Size:file.Length,Hash:hash,Share:share,Path:path),file,"drive-"+Guid.NewGuid().ToString("N"),ct);
    }

    /// <summary>
    /// Dispose runs the release action, so each lease from TrackFileRequest must be disposed once
    /// to keep the counter balanced.
    /// </summary>
    private sealed class FileRequestLease(Action release):IDisposable{public void Dispose()=>release();}
}
