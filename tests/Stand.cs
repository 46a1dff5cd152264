using System;
using System.Collections.Generic;
using System.IO;
using SolriRo;

// Gives a test its own LocalApplicationData (XDG_DATA_HOME), an enrollment written as the
// connector stand-in writes it, and its own server state in the CRM stand-in (CRM_DATA).
sealed class Stand {
    public readonly string Home, Root, AgentId, Key;
    readonly string crmFile;

    /// <summary>
    /// The change runs after agentId and key are stamped, so a test may still overwrite them;
    /// enroll false leaves no enrollment file at all.
    /// </summary>
    public Stand(Action<Dictionary<string, object>> change = null, bool enroll = true) {
        Home = Path.Combine(Path.GetTempPath(), "elralix-" + Guid.NewGuid().ToString("N"));
        Root = Path.Combine(Home, "state");
        // The variable is process-wide, so the most recently constructed Stand decides where Local
        // reads and writes.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
        var state = Local.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("STUBS"), "sample.json")));
        // Deriving the key from the agent id with Local.Digest gives the CRM state and the
        // enrollment the same key.
        AgentId = "test-" + Guid.NewGuid().ToString("N").Substring(0, 12); Key = Local.Digest(AgentId);
        state["agentId"] = AgentId; state["key"] = Key;
        if (change != null) change(state);
        crmFile = Path.Combine(Environment.GetEnvironmentVariable("CRM_DATA"), AgentId + ".json");
        File.WriteAllText(crmFile, Local.Json.Serialize(state));
        // Instance is read after the change has run, so a test that edits instance also changes
        // the enrollment; the host is the upper-cased machine name.
        if (enroll) Local.Protect(Path.Combine(Home, "TalraZo", "AutoCountGiftServer", "server.dpapi"),
            new Enrollment { Endpoint = "https://sales-crm.example/mccc-autocount-api.php", AgentId = AgentId, Key = Key, SourceHost = Environment.MachineName.ToUpperInvariant(), Instance = (string)state["instance"] });
    }

    // A reader of one configured branch, joined as Window.CheckBranches joins it, keeping its state under Root.
    public Reader Reader(int branch) {
        // Builds a new Server from the current enrollment on each call; the branch index picks
        // from the returned profiles in order, and the callback discards progress messages.
        var server = new Server(Local.Load());
        Profile[] profiles = server.Profiles();
        return new Reader(server, profiles[branch], message => { }, Root, new SourceRevisionAttestation(server.Config, server.ApprovedSourceSupport));
    }

    public Dictionary<string, object> Crm() { return Local.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(crmFile)); }

    public void ChangeCrm(Action<Dictionary<string, object>> change) { var state = Crm(); change(state); File.WriteAllText(crmFile, Local.Json.Serialize(state)); }

    /// <summary>
    /// JSON arrays arrive as ArrayList from this deserializer, hence the cast before indexing.
    /// </summary>
    public static Dictionary<string, object> Branch(Dictionary<string, object> state, int index) { return (Dictionary<string, object>)((System.Collections.ArrayList)state["profiles"])[index]; }
}
