// Stand-in for the invoicing service, which can't be reached here: checks api_key and hash, stores invoice_file under uploads/.
using System.Security.Cryptography;
using System.Text;

var app = WebApplication.Create(args);
string apiKey = app.Configuration["ApiKey"], salt = app.Configuration["Salt"];

app.MapPost("/v1/uploadinvoicefile", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string key = form["api_key"], invoiceNo = form["invoice_no"];
    var hash = Convert.ToHexString(SHA512.HashData(Encoding.UTF8.GetBytes($"{salt}|{key}|{invoiceNo}")));
    if (key != apiKey || form["hash"] != hash) return Results.Json(new { status = "error", message = "invalid api_key or hash" }, statusCode: 401);
    var file = form.Files["invoice_file"];
    if (file is null) return Results.Json(new { status = "error", message = "no invoice_file" }, statusCode: 400);
    var name = Path.GetFileName(file.FileName);
    Directory.CreateDirectory("uploads");
    await using (var stored = File.Create(Path.Combine("uploads", name))) await file.CopyToAsync(stored);
    return Results.Json(new { status = "success", invoice_no = invoiceNo, file = name, size = file.Length });
});

app.Run();
