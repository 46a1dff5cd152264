// Stand-in for the branch connector's enrollment, which can't be had here: writes
// LocalApplicationData/TalraZo/AutoCountGiftServer/server.dpapi with DPAPI (CurrentUser) from the
// stand-in data it shares with the CRM stand-in. Run under Mono: only Mono's DPAPI reads it back.
// Usage: mono Connector.exe SAMPLE_JSON
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

static class Program {
    static void Main(string[] args) {
        var json = new JavaScriptSerializer();
        var sample = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(args[0]));
        var enrollment = new Dictionary<string, object> {
            { "Endpoint", "https://sales-crm.example/mccc-autocount-api.php" },
            { "AgentId", sample["agentId"] }, { "Key", sample["key"] },
            { "SourceHost", Environment.MachineName.ToUpperInvariant() }, { "Instance", sample["instance"] }
        };
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalraZo", "AutoCountGiftServer", "server.dpapi");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(json.Serialize(enrollment)), null, DataProtectionScope.CurrentUser));
        Console.WriteLine("Enrollment written: " + path);
    }
}
