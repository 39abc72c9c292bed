// Stand-in for the photo tagging web service that Classes/Api.cs calls at Globals.MainWebUrl
// (see README). It answers the three requests the program sends, in the shapes Api.cs reads, and
// works every answer out from the request. Start it with --urls http://127.0.0.1:<port>.
using System.Text.RegularExpressions;

const string ApiKeyName = "XApiKey";
const string ApiKeyValue = "YOUR_API_KEY"; // the key the program sends (Globals.ApikeyValue)
const string ProcessedMarker = "MibeTec - AI";

var app = WebApplication.CreateBuilder(args).Build();

app.Use(async (context, next) =>
{
    if (context.Request.Headers[ApiKeyName] != ApiKeyValue)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next();
});

// Keywords: the words of the file's name and the picture's orientation, read from its BMP header.
app.MapPost("/Image/keywords", (AppPayLoad body) =>
{
    var content = body.PayLoad?.requests?.FirstOrDefault()?.image?.content;
    if (string.IsNullOrEmpty(content))
    {
        return new ServiceResponse<List<string>>(null, false, "No image content");
    }

    var picture = Convert.FromBase64String(content);
    if (picture.Length < 26 || picture[0] != 'B' || picture[1] != 'M')
    {
        return new ServiceResponse<List<string>>(null, false, "The image is not a BMP");
    }

    var width = BitConverter.ToInt32(picture, 18);
    var height = Math.Abs(BitConverter.ToInt32(picture, 22));
    var name = Path.GetFileNameWithoutExtension((body.FileName ?? "").Replace('\\', '/').Split('/').Last());
    var keywords = Regex.Split(name, @"\P{L}+").Where(word => word != "").ToList();
    keywords.Add(width > height ? "landscape" : width < height ? "portrait" : "square");
    return new ServiceResponse<List<string>>(keywords, true, "");
});

// Title and description: the title from the first keywords, a sentence naming all of them.
app.MapPost("/OpenAI/generate-title-description", (List<string> keywords) =>
{
    var words = keywords.Where(keyword => keyword != ProcessedMarker).ToList();
    if (words.Count == 0)
    {
        return new ServiceResponse<ImageTitleAndDescription>(null, false, "No keywords");
    }

    var title = string.Join(" ", words.Take(3).Select(word => char.ToUpper(word[0]) + word.Substring(1)));
    var description = "A picture of " + (words.Count == 1
        ? words[0]
        : string.Join(", ", words.Take(words.Count - 1)) + " and " + words.Last()) + ".";
    return new ServiceResponse<ImageTitleAndDescription>(new ImageTitleAndDescription(null, title, description), true, "");
});

// Blog text: a heading, then one paragraph per image from its title and description.
app.MapPost("/OpenAI/generate-blog-text", (List<ImageTitleAndDescription> images) =>
{
    if (images.Count == 0)
    {
        return Results.BadRequest();
    }

    var paragraphs = images.Select(image =>
        (image.Title ?? Path.GetFileName(image.Filename ?? "")) + "\n" + (image.Description ?? ""));
    var text = "# " + images.Count + " pictures\n\n" + string.Join("\n\n", paragraphs) + "\n";
    return Results.Ok(new { data = text, success = true, errorCode = 0, message = "" });
});

app.Run();

record ServiceResponse<T>(T? Data, bool Success, string Message);

record ImageTitleAndDescription(string? Filename, string? Title, string? Description);

record AppPayLoad(PayLoad? PayLoad, string? FileName);

record PayLoad(List<Request>? requests);

record Request(RequestImage? image);

record RequestImage(string? content);
