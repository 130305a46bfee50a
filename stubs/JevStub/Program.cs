// Stand-in for the outside Jev judgment service that JevJudgment.Evaluate posts to (it can't be
// had here). Start it with `dotnet run --project stubs/JevStub -- http://127.0.0.1:PORT/` and set
// SECURESYNC_JEV_ENDPOINT to that address. It answers each POST carrying a bearer key with a
// JevResult computed from the request:
// - "choice" questions: each option's forms (the canonical form and its 別表記 aliases) are compared
//   with data["observed"] after NameDictionary.Key; "none" takes what the best match lacks, and a
//   softmax turns these scores into probabilities over exactly the offered keys;
// - "score" questions: the share of data["query"]'s words found in data[key] places the score on
//   the labels "0" to "3", shared between the two nearest labels.
using System.Net;
using System.Text.Json;
using SecureSync.Core;

var listener = new HttpListener();
listener.Prefixes.Add(args.Length == 1 ? args[0] : throw new ArgumentException("usage: JevStub http://127.0.0.1:PORT/"));
listener.Start();
Console.WriteLine("Jev stand-in listening on " + args[0]);
while (true)
{
    var context = await listener.GetContextAsync();
    using var response = context.Response;
    if (context.Request.HttpMethod != "POST" || context.Request.Headers["Authorization"]?.StartsWith("Bearer ") != true) { response.StatusCode = 401; continue; }
    try
    {
        using var request = await JsonDocument.ParseAsync(context.Request.InputStream);
        var body = Wire.Encode(Judge(request.RootElement));
        response.ContentType = "application/json";
        await response.OutputStream.WriteAsync(body);
    }
    catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException) { response.StatusCode = 400; }
}

static JevResult Judge(JsonElement request)
{
    var data = request.GetProperty("data").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString() ?? "");
    var answers = new Dictionary<string, JevAnswer>();
    foreach (var question in request.GetProperty("questions").EnumerateObject())
    {
        var type = question.Value.GetProperty("type").GetString()!;
        var criteria = question.Value.GetProperty("criteria");
        if (type == "choice")
        {
            var observed = NameDictionary.Key(data["observed"]);
            var scores = criteria.EnumerateObject().Where(o => o.Name != "none")
                .ToDictionary(o => o.Name, o => Forms(o.Value.GetString()!).Max(f => Similarity(NameDictionary.Key(f), observed)));
            scores["none"] = 1 - scores.Values.DefaultIfEmpty(0).Max();
            var probabilities = Softmax(scores);
            var choice = probabilities.MaxBy(p => p.Value).Key;
            answers[question.Name] = new JevAnswer(type, Choice: choice, Probabilities: probabilities, Confidence: probabilities[choice]);
        }
        else
        {
            var words = data["query"].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(NameDictionary.Key).ToArray();
            var excerpt = NameDictionary.Key(data[question.Name]);
            var target = (criteria.GetArrayLength() - 1) * words.Count(excerpt.Contains) / (double)Math.Max(1, words.Length);
            var probabilities = Enumerable.Range(0, criteria.GetArrayLength()).ToDictionary(k => k.ToString(), k => Math.Max(0, 1 - Math.Abs(k - target)));
            answers[question.Name] = new JevAnswer(type, Score: target, Probabilities: probabilities, Confidence: probabilities.Values.Max());
        }
    }
    return new JevResult(request.GetProperty("model").GetString()!, answers);
}

// "Canonical（別表記: a、b）" as JevJudgment.Name writes an option.
static string[] Forms(string option) =>
    option.Split("（別表記: ") is [var canonical, var aliases] ? [canonical, .. aliases.TrimEnd('）').Split('、', StringSplitOptions.RemoveEmptyEntries)] : [option];

// 1 for equal texts, falling with the edit distance relative to the longer text.
static double Similarity(string a, string b)
{
    var row = Enumerable.Range(0, b.Length + 1).ToArray();
    for (var i = 1; i <= a.Length; i++)
    {
        var diagonal = row[0]; row[0] = i;
        for (var j = 1; j <= b.Length; j++)
            (diagonal, row[j]) = (row[j], Math.Min(Math.Min(row[j], row[j - 1]) + 1, diagonal + (a[i - 1] == b[j - 1] ? 0 : 1)));
    }
    return 1 - row[b.Length] / (double)Math.Max(1, Math.Max(a.Length, b.Length));
}

static Dictionary<string, double> Softmax(Dictionary<string, double> scores)
{
    var weights = scores.ToDictionary(s => s.Key, s => Math.Exp(s.Value / 0.1));
    var total = weights.Values.Sum();
    return weights.ToDictionary(w => w.Key, w => w.Value / total);
}
