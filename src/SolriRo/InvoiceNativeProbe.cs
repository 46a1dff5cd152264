/*
 * Reads a local SQL Server book over shared memory and reports whether it can serve as a verified
 * invoice source. Read opens the connection, checks the server identity, and collects column,
 * index, foreign-key and recovery-GUID metadata through Query. It then picks one posted invoice
 * with SelectSample and passes it to the clearance observer. Read returns a status dictionary that
 * starts as needs_attention and becomes waiting_for_sample or ready. All steps share one Stopwatch
 * and a 2000 ms budget, and a timer closes the connection when that budget runs out.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Threading;

namespace SolriRo
{
    public static class InvoiceNativeProbe
    {
        private const string Objects = "'IV','IVDTL','ARInvoice','ARPayment','ARPaymentDTL','ARPaymentKnockOff','PaymentMethod','GLMast','BankTrans','BankRecon','CB'";
        /// <summary>
        /// Each invoice is left-joined to the ARInvoice row it produced, so an invoice with no AR
        /// row still appears with null AR columns. Newest DocKey comes first, and the limit of 32
        /// matches the cap in SelectSample.
        /// </summary>
        internal const string SampleSql = "SELECT TOP(32) i.DocKey,i.DocNo,i.Guid NativeGuid,i.ReferDocKey,i.BranchCode,i.FinalTotal,i.Cancelled,i.PostToGL,i.DocStatus,i.CurrencyCode,i.CurrencyRate,a.Outstanding,a.Cancelled ArCancelled,a.DocStatus ArStatus,CASE WHEN a.GLTrxID IS NOT NULL THEN 1 ELSE 0 END ArPosted FROM dbo.IV i LEFT JOIN dbo.ARInvoice a ON a.DocKey=i.ReferDocKey AND a.SourceType='IV' AND a.SourceKey=i.DocKey ORDER BY i.DocKey DESC OPTION(MAXDOP 1)";
        /// <summary>
        /// Runs one query with a 2 s command timeout and checks the deadline both before and after
        /// it. Callers write TOP(cap+1) into their SQL, so a result that overflows shows up as
        /// cap+1 rows and fails the row-count check. For example, the columns query asks for
        /// TOP(2049) with cap 2048.
        /// </summary>
        private static DataTable Query(SqlConnection c,string sql,int cap,Stopwatch watch)
        {
            Local.Require(watch.ElapsedMilliseconds<2000,"Native source check deadline reached.");
            using(var command=new SqlCommand(sql,c))
            {
                command.CommandTimeout=2;
                var table=new DataTable();
                using(var reader=command.ExecuteReader()) table.Load(reader);
                Local.Require(table.Rows.Count<=cap && watch.ElapsedMilliseconds<=2000,"Native source check limit reached.");
                return table;
            }
        }
        /// <summary>
        /// Turns each row into a column-name dictionary. DBNull becomes null, and byte or short
        /// values widen to int, so values of the same kind share one numeric type.
        /// </summary>
        internal static List<Dictionary<string,object>> Rows(DataTable t)
        {
            var rows=new List<Dictionary<string,object>>();
            foreach(DataRow r in t.Rows)
            {
                var values=new Dictionary<string,object>();
                foreach(DataColumn column in t.Columns)
                {
                    var value=r[column];
                    values[column.ColumnName]=value==DBNull.Value?null:value is byte||value is short?Convert.ToInt32(value,Local.CI):value;
                }
                rows.Add(values);
            }
            return rows;
        }
        private static string V(DataRow r,string name){return Convert.ToString(r[name],Local.CI);}
        /// <summary>
        /// Walks the rows in a stable sort: rows with a positive Outstanding come first (true sorts
        /// above false), and DocKey order is kept within each group. It returns a target built from
        /// the first row that passes every filter, or null if none does.
        /// </summary>
        internal static ClearanceTarget SelectSample(DataTable rows,OnboardingChallenge c,Profile p)
        {
            Local.Require(rows.Rows.Count<=32,"Native sample page exceeds limit.");
            foreach(var r in rows.AsEnumerable().OrderByDescending(x=>!x.IsNull("Outstanding") && Convert.ToDecimal(x["Outstanding"],Local.CI)>0))
            {
                // The normalized branch code is used as the plate, and it must contain both a
                // letter and a digit.
                var plate=ZenneLia.InvoiceClearanceObserver.NormalizePlate(V(r,"BranchCode"));
                long key,referral;decimal total;
                // The conditions are joined with ||, so evaluation stops at the first failure. For
                // example, CurrencyRate is only converted once CurrencyCode is MYR. A row with no
                // matching AR record fails here, because its AR columns are not "F", "A" or "1".
                if(plate=="" || !Regex.IsMatch(plate,"[A-Z]") || !Regex.IsMatch(plate,"[0-9]") ||
                   V(r,"Cancelled")!="F" || V(r,"PostToGL")!="T" || V(r,"DocStatus")!="A" ||
                   V(r,"ArCancelled")!="F" || V(r,"ArStatus")!="A" || V(r,"ArPosted")!="1" ||
                   V(r,"CurrencyCode")!="MYR" || Convert.ToDecimal(r["CurrencyRate"],Local.CI)!=1 ||
                   !long.TryParse(V(r,"DocKey"),out key) || key<=0 || !long.TryParse(V(r,"ReferDocKey"),out referral) || referral<=0 ||
                   r.IsNull("Outstanding") ||
                   !decimal.TryParse(V(r,"FinalTotal"),NumberStyles.Number,Local.CI,out total) || total<=0 || total>10000000000M ||
                   decimal.Round(total*100,0)!=total*100 || string.IsNullOrWhiteSpace(V(r,"DocNo"))) continue;
                // The total must be a whole number of cents, checked just above. For example,
                // 123.45 gives 12345.00, which equals its rounded value, so cents is 12345. A
                // total of 123.456 gives 12345.6, which rounds to 12346, so that row was skipped.
                var cents=(long)(total*100);
                return new ClearanceTarget{
                    sourceId=Local.Digest(p.agentId+"|IV|"+key.ToString(Local.CI)),sourceKey=key.ToString(Local.CI),invoiceNumber=V(r,"DocNo"),plateKey=plate,
                    invoiceCents=cents,currency="MYR",book=p.book,workshopId=p.workshop,
                    challengeId=c.challengeId,challengeNonce=c.challengeNonce,issuedAt=c.issuedAt,expiresAt=c.expiresAt,profileHash=c.profileHash};
            }
            return null;
        }
        public static Dictionary<string,object> Read(Enrollment enrollment,Profile p,OnboardingChallenge challenge,SourceRevisionAttestation attestation)
        {
            // SDK facts are captured before and after the database work, and both copies are
            // returned side by side.
            var sdkBefore=attestation.SdkFacts(p,challenge.supportProfileHash);var watch=Stopwatch.StartNew();
            var d=InvoiceOnboardingCycle.D("status","needs_attention","reason","source_native_probe_unknown","elapsedMilliseconds",0,"sample",null);
            // The lpc: prefix forces shared memory, which the identity check confirms later by
            // requiring the "Shared memory" transport. The connection uses integrated security and
            // a 2 s connect timeout.
            var b=new SqlConnectionStringBuilder{DataSource="lpc:.\\"+enrollment.Instance,InitialCatalog=p.book,IntegratedSecurity=true,ConnectTimeout=2,ApplicationIntent=ApplicationIntent.ReadOnly,ApplicationName="GALSAREN Invoice Source Onboarding Read Only"};
            using(var c=new SqlConnection(b.ConnectionString))
            {
                // When the 2000 ms budget ends, the timer flags the run as cancelled and closes
                // the connection, which interrupts any query in flight. Errors from Close are
                // ignored because the timer runs on another thread.
                int cancelled=0;var timer=new Timer(delegate{Interlocked.Exchange(ref cancelled,1);try{c.Close();}catch{}},null,2000,Timeout.Infinite);
                try
                {
                // With LOCK_TIMEOUT set to 1000, a statement blocked by locks gives up after one
                // second instead of waiting for the 2 s command timeout.
                c.Open();using(var set=new SqlCommand("SET LOCK_TIMEOUT 1000",c)){set.CommandTimeout=2;set.ExecuteNonQuery();}
                var identity=Query(c,"SELECT CONVERT(nvarchar(128),SERVERPROPERTY('MachineName')) HostName,CONVERT(nvarchar(128),SERVERPROPERTY('InstanceName')) InstanceName,DB_NAME() BookName,CONVERT(nvarchar(40),CONNECTIONPROPERTY('net_transport')) Transport,snapshot_isolation_state SnapshotEnabled,is_read_only ReadOnlyDatabase,state_desc DatabaseState FROM sys.databases WHERE name=DB_NAME()",1,watch);
                // The server must report the enrolled host, instance and book name (host and
                // instance compared without case). The database must also be online, not
                // read-only, and reached over shared memory.
                Local.Require(identity.Rows.Count==1 && string.Equals(V(identity.Rows[0],"HostName"),enrollment.SourceHost,StringComparison.OrdinalIgnoreCase) && string.Equals(V(identity.Rows[0],"InstanceName"),enrollment.Instance,StringComparison.OrdinalIgnoreCase) && V(identity.Rows[0],"BookName")==p.book && V(identity.Rows[0],"Transport")=="Shared memory" && V(identity.Rows[0],"ReadOnlyDatabase")=="False" && V(identity.Rows[0],"DatabaseState")=="ONLINE","Native source identity differs.");
                var columns=Query(c,"SELECT TOP(2049) t.name TableName,c.name ColumnName,TYPE_NAME(c.system_type_id) TypeName,c.scale Scale,c.max_length MaxLength FROM sys.tables t JOIN sys.schemas s ON s.schema_id=t.schema_id JOIN sys.columns c ON c.object_id=t.object_id WHERE s.name='dbo' AND t.name IN("+Objects+")",2048,watch);
                // VerifyColumns runs before any other queries, so the index, foreign-key and
                // sample reads only happen once the column metadata has been checked.
                ZenneLia.InvoiceClearanceObserver.VerifyColumns(columns);
                var indexes=Query(c,"SELECT TOP(1025) t.name TableName,i.name IndexName,CONVERT(int,i.is_unique) UniqueFlag,CONVERT(int,i.is_disabled) Disabled,CONVERT(int,i.has_filter) Filtered,ic.key_ordinal Ordinal,c.name ColumnName FROM sys.tables t JOIN sys.schemas s ON s.schema_id=t.schema_id JOIN sys.indexes i ON i.object_id=t.object_id AND i.type IN(1,2) JOIN sys.index_columns ic ON ic.object_id=i.object_id AND ic.index_id=i.index_id JOIN sys.columns c ON c.object_id=ic.object_id AND c.column_id=ic.column_id WHERE s.name='dbo' AND t.name IN("+Objects+")",1024,watch);
                var foreignKeys=Query(c,"SELECT TOP(129) f.name FkName,p.name ParentTable,r.name ReferencedTable,CONVERT(int,f.is_disabled) Disabled,CONVERT(int,f.is_not_trusted) NotTrusted,k.constraint_column_id Ordinal,pc.name ParentColumn,rc.name ReferencedColumn FROM sys.foreign_keys f JOIN sys.tables p ON p.object_id=f.parent_object_id JOIN sys.schemas ps ON ps.schema_id=p.schema_id JOIN sys.tables r ON r.object_id=f.referenced_object_id JOIN sys.schemas rs ON rs.schema_id=r.schema_id JOIN sys.foreign_key_columns k ON k.constraint_object_id=f.object_id JOIN sys.columns pc ON pc.object_id=k.parent_object_id AND pc.column_id=k.parent_column_id JOIN sys.columns rc ON rc.object_id=k.referenced_object_id AND rc.column_id=k.referenced_column_id WHERE ps.name='dbo' AND rs.name='dbo' AND p.name IN('BankTrans','ARPaymentDTL','PaymentMethod') AND r.name IN('BankRecon','PaymentMethod','GLMast')",128,watch);
                // The database, family and recovery-fork GUIDs identify this copy of the book.
                // They are compared against the observer's result further down.
                var epoch=Query(c,"SELECT database_guid DatabaseGuid,family_guid FamilyGuid,recovery_fork_guid RecoveryForkGuid FROM sys.database_recovery_status WHERE database_id=DB_ID()",1,watch);Local.Require(epoch.Rows.Count==1,"Native book epoch unavailable.");
                d["metadata"]=InvoiceOnboardingCycle.D("identity",Rows(identity)[0],"columns",Rows(columns),"indexes",Rows(indexes),"foreignKeys",Rows(foreignKeys),"epoch",InvoiceOnboardingCycle.D("databaseGuid",V(epoch.Rows[0],"DatabaseGuid"),"familyGuid",V(epoch.Rows[0],"FamilyGuid"),"recoveryForkGuid",V(epoch.Rows[0],"RecoveryForkGuid")));
                // The sample is chosen only after all metadata has been stored in d. If no row
                // qualifies, d still carries that metadata.
                var target=SelectSample(Query(c,SampleSql, 32, watch),challenge,p);
                if(target==null) { d["status"]="waiting_for_sample";d["reason"]="waiting_for_sample"; }
                else
                {
                    var observerTarget=new ZenneLia.InvoiceObserverTarget{BindingId=target.sourceId,Book=p.book,Workshop=p.workshop,Plate=target.plateKey,InvoiceNumber=target.invoiceNumber,InvoiceKey=long.Parse(target.sourceKey,Local.CI)};
                    var profileState=new ZenneLia.InvoiceObserverProfile{SourceHost=enrollment.SourceHost,Instance=enrollment.Instance,Book=p.book,Workshop=p.workshop,EarningRevisionCertified=true};
                    var observed=new ZenneLia.InvoiceClearanceObserver().Read(c,profileState,new[]{observerTarget});var first=observed.Results.FirstOrDefault();
                    // The profile tag mixes host, instance, book and revision, so changing any of
                    // them produces a different digest.
                    var witness=ClearanceCycle.Proof(target,observed,first,"source-profile-v2:"+Local.Digest(enrollment.SourceHost+"|"+enrollment.Instance+"|"+p.book+"|"+p.revision.ToString(Local.CI)));
                    // The sample counts only when the observer returned a result, the proof
                    // reports complete, and the observer saw the same GUIDs as the epoch query.
                    // That last condition ties the proof to the same database copy.
                    Local.Require(first!=null&&witness.ContainsKey("complete")&&(bool)witness["complete"] && first.DatabaseGuid==V(epoch.Rows[0],"DatabaseGuid") && first.FamilyGuid==V(epoch.Rows[0],"FamilyGuid") && first.RecoveryForkGuid==V(epoch.Rows[0],"RecoveryForkGuid"),"Native financial sample is not authoritative.");
                    d["sample"]=InvoiceOnboardingCycle.D("sourceKey",target.sourceKey,"arSourceKey",first.ArInvoiceKey.ToString(Local.CI),"number",target.invoiceNumber,"plate",target.plateKey,"totalCents",target.invoiceCents,"nativeGuid",first.NativeGuid,"proof",witness);
                    d["status"]="ready";d["reason"]="native_source_verified";
                }
                // The cancelled flag is read through CompareExchange so the timer thread's write
                // is seen. This catches a timeout that closed the connection after the last query
                // had already finished.
                Local.Require(Interlocked.CompareExchange(ref cancelled,0,0)==0&&watch.ElapsedMilliseconds<=2000,"Native source check deadline reached.");
                // The timer is stopped only on the success path. The finally block disposes it
                // either way.
                timer.Change(Timeout.Infinite,Timeout.Infinite);
                }finally{timer.Dispose();}
            }
            var sdkAfter=attestation.SdkFacts(p,challenge.supportProfileHash);
            // elapsedMilliseconds is recorded before the final deadline check, so it can show a
            // value up to 2000.
            d["sdk"]=InvoiceOnboardingCycle.D("supportProfileHash",challenge.supportProfileHash,"readerVersion",Local.Version,"executable",attestation.ExecutableFact,"before",sdkBefore,"after",sdkAfter);d["elapsedMilliseconds"]=(int)watch.ElapsedMilliseconds;
            Local.Require(watch.ElapsedMilliseconds<=2000,"Native source check deadline reached.");return d;
        }
    }
    public static class SourceClearanceConfiguration
    {
        public const string Version="autocount-invoice-clearance-window-v2";
        public const string Profile="positive-method-clearance-transition-window-v2";
    }
}
