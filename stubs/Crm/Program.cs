// Stand-in for the CRM's source API (https://sales-crm.example/chairman-source-api.php), which
// can't be had here. Written from its callers in src/ (Server, Reader, ClearanceCycle,
// InvoiceOnboardingCycle): HTTPS on 127.0.0.1:443, one JSON state file per enrolled server
// (named by its agent id) in the data folder, {"ok":true,...} on success and a 4xx status with
// {"code":"..."} on refusal.
// Usage: dotnet Crm.dll DATA_FOLDER CERT_PEM KEY_PEM [SAMPLE_JSON]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

// Serves a JSON API over HTTPS on loopback port 443 and, when a sample is given, first copies it
// into the data folder under its agent id unless that file already exists. Every request runs
// under one lock. Handle checks the agent id header's form, loads that agent's state file,
// compares the key header, refuses actions listed as unavailable and parses the POST body; it then
// lets Act change the state and writes the file back, so a refusal leaves the file unwritten. A
// Refusal becomes its status with ok false and its code, and any other reply gets ok true. Act
// keeps a sequence number per branch, stored documents, challenges with one-use nonces and an
// onboarding queue, so a branch must be claimed before it ingests and a challenge must be issued
// before it is observed.
var data = args[0];
Directory.CreateDirectory(data);
if (args.Length > 3) {
    var sample = JsonNode.Parse(File.ReadAllText(args[3]));
    var seeded = Path.Combine(data, (string)sample["agentId"] + ".json");
    if (!File.Exists(seeded)) File.Copy(args[3], seeded);
}
var certificate = X509Certificate2.CreateFromPemFile(args[1], args[2]);
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, o => o.UseHttps(certificate)));
var app = builder.Build();
var gate = new object();
app.Map("/chairman-source-api.php", async (HttpContext context) => {
    string body = context.Request.Method == "POST" ? await new StreamReader(context.Request.Body).ReadToEndAsync() : null;
    int status = 200; JsonObject reply;
    lock (gate) {
        try { reply = Api.Handle(data, context.Request.Query["action"], context.Request.Headers["X-MCCC-Agent-ID"], context.Request.Headers["X-MCCC-Agent-Key"], body); reply["ok"] = true; }
        catch (Refusal r) { status = r.Status; reply = new JsonObject { ["ok"] = false, ["code"] = r.Code }; }
    }
    context.Response.StatusCode = status; context.Response.ContentType = "application/json; charset=utf-8";
    await context.Response.WriteAsync(reply.ToJsonString());
});
app.Run();

sealed class Refusal : Exception {
    public readonly int Status; public readonly string Code;
    public Refusal(int status, string code) : base(code) { Status = status; Code = code; }
}

static class Api {
    const string ClearanceVersion = "autocount-invoice-clearance-window-v2", ClearanceProfile = "positive-method-clearance-transition-window-v2", OnboardingVersion = "mccc-invoice-onboarding-v1";

    static void Require(bool ok, int status, string code) { if (!ok) throw new Refusal(status, code); }
    static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
    static string Digest(string text) => Hex(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    static string Fresh() => Hex(RandomNumberGenerator.GetBytes(32));
    static string Stamp(DateTime at) => at.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
    static JsonObject Child(JsonObject parent, string name) => (JsonObject)(parent[name] ??= new JsonObject());
    static string Host(JsonObject state) => (string)state["sourceHost"] ?? Environment.MachineName.ToUpperInvariant();

    public static string NormalizePlate(string value) {
        if (value == null || value.Length > 40) return "";
        var normalized = Regex.Replace(value.Trim().ToUpperInvariant(), "[ -]", "");
        return Regex.IsMatch(normalized, "\\A[A-Z0-9]{2,20}\\z") ? normalized : "";
    }

    static JsonArray Approved(JsonObject state) {
        var list = new JsonArray();
        foreach (var entry in (JsonArray)state["approvedSourceSupport"] ?? new JsonArray()) {
            string json = entry["profile"].ToJsonString();
            list.Add(new JsonObject { ["supportProfileJson"] = json, ["supportProfileHash"] = Digest(json), ["sourceHost"] = Host(state), ["instance"] = (string)state["instance"], ["supportProfileId"] = (string)entry["supportProfileId"], ["revision"] = (long)entry["revision"] });
        }
        return list;
    }

    static JsonObject Profile(JsonObject state, JsonNode workshop) => ((JsonArray)state["profiles"]).FirstOrDefault(p => (string)p["workshop"] == (string)workshop) as JsonObject;

    // The branch named by the request, checked against this server's host, book and revision.
    static JsonObject Branch(JsonObject state, JsonObject request, string revisionName) {
        var profile = Profile(state, request["workshop"]);
        Require(profile != null, 404, "workshop_unknown");
        Require((string)request["sourceHost"] == Host(state), 403, "source_host_mismatch");
        Require(request["book"] == null || (string)request["book"] == (string)profile["book"], 409, "source_configuration_changed");
        Require((long)request[revisionName] == (long)profile["revision"], 409, "source_configuration_changed");
        return profile;
    }

    public static JsonObject Handle(string folder, string action, string agent, string key, string body) {
        Require(Regex.IsMatch(agent ?? "", "\\A[a-z0-9-]{3,80}\\z"), 401, "agent_unauthorized");
        string path = Path.Combine(folder, agent + ".json");
        Require(File.Exists(path), 401, "agent_unauthorized");
        var state = (JsonObject)JsonNode.Parse(File.ReadAllText(path));
        Require((string)state["key"] == key, 401, "agent_unauthorized");
        Require(!(((JsonArray)state["unavailable"])?.Any(a => (string)a == action) ?? false), 503, "service_unavailable");
        var request = body == null ? new JsonObject() : JsonNode.Parse(body) as JsonObject;
        Require(request != null, 400, "request_invalid");
        var reply = Act(state, action, request);
        File.WriteAllText(path, state.ToJsonString());
        return reply;
    }

    static JsonObject Act(JsonObject state, string action, JsonObject request) {
        var now = DateTime.UtcNow;
        switch (action) {
        case "config":
            return new JsonObject { ["schema"] = 1, ["serverId"] = (string)state["agentId"], ["sourceHost"] = Host(state), ["instance"] = (string)state["instance"], ["profiles"] = state["profiles"].DeepClone(), ["invoiceOnboarding"] = new JsonObject { ["version"] = OnboardingVersion, ["approvedSourceSupport"] = Approved(state) } };
        case "claim": {
            var profile = Branch(state, request, "revision");
            profile["claimed"] = true;
            return new JsonObject { ["sequence"] = (long)profile["sequence"] };
        }
        case "ingest": {
            var profile = Branch(state, request, "configurationRevision");
            Require((bool)profile["claimed"], 409, "branch_not_claimed");
            long sequence = (long)request["sequence"];
            Require(sequence == (long)profile["sequence"] + 1, 409, "sequence_out_of_order");
            var documents = Child(Child(state, "documents"), (string)profile["workshop"]);
            if ((string)request["operation"] == "documents") {
                foreach (var document in (JsonArray)request["documents"]) documents[(string)document["kind"] + ":" + (string)document["docKey"]] = document.DeepClone();
                profile["received"] = ((long?)profile["received"] ?? 0) + ((JsonArray)request["documents"]).Count;
            } else {
                Require((string)request["operation"] == "complete" && request["manifest"] is JsonArray, 400, "operation_invalid");
                var manifest = new HashSet<string>(((JsonArray)request["manifest"]).Select(x => (string)x));
                foreach (var stale in documents.Select(x => x.Key).Where(x => !manifest.Contains(x)).ToList()) documents.Remove(stale);
                profile["lastComplete"] = new JsonObject { ["at"] = Stamp(now), ["documents"] = manifest.Count, ["consistency"] = (string)request["consistency"], ["reportingCoverage"] = request["reportingCoverage"]?.DeepClone() };
            }
            profile["sequence"] = sequence;
            return new JsonObject { ["sequence"] = sequence };
        }
        case "seen": {
            var profile = Profile(state, request["workshop"]);
            Require(profile != null && (string)request["sourceHost"] == Host(state), 409, "source_configuration_changed");
            profile["status"] = (string)request["status"]; profile["seenAt"] = Stamp(now); profile["connectorVersion"] = (string)request["connectorVersion"];
            return new JsonObject();
        }
        case "invoice-clearance-challenges": {
            var profile = Branch(state, request, "configurationRevision");
            var targets = new JsonArray();
            bool ready = (bool?)state["adapterReady"] ?? false;
            var cleared = Child(state, "cleared");
            var challenges = Child(state, "clearanceChallenges");
            var documents = Child(Child(state, "documents"), (string)profile["workshop"]);
            int limit = Math.Min(10, (int?)request["limit"] ?? 10);
            foreach (var document in ready ? documents.Select(x => x.Value) : Enumerable.Empty<JsonNode>()) {
                if (targets.Count >= limit) break;
                string plate = NormalizePlate((string)document["vehicleReference"]);
                decimal total = decimal.Parse((string)document["finalTotal"], System.Globalization.CultureInfo.InvariantCulture);
                string sourceId = Digest((string)profile["agentId"] + "|IV|" + (string)document["docKey"]);
                if ((string)document["kind"] != "IV" || !(bool)document["posted"] || (bool)document["cancelled"] || (string)document["currency"] != "MYR" || plate == "" || total <= 0 || decimal.Round(total, 2) != total || cleared[sourceId] != null) continue;
                var target = new JsonObject { ["sourceId"] = sourceId, ["sourceKey"] = (string)document["docKey"], ["invoiceNumber"] = (string)document["docNo"], ["plateKey"] = plate, ["currency"] = "MYR", ["book"] = (string)profile["book"], ["workshopId"] = (string)profile["workshop"], ["challengeId"] = Fresh(), ["challengeNonce"] = Fresh(), ["issuedAt"] = Stamp(now), ["expiresAt"] = Stamp(now.AddSeconds(60)), ["profileHash"] = Digest(ClearanceProfile + "|" + (long)profile["revision"]), ["invoiceCents"] = (long)(total * 100) };
                challenges[(string)target["challengeId"]] = new JsonObject { ["sourceId"] = sourceId, ["nonce"] = (string)target["challengeNonce"], ["workshop"] = (string)profile["workshop"], ["expiresAt"] = (string)target["expiresAt"], ["profileHash"] = (string)target["profileHash"], ["used"] = false };
                targets.Add(target);
            }
            return new JsonObject { ["version"] = ClearanceVersion, ["profile"] = ClearanceProfile, ["adapterReady"] = ready, ["targets"] = targets };
        }
        case "invoice-clearance-observe": {
            Branch(state, request, "configurationRevision");
            var proof = request["proof"] as JsonObject;
            Require(proof != null && proof["invoice"] is JsonObject, 400, "proof_invalid");
            var challenge = Child(state, "clearanceChallenges")[(string)proof["challengeId"] ?? ""] as JsonObject;
            Require(challenge != null && (string)challenge["workshop"] == (string)request["workshop"] && (string)challenge["sourceId"] == (string)proof["invoice"]["sourceId"] && (string)challenge["nonce"] == (string)proof["challengeNonce"], 409, "invoice_window_challenge_mismatch");
            Require(!(bool)challenge["used"], 409, "invoice_window_nonce_already_used");
            Require(now <= DateTime.Parse((string)challenge["expiresAt"], null, System.Globalization.DateTimeStyles.AdjustToUniversal), 409, "invoice_window_expired_or_clock_invalid");
            Require((string)proof["profile"] == ClearanceProfile && (string)proof["version"] == ClearanceVersion && (string)proof["profileHash"] == (string)challenge["profileHash"], 409, "invoice_window_profile_changed");
            challenge["used"] = true;
            var observations = (JsonArray)(state["observations"] ??= new JsonArray());
            observations.Add(new JsonObject { ["at"] = Stamp(now), ["sourceId"] = (string)challenge["sourceId"], ["challengeId"] = (string)proof["challengeId"], ["complete"] = (bool)proof["complete"], ["eligibility"] = (string)proof["eligibility"], ["reason"] = (string)proof["reason"], ["proof"] = proof.DeepClone() });
            if ((bool)proof["complete"] && (string)proof["eligibility"] == "fully_true") Child(state, "cleared")[(string)challenge["sourceId"]] = Stamp(now);
            return new JsonObject { ["sourceId"] = (string)challenge["sourceId"], ["pointsAwarded"] = 0, ["observedSequence"] = observations.Count };
        }
        case "invoice-onboarding-checks": {
            Require((string)request["sourceHost"] == Host(state), 403, "source_host_mismatch");
            int capacity = Math.Min(5, (int?)request["capacity"] ?? 0);
            var approved = Approved(state);
            var issued = Child(state, "onboardingChecks");
            var checks = new JsonArray();
            foreach (var queued in (JsonArray)state["onboardingQueue"] ?? new JsonArray()) {
                var profile = Profile(state, queued["workshop"]);
                if (checks.Count >= capacity || profile == null || !(bool)profile["claimed"]) continue;
                var support = approved.FirstOrDefault(a => (string)a["supportProfileId"] == (string)queued["supportProfileId"]);
                string hash = support == null ? Digest("unapproved|" + (string)queued["supportProfileId"]) : (string)support["supportProfileHash"];
                var check = new JsonObject { ["challengeId"] = Fresh(), ["challengeNonce"] = Fresh(), ["issuedAt"] = Stamp(now), ["expiresAt"] = Stamp(now.AddSeconds(60)), ["profileHash"] = hash, ["supportProfileId"] = (string)queued["supportProfileId"], ["supportProfileHash"] = hash, ["sourceHost"] = Host(state), ["instance"] = (string)state["instance"], ["workshop"] = (string)profile["workshop"], ["book"] = (string)profile["book"], ["agentId"] = (string)profile["agentId"], ["configurationRevision"] = (long)profile["revision"] };
                issued[(string)check["challengeId"]] = new JsonObject { ["nonce"] = (string)check["challengeNonce"], ["workshop"] = (string)profile["workshop"], ["expiresAt"] = (string)check["expiresAt"] };
                checks.Add(check);
            }
            return new JsonObject { ["version"] = OnboardingVersion, ["checks"] = checks };
        }
        case "invoice-onboarding-result": {
            Branch(state, request, "configurationRevision");
            var result = JsonNode.Parse((string)request["resultJson"] ?? "null") as JsonObject;
            Require(result != null, 400, "result_invalid");
            string id = (string)result["challengeId"], nonce = (string)result["challengeNonce"];
            var check = Child(state, "onboardingChecks")[id ?? ""] as JsonObject;
            Require(check != null && (string)check["nonce"] == nonce && (string)check["workshop"] == (string)request["workshop"], 409, "onboarding_challenge_mismatch");
            using (var hmac = new HMACSHA256(Encoding.ASCII.GetBytes(Digest((string)state["key"]))))
                Require((string)request["signature"] == Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes("MCCC-INVOICE-ONBOARDING-V1\n" + id + "\n" + nonce + "\n" + (string)request["resultJson"]))), 403, "onboarding_signature_invalid");
            string status = (string)result["status"];
            Require(status == "ready" || status == "waiting_for_sample" || status == "needs_attention", 422, "onboarding_status_invalid");
            Child(state, "onboardingChecks").Remove(id);
            if (status != "waiting_for_sample") {
                var queue = (JsonArray)state["onboardingQueue"];
                var done = queue.FirstOrDefault(q => (string)q["workshop"] == (string)request["workshop"]);
                if (done != null) queue.Remove(done);
            }
            Child(state, "onboardingResults")[id] = new JsonObject { ["workshop"] = (string)request["workshop"], ["state"] = status, ["reason"] = (string)result["reason"], ["at"] = Stamp(now) };
            return new JsonObject { ["checkId"] = id, ["state"] = status };
        }
        default:
            throw new Refusal(404, "action_unknown");
        }
    }
}
