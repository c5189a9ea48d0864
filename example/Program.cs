// The start: does Dataverse's part of calling the pl_HttpServices action, on the in-memory stand-in.
// It loads a seed (stubs/Dataverse/seed.json, or the file named as its one argument), then reads lines
// from standard input:
//   <user> <f> <i>                   runs the action as that seed user and prints o on one line
//   get <table> <id or name> <attr>  prints a stored value (a web resource's content decoded)
using System.Text;
using Microsoft.Xrm.Sdk;
using RALDEVEL.D365IconsAndTooltips.CustomAction;
using RALDEVEL.D365IconsAndTooltips.Dataverse;

var organization = Organization.Load(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "seed.json"));
string line;
while ((line = Console.ReadLine()) != null)
{
    if (string.IsNullOrWhiteSpace(line) || line.StartsWith('#')) continue;
    var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    try
    {
        if (parts[0] == "get")
        {
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var row = organization.Rows(words[1]).Single(r => Guid.TryParse(words[2], out var id) ? r.Id == id : r.GetAttributeValue<object>("name") as string == words[2]);
            var value = row.GetAttributeValue<object>(words[3]);
            Console.WriteLine(words[1] == "webresource" && words[3] == "content" ? Encoding.UTF8.GetString(Convert.FromBase64String((string)value)) : value);
            continue;
        }
        if (!organization.Users.TryGetValue(parts[0], out var userId)) throw new ArgumentException("Unknown user: " + parts[0]);
        var call = new PluginCall(organization, userId, parts.Length > 1 ? parts[1] : "", parts.Length > 2 ? parts[2] : "");
        new HttpServices().Execute(call);
        Console.WriteLine(call.Output);
    }
    catch (Exception ex)
    {
        Console.WriteLine(ex.Message.ReplaceLineEndings(" "));
    }
}
