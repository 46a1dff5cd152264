/*
 * Shared plumbing for a sales reader that reads a protected enrollment, talks to a CRM over HTTPS
 * and checks every profile the CRM assigns. Local holds fixed settings, per-user DPAPI file
 * storage, input checks and the mapping of exceptions to user messages. Server signs each request
 * with the enrollment's agent id and key. A caller first loads the enrollment with Load, then
 * builds a Server from it and calls Profiles before Seen, since Profiles also refreshes
 * ApprovedSourceSupport. Failed checks throw InvalidOperationException through Require, and
 * SafeError turns that message into user-facing text.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SolriRo {
    public sealed class Enrollment { public string Endpoint,AgentId,Key,SourceHost,Instance; }
    public sealed class Profile {
        public string workshop,agentId,book,branchName,historyStart; public long revision,sequence; public bool claimed;
    }
    public sealed class State {
        public long Sequence; public Dictionary<string,string> Hashes=new Dictionary<string,string>();
    }
    public sealed class Outbox {
        public string Id,Status; public long Revision,StartSequence; public int Pages,Next; public Dictionary<string,string> Hashes;
    }
    public sealed class ReadFailure: InvalidOperationException{
        public readonly string Status;
        public ReadFailure(string status,string message):base(message){Status=status;}
    }
    public static class Local {
        public const string Version="2026.10.27.2"; public const string Endpoint="https://sales-crm.example/chairman-source-api.php";
        public static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=32000000,RecursionLimit=80};
        public static readonly string Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TalraZo","ChairmanSalesReader");
        public static readonly CultureInfo CI=CultureInfo.InvariantCulture;
        public static void Require(bool ok,string reason){if(!ok)throw new InvalidOperationException(reason);}
        /// <summary>
        /// Returns the SHA-256 of the UTF-8 text as 64 lowercase hex characters with the separators
        /// removed.
        /// </summary>
        public static string Digest(string text){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-","").ToLowerInvariant();}
        /// <summary>
        /// Writes to a sibling ".new" file first and then swaps it in, so a crash mid-write leaves
        /// the previous file whole; a leftover ".new" is simply overwritten next time.
        /// </summary>
        public static void Atomic(string path,byte[] bytes){Directory.CreateDirectory(Path.GetDirectoryName(path));string tmp=path+".new";File.WriteAllBytes(tmp,bytes);if(File.Exists(path))File.Replace(tmp,path,null);else File.Move(tmp,path);}
        /// <summary>
        /// CurrentUser scope with no extra entropy means only the same Windows user on this machine
        /// can unprotect the file.
        /// </summary>
        public static void Protect(string path,object value){Atomic(path,ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Serialize(value)),null,DataProtectionScope.CurrentUser));}
        public static T Unprotect<T>(string path){return Json.Deserialize<T>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path),null,DataProtectionScope.CurrentUser)));}
        public static Enrollment Load(){
            string path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TalraZo","AutoCountGiftServer","server.dpapi");
            // The enrollment is read from another application's folder, so this reader must run as
            // the Windows user that wrote it.
            Require(File.Exists(path),"Run on the enrolled AutoCount server under the same Windows user as its branch connector.");
            var c=Unprotect<Enrollment>(path);
            // SourceHost is compared with the upper-cased machine name, and the key must be
            // exactly 64 lowercase hex characters; any mismatch rejects the whole enrollment.
            Require(c!=null && c.Endpoint=="https://sales-crm.example/mccc-autocount-api.php" && c.SourceHost==Environment.MachineName.ToUpperInvariant() && Regex.IsMatch(c.AgentId??"","\\A[a-z0-9-]{3,80}\\z") && Regex.IsMatch(c.Key??"","\\A[a-f0-9]{64}\\z") && Regex.IsMatch(c.Instance??"","\\A[A-Z0-9_]{1,64}\\z"),"The protected server enrollment does not match this PC.");
            return c;
        }
        public static void Validate(Profile p){
            // The book must start with "AED_" and be at most 80 characters in total; the revision
            // must be positive, while a sequence of zero is allowed.
            Require(p!=null && Regex.IsMatch(p.workshop??"","\\A[a-z0-9-]{2,80}\\z") && Regex.IsMatch(p.agentId??"","\\A[a-z0-9-]{3,80}\\z") && Regex.IsMatch(p.book??"","\\AAED_[A-Z0-9_]{1,76}\\z") && p.revision>0 && p.sequence>=0,"Invalid sales profile.");
            // An empty historyStart passes, while null fails the parse; the date may not be later
            // than today in UTC+8, so at 20:00 UTC the next calendar day is already accepted.
            DateTime parsed; Require(p.historyStart=="" || (DateTime.TryParseExact(p.historyStart,"yyyy-MM-dd",CI,DateTimeStyles.None,out parsed) && parsed<=DateTime.UtcNow.AddHours(8).Date),"Invalid retained history date.");
        }
        public static string SafeError(Exception e){
            // SqlException and WebException are tested before InvalidOperationException, so
            // Require messages and ReadFailure messages pass through unchanged while other types
            // get fixed text.
            return e is SqlException ? "AutoCount read failed (SQL "+((SqlException)e).Number+"). No source settings or data were changed." : e is WebException ? "CRM HTTPS connection failed; the protected outbox is retained." : e is InvalidOperationException ? e.Message : "Sales reader failed ("+e.GetType().Name+"). The protected outbox is retained.";
        }
    }
    public class Server {
        public ApprovedSourceSupport[] ApprovedSourceSupport=new ApprovedSourceSupport[0];
        public readonly Enrollment Config;
        /// <summary>
        /// The TLS setting is process-wide, so it also affects every other connection made after
        /// construction.
        /// </summary>
        public Server(Enrollment config){Config=config;ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;}
        /// <summary>
        /// A null body sends GET; otherwise the body is POSTed as JSON. Redirects are not followed,
        /// and both timeouts are 45 seconds.
        /// </summary>
        public virtual Dictionary<string,object> Request(string action,string body){
            var request=(HttpWebRequest)WebRequest.Create(Local.Endpoint+"?action="+action);
            request.Method=body==null?"GET":"POST"; request.AllowAutoRedirect=false; request.Timeout=45000; request.ReadWriteTimeout=45000;
            request.ContentType="application/json; charset=utf-8"; request.UserAgent="TalraZo-SalesReader/"+Local.Version;
            request.Headers["X-MCCC-Agent-ID"]=Config.AgentId; request.Headers["X-MCCC-Agent-Key"]=Config.Key;
            // The 8,000,000-byte limit is checked before the request stream is opened, so nothing
            // is sent for an oversized batch.
            if(body!=null){var payload=Encoding.UTF8.GetBytes(body);Local.Require(payload.Length<=8000000,"Sales batch exceeded the upload limit.");request.ContentLength=payload.Length;using(var rs=request.GetRequestStream()){rs.Write(payload,0,payload.Length);}}
            // Success needs HTTP 200 and an "ok" entry that is the boolean true; a string "true"
            // is rejected.
            try{using(var response=(HttpWebResponse)request.GetResponse())using(var reader=new StreamReader(response.GetResponseStream())){var r=Local.Json.Deserialize<Dictionary<string,object>>(reader.ReadToEnd());Local.Require(response.StatusCode==HttpStatusCode.OK && r.ContainsKey("ok") && r["ok"] is bool && (bool)r["ok"],"CRM did not acknowledge the sales read.");return r;}}
            catch(WebException e){
                using(var failed=e.Response as HttpWebResponse){
                    // Without an HTTP response, such as a DNS failure or a timeout, the original
                    // WebException is rethrown for SafeError to report.
                    if (failed == null) throw;
                    using (var reader = new StreamReader (failed.GetResponseStream ())) {
                        string status = "request_failed";
                        // The server's "code" is used only if it is 1 to 80 lowercase letters or
                        // underscores; any parse error or missing key leaves "request_failed".
                        try { var r = Local.Json.Deserialize<Dictionary<string,object>>(reader.ReadToEnd()); var code=Convert.ToString(r["code"]); if(Regex.IsMatch(code,"\\A[a-z_]{1,80}\\z"))status=code; } catch {}
                        throw new SourceApiFailure((int)failed.StatusCode,status);
                    }
                }
            }
        }
        public Profile[] Profiles(){
            var r=Request("config",null);
            // The reply must echo schema 1 and this installation's agent id, host and instance
            // before any profile is trusted.
            Local.Require(Convert.ToInt32(r["schema"])==1 && Convert.ToString(r["serverId"])==Config.AgentId && Convert.ToString(r["sourceHost"])==Config.SourceHost && Convert.ToString(r["instance"])==Config.Instance,"CRM server identity differs from this installation.");
            if (r.ContainsKey ("invoiceOnboarding")) {
                // Serializing and then deserializing again turns the loose dictionary into the
                // typed configuration.
                OnboardingConfiguration configuration = Local.Json.Deserialize<OnboardingConfiguration> (Local.Json.Serialize (r ["invoiceOnboarding"]));
                Local.Require (configuration != null && configuration.version == InvoiceOnboardingCycle.Version && configuration.approvedSourceSupport != null && configuration.approvedSourceSupport.Length <= 16, "Source onboarding configuration differs.");
                ApprovedSourceSupport = configuration.approvedSourceSupport;
            } else ApprovedSourceSupport = new ApprovedSourceSupport[0];
            Profile[] profiles=Local.Json.Deserialize<Profile[]>(Local.Json.Serialize(r["profiles"]));
            Local.Require(profiles.Length<=64,"Too many sales accounts for this server.");
            var books=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each profile is validated, and books are compared case-insensitively, so a second
            // "AED_X" fails the whole list.
            foreach(var p in profiles){Local.Validate(p);Local.Require(books.Add(p.book),"A whole sales book is assigned twice.");}
            return profiles;
        }
        public void Seen(Profile p,string status){
            // Any reply that Request accepts is enough; its contents are not read.
            Request("seen",Local.Json.Serialize(new {workshop=p.workshop,sourceHost=Config.SourceHost,status=status,connectorVersion=Local.Version}));
        }
    }
}
