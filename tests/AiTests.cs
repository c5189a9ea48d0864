/*
 * Drives AI rule generation from end to end. Each test seeds a fresh organization and saves AI
 * settings as the admin. It then calls AiService.GetOutputAiGenerateRule through an
 * HttpMessageHandler that answers without the network. The handler records the outgoing request
 * and reads the prompt back out of it, so by default the reply is the prompt itself, and a test
 * can put any rule JSON straight into the AI's answer. Assertions check the sanitised output, the
 * per-provider URL and key header, and the messages given for bad settings, HTTP failures and
 * rules the editor cannot hold.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using AiService = RALDEVEL.D365IconsAndTooltips.CustomAction.AiService;

namespace RALDEVEL.D365IconsAndTooltips.Tests;

public class AiTests
{
    /// <summary>
    /// A rule shaped like an AI answer that names the column by its display title and the choice by
    /// its label. The generate test expects these to come back as industrycode and choice value 3.
    /// </summary>
    private const string IndustryRule = "{\"Rows\":[{\"Column\":\"Industry\",\"Ifs\":[{\"IfDescription\":\"Retail\",\"Conditions\":[{\"Left\":\"Industry\",\"Operator\":\"equals\",\"CompareType\":\"Value\",\"Right\":\"retail\"}]}]}]}";

    /// <summary>Answers in place of the AI provider, keeping the request it was sent.</summary>
    private sealed class Provider(Func<string, string> answer, HttpStatusCode status = HttpStatusCode.OK) : HttpMessageHandler
    {
        /// <summary>
        /// Request and Body hold the last request and its parsed JSON body. Both stay null until
        /// SendAsync runs, and each call overwrites them.
        /// </summary>
        public HttpRequestMessage Request;
        public JsonNode Body;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            Body = JsonNode.Parse(await request.Content!.ReadAsStringAsync(cancellationToken));
            // A chat-style body has a messages array, and the prompt is its last entry. Any other
            // body is read as contents/parts, taking the first part's text. A body of neither
            // shape throws here.
            var prompt = Body["messages"] is JsonArray messages ? (string)messages.Last()!["content"] : (string)Body["contents"]![0]!["parts"]![0]!["text"];
            // The status comes from the constructor, so a test can get a 401 while the body still
            // carries the answer.
            return new HttpResponseMessage(status) { Content = new StringContent(answer(prompt), Encoding.UTF8, "application/json") };
        }
    }

    /// <summary>An OpenAI-style answer whose content is the last user message, as the stand-in answers.</summary>
    private static string Echo(string prompt) => new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["message"] = new JsonObject { ["content"] = prompt } }) }.ToJsonString();

    /// <summary>
    /// Seeds a fresh organization and saves url and model through SaveAiConfig as the admin,
    /// asserting that this succeeded. It then runs one generation and returns the raw output
    /// together with the handler, so callers can inspect what was sent. With no answer given, the
    /// handler echoes the prompt, so prompt also serves as the AI's reply.
    /// </summary>
    private static (string Output, Provider Provider) Generate(string url, string prompt, Func<string, string> answer = null, string model = "m1", string viewId = Host.ActiveAccounts, HttpStatusCode status = HttpStatusCode.OK)
    {
        var organization = Host.Seed();
        var saved = organization.RunJson("admin", "SaveAiConfig", new JsonObject { ["Url"] = url, ["Model"] = model, ["ApiKey"] = "key-1" }.ToJsonString());
        Assert.Equal("ok", (string)saved["Status"]);
        var provider = new Provider(answer ?? Echo, status);
        var input = new JsonObject { ["ViewId"] = viewId, ["ViewType"] = "savedquery", ["EntityName"] = "account", ["Prompt"] = prompt }.ToJsonString();
        // The first service is built with no user and the second for the admin.
        return (new AiService(provider).GetOutputAiGenerateRule(organization.Service(), organization.Service("admin"), input), provider);
    }

    [Fact]
    public void AiSettings_AreSavedAndShownToSystemAdministratorsOnly()
    {
        var organization = Host.Seed();
        var settings = "{\"Url\":\"https://localhost:5443/v1\",\"Model\":\"echo-model\",\"ApiKey\":\"key-1\"}";
        // A save answers with Status ok. Reading back returns Url and Model as saved but masks the
        // key with asterisks.
        Assert.Equal("ok", (string)organization.RunJson("admin", "SaveAiConfig", settings)["Status"]);
        var shown = organization.RunJson("admin", "GetAiConfig", "{}");
        Assert.Equal(("https://localhost:5443/v1", "echo-model", "********"), ((string)shown["Url"], (string)shown["Model"], (string)shown["ApiKey"]));
        // A non-admin gets Access Denied both for reading and for saving.
        Assert.StartsWith("Access Denied.", (string)organization.RunJson("user", "GetAiConfig", "{}")["Message"]);
        Assert.StartsWith("Access Denied.", (string)organization.RunJson("user", "SaveAiConfig", settings)["Message"]);
        // The same settings over plain http are refused with a message.
        Assert.Equal("A valid HTTPS AI endpoint URL is required.", (string)organization.RunJson("admin", "SaveAiConfig", settings.Replace("https:", "http:"))["Message"]);
        // Once settings are saved, WindowOnLoad reports the AI as configured.
        Assert.True((bool)organization.RunJson("admin", "WindowOnLoad", Host.SystemView(Host.ActiveAccounts))["IsAiConfigured"]!);
    }

    [Fact]
    public void AiGenerateRule_ResolvesTitlesAndLabelsToLogicalNamesAndValues()
    {
        // The echoed IndustryRule comes back rewritten. Industry becomes industrycode, the Retail
        // label becomes Picklist value 3, and an IfImage is filled in although the answer had
        // none.
        var output = JsonNode.Parse(Generate("https://localhost:5443/v1", IndustryRule).Output)!;
        Assert.Equal("ok", (string)output["Status"]);
        var row = JsonNode.Parse((string)output["Json"]!)!["Rows"]![0]!;
        Assert.Equal("industrycode", (string)row["Column"]);
        var condition = row["Ifs"]![0]!["Conditions"]![0]!;
        Assert.Equal(("industrycode", "Picklist", "3"), ((string)condition["Left"], (string)condition["Type"], (string)condition["Right"]));
        Assert.Equal("../../pl_/i/1/1.svg", (string)row["Ifs"]![0]!["IfImage"]);
    }

    [Fact]
    public void AiGenerateRule_ReportsWhatWentWrong()
    {
        // Plain text that is not rule JSON fails as an invalid response. A 401 status is reported
        // with its code. A ViewId that is not a GUID gets the view, entity and prompt message.
        Assert.Contains("The AI settings or response are invalid.", Generate("https://localhost:5443/v1", "star the retail accounts").Output);
        Assert.Contains("AI provider returned HTTP 401.", Generate("https://localhost:5443/v1", IndustryRule, status: HttpStatusCode.Unauthorized).Output);
        Assert.Contains("A valid view, entity and prompt", Generate("https://localhost:5443/v1", IndustryRule, viewId: "not-a-guid").Output);
    }

    /// <summary>
    /// Each case pairs a saved URL and model with the endpoint that must be called and the header
    /// that must carry the key. For example, the generateContent URL ending
    /// models/x:generateContent with model models/g1 must become models/g1:generateContent, so the
    /// model replaces that URL segment.
    /// </summary>
    [Theory]
    [InlineData("https://api.example.test/v1", "m1", "https://api.example.test/v1/chat/completions", "Authorization", "Bearer key-1")]
    [InlineData("https://contoso.openai.azure.com/", "m1", "https://contoso.openai.azure.com/openai/v1/chat/completions", "api-key", "key-1")]
    [InlineData("https://api.anthropic.com", "m1", "https://api.anthropic.com/v1/messages", "x-api-key", "key-1")]
    [InlineData("https://generativelanguage.googleapis.com/v1beta/models/x:generateContent", "models/g1", "https://generativelanguage.googleapis.com/v1beta/models/g1:generateContent", "x-goog-api-key", "key-1")]
    public void EachProvider_GetsItsOwnEndpointAndKeyHeader(string url, string model, string endpoint, string header, string key)
    {
        var anthropic = url.Contains("anthropic");
        var gemini = url.Contains(":generateContent");
        // Each provider replies in its own shape. The generateContent reply puts a part flagged
        // thought before the real text, so a pass shows that the thought part is not taken as the
        // answer.
        Func<string, string> answer = anthropic
            ? prompt => new JsonObject { ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = prompt }) }.ToJsonString()
            : gemini
                ? prompt => new JsonObject { ["candidates"] = new JsonArray(new JsonObject { ["content"] = new JsonObject { ["parts"] = new JsonArray(new JsonObject { ["text"] = "thinking…", ["thought"] = true }, new JsonObject { ["text"] = prompt }) } }) }.ToJsonString()
                : Echo;
        var (output, provider) = Generate(url, IndustryRule, answer, model);

        Assert.Contains("\"Status\":\"ok\"", output);
        Assert.Equal(endpoint, provider.Request.RequestUri!.ToString());
        Assert.Equal(key, string.Join(",", provider.Request.Headers.GetValues(header)));
        // Only the call to the Anthropic host must also send an anthropic-version header.
        if (anthropic) Assert.Equal("2023-06-01", provider.Request.Headers.GetValues("anthropic-version").Single());
        // Every body except the generateContent one names the model, because there the model
        // travels in the URL.
        if (!gemini) Assert.Equal(model, (string)provider.Body["model"]);
    }

    [Fact]
    public void Replies_InTypedPartsOrAFence_AreRead()
    {
        // The content arrives as an array of typed parts: a text part holding the rule, and an
        // image_url part that must not be read.
        string Parts(string prompt) => new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["message"] = new JsonObject { ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = prompt }, new JsonObject { ["type"] = "image_url", ["text"] = "x" }) } }) }.ToJsonString();
        Assert.Contains("\"Status\":\"ok\"", Generate("https://api.example.test/v1", IndustryRule, Parts).Output);
        // A reply wrapped in a json code fence is still read.
        Assert.Contains("\"Status\":\"ok\"", Generate("https://api.example.test/v1", "```json\n" + IndustryRule + "\n```").Output);
    }

    /// <summary>
    /// Each reply is a rule the editor cannot hold: a row with a CustomCondition, a row whose
    /// Custom is the string false, one column named once by title and once by logical name,
    /// isgreaterthan on a choice column, and a relative date keyword as a Date compare. All must be
    /// refused as invalid.
    /// </summary>
    [Theory]
    [InlineData("{\"Rows\":[{\"Column\":\"name\",\"CustomCondition\":{},\"Ifs\":[]}]}")]
    [InlineData("{\"Rows\":[{\"Column\":\"name\",\"Custom\":\"false\",\"Ifs\":[{\"Conditions\":[{\"Left\":\"name\",\"Operator\":\"containsdata\"}]}]}]}")]
    [InlineData("{\"Rows\":[{\"Column\":\"Industry\",\"Ifs\":[{\"Conditions\":[{\"Left\":\"industrycode\",\"Operator\":\"containsdata\"}]}]},{\"Column\":\"industrycode\",\"Ifs\":[{\"Conditions\":[{\"Left\":\"industrycode\",\"Operator\":\"containsdata\"}]}]}]}")]
    [InlineData("{\"Rows\":[{\"Column\":\"industrycode\",\"Ifs\":[{\"Conditions\":[{\"Left\":\"industrycode\",\"Operator\":\"isgreaterthan\",\"CompareType\":\"Value\",\"Right\":\"1\"}]}]}]}")]
    [InlineData("{\"Rows\":[{\"Column\":\"createdon\",\"Ifs\":[{\"Conditions\":[{\"Left\":\"createdon\",\"Operator\":\"equals\",\"CompareType\":\"Date\",\"Right\":\"CURRENT_WEEK\"}]}]}]}")]
    public void Sanitiser_RefusesWhatTheEditorCannotHold(string reply)
    {
        Assert.Contains("The AI settings or response are invalid.", Generate("https://api.example.test/v1", reply).Output);
    }
}
