/*
 * Runs the built Program.dll as a child process, in a fresh temporary working directory, with a
 * key, a salt, an invoice number, a file path and a domain. It then checks what the program prints
 * and what it appends to response.log. The first test starts InvoicingServer.dll on a free port
 * and uploads two invoices in turn, so the log must hold both entries in that order.
 */
using System.Diagnostics;
using Xunit;

public class ProgramTests
{
    const string Date = @"\d\d/\d\d/\d{4} \d\d:\d\d:\d\d (am|pm)";
    readonly string dir = Directory.CreateTempSubdirectory().FullName;

    Process Start(string dll, params string[] args) => Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, dll), .. args]) { WorkingDirectory = dir, RedirectStandardOutput = true })!;

    string Run(params string[] args)
    {
        using var program = Start("Program.dll", args);
        return program.StandardOutput.ReadToEnd();
    }

    string Log => File.ReadAllText(Path.Combine(dir, "response.log"));

    [Fact]
    public void UploadsInvoicesAndLogsEachAnswer()
    {
        // Port 0 lets the system choose a free port. The loop reads the server's output until it
        // announces its address, and the URL is cut from "http" onward.
        using var server = Start("InvoicingServer.dll", "--urls", "http://127.0.0.1:0", "--ApiKey", "KEY", "--Salt", "SALT");
        string line;
        while (!(line = server.StandardOutput.ReadLine()!).Contains("Now listening on:")) { }
        var url = line[line.IndexOf("http")..];
        var log = "";
        try
        {
            foreach (var invoiceNo in new[] { "INV-1", "INV-2" })
            {
                var file = Path.Combine(dir, invoiceNo + ".pdf");
                File.WriteAllText(file, "%PDF " + invoiceNo);
                // The key and salt are printed masked as ***, followed by the invoice number,
                // file, domain and upload endpoint.
                var head = $"***|***|{invoiceNo}|{file}|{url}|{url}/v1/uploadinvoicefile\n";
                var output = Run("KEY", "SALT", invoiceNo, file, url);
                Assert.StartsWith(head, output);
                var answer = output[head.Length..];
                Assert.Contains("\"status\":\"success\"", answer);
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(dir, "uploads", invoiceNo + ".pdf")));
                // Answers are regex-escaped because the whole expected log is matched as one
                // pattern with the date placeholder.
                log += $"\n\n{Date} For Invoice number {invoiceNo} :- {System.Text.RegularExpressions.Regex.Escape(answer)}";
            }
            Assert.Matches($"^{log}$", Log);
        }
        finally { server.Kill(); }
    }

    [Fact]
    public void MissingFileAndNoDomainGiveAnEmptyAnswer()
    {
        var output = Run("KEY", "SALT", "INV-9", "missing.pdf", "");
        Assert.Equal("***|***|INV-9|missing.pdf|https://secure.invoicing.example|https://secure.invoicing.example/v1/uploadinvoicefile\n", output);
        Assert.Matches($"^\n\n{Date} For Invoice number INV-9 :- $", Log);
    }
}
