/*
 * Checks that the running reader and two installed SDK assemblies match a server-approved support
 * profile, then runs invoice onboarding checks and delivers signed results through a protected
 * outbox. InvoiceOnboardingCycle.Run first drains any outbox left on disk, and only when none
 * exists does it ask the server for up to MaxChecks challenges, validate them, attest and probe
 * each one, then wrap and sign each result. The outbox is written before delivery and rewritten
 * after every acknowledgment, so an interrupted run resumes at the first unacknowledged body.
 * SourceRevisionAttestation runs all its work under one lock and caches hashed file facts per
 * profile hash, rechecking file metadata on every verification.
 */
namespace SolriRo
{
using System; using System.Collections.Generic; using System.Linq;

/// <summary>
/// Holds the approved entries and the per-hash results for one reader process. Reason is
/// overwritten by each Verify call, so read it right after the call it explains.
/// </summary>
public sealed class SourceRevisionAttestation
{
    /// <summary>
    /// Parse requires a profile's observerSha256 to equal this exact value.
    /// </summary>
    public const string ObserverSha256 = "7174bb76726fc5da925a6e07b4d8c81065e8854c09a9b922e935025280642436";
    /// <summary>
    /// self caches the reader's own hashed file facts on first use, and every later check compares
    /// against them.
    /// </summary>
    private readonly Enrollment config; private readonly string machineName; private readonly string executable; private readonly Func<string,bool,InstalledFileFact> inspect; private readonly ApprovedSourceSupport[] approved; private InstalledFileFact self;
    public string Reason { get; private set; }
    public SourceRevisionAttestation(Enrollment c):this(c,new ApprovedSourceSupport[0]){}
    /// <summary>
    /// The machine name is upper-cased, so Verify only passes when the enrollment's SourceHost is
    /// stored in upper case.
    /// </summary>
    public SourceRevisionAttestation(Enrollment c,ApprovedSourceSupport[] entries):this(c,entries,Environment.MachineName.ToUpperInvariant(),System.Reflection.Assembly.GetExecutingAssembly().Location,ReadFile)
    { }
    /// <summary>
    /// The reader delegate can be replaced, for example to supply file facts without touching disk.
    /// </summary>
    internal SourceRevisionAttestation(Enrollment c,ApprovedSourceSupport[] entries,string actualMachine,string selfPath,Func<string,bool,InstalledFileFact> reader){
        config=c;approved=entries??new ApprovedSourceSupport[0];machineName=actualMachine;executable=selfPath;inspect=reader;Reason="source_support_not_approved";
    }
    /// <summary>
    /// Accepts exactly 64 lowercase hex characters. \A and \z stop a trailing newline from
    /// matching, and null is tested as an empty string, so it fails.
    /// </summary>
    internal static bool Hex(string s){return System.Text.RegularExpressions.Regex.IsMatch(s??"","\\A[a-f0-9]{64}\\z");}
    /// <summary>
    /// The hash check runs before deserializing, so only bytes whose digest the entry names are
    /// ever parsed. This call is used both to read a profile and, with its result ignored, as a
    /// validity check.
    /// </summary>
    internal static SourceSupportProfile Parse(ApprovedSourceSupport entry,Enrollment c){
        Local.Require(entry!=null&&entry.supportProfileJson!=null&&entry.supportProfileJson.Length<=16384&&Hex(entry.supportProfileHash)&&Local.Digest(entry.supportProfileJson)==entry.supportProfileHash,"Approved source manifest hash differs.");
        var p=Local.Json.Deserialize<SourceSupportProfile>(entry.supportProfileJson);
        // A profile may use "*" for host or instance, but the entry itself must name this
        // enrollment's host and instance exactly.
        Local.Require(p!=null&&p.schema==1&&p.id==entry.supportProfileId&&p.revision==entry.revision&&p.revision>0&&p.readerVersion==Local.Version&&Hex(p.executableSha256)&&p.executableBytes>0&&p.executableBytes<=4000000&&p.observerVersion==ZenneLia.InvoiceClearanceObserver.Version&&p.observerSha256==ObserverSha256&&!string.IsNullOrWhiteSpace(p.nativeSaveRevisionProfile)&&entry.sourceHost==c.SourceHost&&entry.instance==c.Instance&&(p.sourceHost=="*"||p.sourceHost==c.SourceHost)&&(p.instance=="*"||p.instance==c.Instance),"Source support is not approved for this build and enrollment.");
        // Exactly two files, with distinct names ignoring case, and both named assemblies present
        // under those exact names.
        Local.Require(p.files!=null&&p.files.Length==2&&p.files.Select(f=>f.name).Distinct(StringComparer.OrdinalIgnoreCase).Count()==2&&Array.Exists(p.files,f=>f.name=="AutoCount.Sales.dll")&&Array.Exists(p.files,f=>f.name=="AutoCount.Accounting.dll")&&Array.TrueForAll(p.files,f=>Hex(f.sha256)&&f.bytes>0&&f.bytes<=150000000),"Unsupported source SDK file manifest.");
        // The directory must survive GetFullPath unchanged, apart from trailing backslashes.
        // "C:\SDK\" passes, while "C:\a\.\b" normalizes to "C:\a\b" and fails. Verify relies on
        // this when it compares combined paths with the full paths ReadFile records.
        var d=p.installedDirectory??"";Local.Require(System.Text.RegularExpressions.Regex.IsMatch(d,"\\A[A-Za-z]:\\\\[^\\r\\n]*\\z")&&!d.Contains("..")&&System.IO.Path.GetFullPath(d).TrimEnd('\\')==d.TrimEnd('\\'),"SDK directory must be an approved local absolute directory.");
        return p;
    }
    /// <summary>
    /// Compares metadata only, not hashes, so an unchanged result here means the earlier hash is
    /// still taken to hold.
    /// </summary>
    internal static bool Same(InstalledFileFact a,InstalledFileFact b){return a!=null&&b!=null&&a.Path==b.Path&&a.Length==b.Length&&a.WriteTicks==b.WriteTicks&&a.CreationTicks==b.CreationTicks&&a.Attributes==b.Attributes;}
    internal static InstalledFileFact ReadFile(string path,bool hash){
        // Reparse points and directories are refused, and so is any parent directory that is a
        // reparse point.
        var full=System.IO.Path.GetFullPath(path);var info=new System.IO.FileInfo(full);info.Refresh();if(!info.Exists||(info.Attributes&(System.IO.FileAttributes.ReparsePoint|System.IO.FileAttributes.Directory))!=0)throw new System.IO.IOException("Unsupported installed source file.");
        for(var p=info.Directory;p!=null;p=p.Parent)if((p.Attributes&System.IO.FileAttributes.ReparsePoint)!=0)throw new System.IO.IOException("SDK path traverses a reparse point.");
        var fact=new InstalledFileFact{Path=full,Length=info.Length,WriteTicks=info.LastWriteTimeUtc.Ticks,CreationTicks=info.CreationTimeUtc.Ticks,Attributes=info.Attributes};
        // Reading the length before hashing and taking fresh metadata afterwards makes a write
        // during hashing show up as a mismatch.
        if(hash){using(var s=new System.IO.FileStream(full,System.IO.FileMode.Open,System.IO.FileAccess.Read,System.IO.FileShare.Read))using(var sha=System.Security.Cryptography.SHA256.Create()){if(s.Length!=fact.Length)throw new System.IO.IOException("Source file changed.");fact.Sha256=BitConverter.ToString(sha.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
        if(!Same(fact,ReadFile(full,false)))throw new System.IO.IOException("Source file changed.");}
        return fact;
    }
    /// <summary>
    /// Monitor locks are reentrant, so Approved and ExecutableSha256 can be called from inside
    /// Verify and SdkFacts while the lock is held.
    /// </summary>
    readonly object gate=new object();
    public ApprovedSourceSupport Approved(string hash){lock(gate)return Array.Find(approved,x=>x.supportProfileHash==hash);}    public string ExecutableSha256{get{lock(gate){if(self==null)self=inspect(executable,true);return self.Sha256;}}}
    /// <summary>
    /// cache keeps hashed SDK facts per profile hash. rejected makes one failure for a hash
    /// permanent for this instance.
    /// </summary>
    readonly Dictionary<string,InstalledFileFact[]> cache=new Dictionary<string,InstalledFileFact[]>();readonly HashSet<string> rejected=new HashSet<string>();
    /// <summary>
    /// Stops at the first entry that verifies. Each failed entry along the way is added to
    /// rejected.
    /// </summary>
    public bool IsCertified(Profile p){lock(gate){foreach(var entry in approved)if(Verify(p,entry.supportProfileHash))return true;return false;}}
    public bool Verify(Profile profile,string hash){
        lock(gate){
        // A scope mismatch returns without touching rejected, so a later call with a claimed
        // profile can still pass.
        if(config==null||profile==null||machineName!=config.SourceHost||!profile.claimed){Reason="source_revision_scope_not_certified";return false;}
        try{
            Local.Validate(profile);
            var e=Approved(hash);var p=Parse(e,config);
            // The rejected check comes after Parse, so an entry that no longer parses still fails
            // through the catch.
            if(rejected.Contains(hash)){Reason="source_support_or_binary_mismatch";return false;}
            if(self==null)self=inspect(executable,true);
            // The reader must match both the hash and the size in the profile, and its metadata
            // must be unchanged since it was first hashed.
            if(self.Sha256!=p.executableSha256||self.Length!=p.executableBytes||!Same(self,inspect(executable,false)))throw new System.IO.IOException("Reader bytes differ.");
            InstalledFileFact[] files;
            if(!cache.TryGetValue(hash,out files)){
                files=Array.ConvertAll(p.files,f=>inspect(System.IO.Path.Combine(p.installedDirectory,f.name),true));
                // The files are hashed only on the first success for a hash. Later calls reuse the
                // cache and only recheck metadata below.
                for(int i=0;i<files.Length;i++)Local.Require(files[i].Sha256==p.files[i].sha256&&files[i].Length==p.files[i].bytes&&files[i].Path==System.IO.Path.Combine(p.installedDirectory,p.files[i].name),"SDK bytes differ.");
                cache[hash]=files;
            }
            foreach(var f in files)if(!Same(f,inspect(f.Path,false)))throw new System.IO.IOException("Source file changed during cycle.");
            Reason="source_revision_native_ui_attested";return true;
        }catch{rejected.Add(hash??"");Reason="source_support_or_binary_mismatch";return false;}
        }
    }
    /// <summary>
    /// Calling Verify first guarantees cache[hash] exists, because only a successful Verify leaves
    /// it populated. File names come from the manifest, in manifest order.
    /// </summary>
    public object SdkFacts(Profile profile,string hash){lock(gate){Local.Require(Verify(profile,hash),"Approved SDK evidence is unavailable.");var p=Parse(Approved(hash),config);var list=new List<object>();for(int i=0;i<p.files.Length;i++){var f=cache[hash][i];list.Add(new{name=p.files[i].name,sha256=f.Sha256,bytes=f.Length,writeTicks=f.WriteTicks,createTicks=f.CreationTicks,attributes=(int)f.Attributes});}return list;}}
    /// <summary>
    /// The initializer runs left to right, so ExecutableSha256 loads self before self.Length is
    /// read.
    /// </summary>
    public object ExecutableFact{get{lock(gate)return new{sha256=ExecutableSha256,bytes=self.Length};}}
}

public sealed class OnboardingChallenge
{
    /// <summary>
    /// Filled from the server's JSON. Validate decides which of these fields are trusted.
    /// </summary>
    public string challengeId,challengeNonce,issuedAt,expiresAt,profileHash,supportProfileId,supportProfileHash,sourceHost,instance,workshop,book,agentId;
    public long configurationRevision;
}
public sealed class OnboardingOutbox
{
    /// <summary>
    /// next is the index of the first body the server has not yet acknowledged.
    /// </summary>
    public int schema=1,next;public string sourceHost,serverId;public List<string>bodies=new List<string>();
}
public sealed class OnboardingConfiguration
{
    public string version;public ApprovedSourceSupport[]approvedSourceSupport;
}

public sealed class InvoiceOnboardingCycle
{
    /// <summary>
    /// Five bodies of at most 262144 + 4096 bytes total 1,331,200 bytes, which is under
    /// MaxOutboxBytes.
    /// </summary>
    public const string Version="mccc-invoice-onboarding-v1";public const int MaxChecks=5,MaxResultBytes=262144,MaxOutboxBytes=1400000;
    private readonly Server server;private readonly Profile[] profiles;private readonly SourceRevisionAttestation attestation;private readonly string folder,path;private readonly Func<OnboardingChallenge,Profile,Dictionary<string,object>>probe;
    public InvoiceOnboardingCycle(Server s,Profile[]ps,SourceRevisionAttestation a,Func<OnboardingChallenge,Profile,Dictionary<string,object>> read,string root=null){server=s;profiles=ps;attestation=a;probe=read;folder=System.IO.Path.Combine(root??Local.Root,"invoice-onboarding");path=System.IO.Path.Combine(folder,"outbox.dpapi");}
    /// <summary>
    /// S turns null into "". D takes key/value pairs, and its keys must be unique strings, because
    /// Add throws on a duplicate.
    /// </summary>
    internal static string S(object v){return Convert.ToString(v,System.Globalization.CultureInfo.InvariantCulture);}internal static Dictionary<string,object>D(params object[]kv){var d=new Dictionary<string,object>();for(int i=0;i<kv.Length;i+=2)d.Add((string)kv[i],kv[i+1]);return d;}
    /// <summary>
    /// The HMAC key is the ASCII of the token's digest, not the raw token. The message joins a
    /// fixed label, id, nonce and result with newlines.
    /// </summary>
    internal static string Signature(string token,string id,string nonce,string result){using(var hmac=new System.Security.Cryptography.HMACSHA256(System.Text.Encoding.ASCII.GetBytes(Local.Digest(token))))return BitConverter.ToString(hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes("MCCC-INVOICE-ONBOARDING-V1\n"+id+"\n"+nonce+"\n"+result))).Replace("-","").ToLowerInvariant();}
    internal Profile Validate(OnboardingChallenge c){
        // SingleOrDefault throws if more than one profile matches, so each challenge must resolve
        // to exactly one profile at its revision.
        var p=profiles.SingleOrDefault(x=>c!=null&&x.workshop==c.workshop&&x.book==c.book&&x.agentId==c.agentId&&x.revision==c.configurationRevision);
        DateTimeOffset issued,expires;
        // The window may be at most 60 seconds. For example, issued at 12:00:00 and expiring at
        // 12:01:00 passes, while an expiry of 12:01:01 fails. Issue time may run up to 5 seconds
        // ahead of local UTC.
        Local.Require(c!=null&&p!=null&&p.claimed&&SourceRevisionAttestation.Hex(c.challengeId)&&SourceRevisionAttestation.Hex(c.challengeNonce)&&SourceRevisionAttestation.Hex(c.profileHash)&&c.profileHash==c.supportProfileHash&&c.sourceHost==server.Config.SourceHost&&c.instance==server.Config.Instance&&DateTimeOffset.TryParse(c.issuedAt,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeUniversal,out issued)&&DateTimeOffset.TryParse(c.expiresAt,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeUniversal,out expires)&&expires>issued&&(expires-issued).TotalSeconds<=60&&issued<=DateTimeOffset.UtcNow.AddSeconds(5)&&expires>DateTimeOffset.UtcNow,"Invoice onboarding challenge scope or validity differs. No native read started.");
        // Parse runs only for its checks here, so a profile that no longer parses rejects the
        // challenge before any read.
        var approved=attestation.Approved(c.supportProfileHash);Local.Require(approved!=null&&approved.supportProfileId==c.supportProfileId,"Invoice onboarding support is not approved.");SourceRevisionAttestation.Parse(approved,server.Config);
        return p;
    }
    /// <summary>
    /// Writes the binding fields into the probe's dictionary, replacing any keys of the same name
    /// that the probe set.
    /// </summary>
    private string Wrap(OnboardingChallenge c,Profile p,Dictionary<string,object>r){r["version"]=Version;r["challengeId"]=c.challengeId;r["challengeNonce"]=c.challengeNonce;r["sourceHost"]=server.Config.SourceHost;r["workshop"]=p.workshop;r["book"]=p.book;r["agentId"]=p.agentId;r["configurationRevision"]=p.revision;r["supportProfileHash"]=c.supportProfileHash;r["readerVersion"]=Local.Version;r["checkedAtUtc"]=DateTime.UtcNow.ToString("o",Local.CI);
        // The limit applies to the inner result, and the whole body, with the result escaped inside
        // it, must fit the 4096 extra bytes per body that Deliver allows for the envelope.
        var result=Local.Json.Serialize(r);Local.Require(System.Text.Encoding.UTF8.GetByteCount(result)<=MaxResultBytes,"Onboarding result exceeds evidence limit.");
        // The signature covers the exact serialized result string, which Deliver recomputes byte
        // for byte.
        var body=Local.Json.Serialize(new{sourceHost=server.Config.SourceHost,workshop=p.workshop,book=p.book,agentId=p.agentId,configurationRevision=p.revision,resultJson=result,signature=Signature(server.Config.Key,c.challengeId,c.challengeNonce,result)});Local.Require(System.Text.Encoding.UTF8.GetByteCount(body)<=MaxResultBytes+4096,"Onboarding result exceeds evidence limit.");return body;
    }
    /// <summary>
    /// The count and size limit is checked before the move, so when the retained folder is full the
    /// outbox stays in place and blocks later runs. Moving it away lets the next Run request new
    /// checks.
    /// </summary>
    private void Retain(string reason){var folderRetained=System.IO.Path.Combine(folder,"retained");System.IO.Directory.CreateDirectory(folderRetained);var files=new System.IO.DirectoryInfo(folderRetained).GetFiles("*.dpapi");Local.Require(files.Length<16&&files.Sum(f=>f.Length)<16000000,"Onboarding retained evidence requires review. Normal sales remains available.");var stem=DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffffff",Local.CI)+"-"+Guid.NewGuid().ToString("N");System.IO.File.Move(path,System.IO.Path.Combine(folderRetained,stem+".dpapi"));Local.Protect(System.IO.Path.Combine(folderRetained,stem+".reason.dpapi"),new{reason=reason});}
    private bool Deliver(OnboardingOutbox box){
        // Bounds on next allow an outbox whose bodies were all acknowledged, with next equal to
        // the count, but not yet deleted.
        Local.Require(box!=null&&box.schema==1&&box.sourceHost==server.Config.SourceHost&&box.serverId==server.Config.AgentId&&box.bodies!=null&&box.bodies.Count>0&&box.bodies.Count<=MaxChecks&&box.next>=0&&box.next<=box.bodies.Count,"Protected onboarding outbox identity differs.");
        // Every body, including those already acknowledged, is rechecked before anything is sent.
        // If any body's revision no longer matches a current profile, the whole outbox is
        // retained.
        foreach(var body in box.bodies){Local.Require(body!=null&&System.Text.Encoding.UTF8.GetByteCount(body)<=MaxResultBytes+4096,"Protected onboarding body exceeds budget.");var env=Local.Json.Deserialize<Dictionary<string,object>>(body);var r=Local.Json.Deserialize<Dictionary<string,object>>(S(env["resultJson"]));var id=S(r["challengeId"]);var nonce=S(r["challengeNonce"]);Local.Require(SourceRevisionAttestation.Hex(id)&&SourceRevisionAttestation.Hex(nonce)&&S(env["sourceHost"])==server.Config.SourceHost&&S(r["sourceHost"])==server.Config.SourceHost&&S(env["signature"])==Signature(server.Config.Key,id,nonce,S(env["resultJson"]))&&S(env["workshop"])==S(r["workshop"])&&S(env["book"])==S(r["book"])&&S(env["agentId"])==S(r["agentId"])&&S(env["configurationRevision"])==S(r["configurationRevision"]),"Protected onboarding envelope differs.");if(Array.FindIndex(profiles,p=>p.workshop==S(env["workshop"])&&p.book==S(env["book"])&&p.agentId==S(env["agentId"])&&p.revision==Convert.ToInt64(env["configurationRevision"],Local.CI))==-1){Retain("configuration_revision_changed");return false;}}
        // A 409 retains the outbox under the server's code, while other failures rethrow and leave
        // it for retry. Saving after each acknowledgment lets a rerun resume at the next
        // unacknowledged body.
        for(int i=box.next;i<box.bodies.Count;i++){var ackBody=Local.Json.Deserialize<Dictionary<string,object>>(box.bodies[i]);var resultAck=Local.Json.Deserialize<Dictionary<string,object>>(S(ackBody["resultJson"]));Dictionary<string,object> response;try{response=server.Request("invoice-onboarding-result",box.bodies[i]);}catch(SolriRo.SourceApiFailure rejected){if(rejected.HttpStatus==409){Retain(rejected.Code);return false;}throw;}var state=S(response.ContainsKey("state")?response["state"]:null);Local.Require(S(response.ContainsKey("checkId")?response["checkId"]:null)==S(resultAck["challengeId"])&&(state=="ready"||state=="active"||state=="waiting_for_sample"||state=="needs_attention"),"Onboarding acknowledgment differs; exact evidence retained.");box.next=i+1;Local.Protect(path,box);}System.IO.File.Delete(path);return true;
    }
    public string Run(){
        System.IO.Directory.CreateDirectory(folder);
        // A pending outbox is the only work done in this run. New checks are requested only on a
        // later Run.
        if(System.IO.File.Exists(path)){Local.Require(new System.IO.FileInfo(path).Length<=MaxOutboxBytes+8192,"Protected onboarding outbox exceeds budget.");var pending=Local.Unprotect<OnboardingOutbox>(path);return Deliver(pending)?"Pending onboarding evidence acknowledged; new checks wait for the next cycle.":"Onboarding evidence retained for server review; normal sales is unaffected.";}
        // The same retained-folder limit as Retain stops new checks before anything further is
        // retained.
        var retained=System.IO.Path.Combine(folder,"retained");if(System.IO.Directory.Exists(retained)){var files=new System.IO.DirectoryInfo(retained).GetFiles("*.dpapi");Local.Require(files.Length<16&&files.Sum(f=>f.Length)<16000000,"Onboarding retained evidence requires review. No further source check started.");}
        var request=server.Request("invoice-onboarding-checks",Local.Json.Serialize(new{sourceHost=server.Config.SourceHost,readerVersion=Local.Version,readerSha256=attestation.ExecutableSha256,capacity=MaxChecks}));
        // Reserializing request["checks"] turns the generic response value into typed challenges.
        Local.Require(S(request["version"])==Version,"CRM onboarding protocol differs.");var checks=Local.Json.Deserialize<OnboardingChallenge[]>(Local.Json.Serialize(request["checks"]));
        // Both challenge ids and books must be unique within one batch.
        Local.Require(checks!=null&&checks.Length<=MaxChecks&&new HashSet<string>(Array.ConvertAll(checks,c=>c.challengeId)).Count==checks.Length&&new HashSet<string>(Array.ConvertAll(checks,c=>c.book)).Count==checks.Length,"CRM onboarding check count or uniqueness differs. No native read started.");
        // Every challenge is validated before any attestation or probe, so one invalid challenge
        // stops the whole batch. The dictionary is keyed by challenge instance.
        var matched=checks.ToDictionary(c=>c,Validate);
        if(checks.Length==0)return "Invoice onboarding: no queued source checks.";
        var box=new OnboardingOutbox{sourceHost=server.Config.SourceHost,serverId=server.Config.AgentId};
        // Each check keeps the profile its validation matched, so a window that closes during
        // earlier probes loses no result. A failed attestation or a failed probe still produces a
        // signed needs_attention result, so the server gets an answer for every challenge.
        foreach(var c in checks){var p=matched[c];Dictionary<string,object>r;if(!attestation.Verify(p,c.supportProfileHash))r=D("status","needs_attention","reason",attestation.Reason,"elapsedMilliseconds",0,"sample",null);else{try{r=probe(c,p);}catch{r=D("status","needs_attention","reason","source_native_probe_failed","elapsedMilliseconds",0,"sample",null);}}box.bodies.Add(Wrap(c,p,r));}
        // The outbox is saved before delivery, so a failure during delivery leaves it for the next
        // Run to resend.
        Local.Require(System.Text.Encoding.UTF8.GetByteCount(Local.Json.Serialize(box))<=MaxOutboxBytes,"Onboarding evidence exceeds protected outbox limit.");Local.Protect(path,box);
        return Deliver(box)?checks.Length+" invoice source checks acknowledged by CRM; activation remains server verified.":"Onboarding evidence retained for review.";
    }
}
}
