/*
 * Drives FSELink2.exe end to end through files in a temporary work folder. Start launches it under
 * mono with that folder, the prefix "01" and extra arguments. Send writes a query file and then an
 * endpoint file. Answered polls until the program has removed the endpoint file and written
 * matching text into 01response.xml. All tests in the class share one StandIns fixture, so its
 * certificate store and server are set up once, while each test instance gets its own work folder.
 */
using System.IO;
using Xunit;

namespace FSELink2.Tests;

/// <summary>Jobs of FSELink2.exe, started under mono as a user starts it, each in its own folder.</summary>
public class ProgramTests : IClassFixture<StandIns>
{
    private readonly StandIns standIns;
    /// <summary>
    /// The path ends with a slash because every path below is built by string concatenation, not
    /// Path.Combine.
    /// </summary>
    private readonly string work = Directory.CreateTempSubdirectory("fse-work").FullName + "/";

    public ProgramTests(StandIns standIns) => this.standIns = standIns;

    private Run Start(string cnsPin, params string[] args) =>
        new("mono", work, standIns, cnsPin, [Path.Combine(StandIns.Root, "src/bin/Debug/net48/FSELink2.exe"), work, "01", .. args]);

    /// <summary>
    /// This is empty until the program writes a response, so Contains checks fail and the polling
    /// in Until keeps trying.
    /// </summary>
    private string Response => File.Exists(work + "01response.xml") ? File.ReadAllText(work + "01response.xml") : "";

    // The endpoint file appears whole and last, as the program expects.
    private void Send(string service, string query, string endpoint = null)
    {
        File.WriteAllText(work + "01query.txt", query);
        // A null endpoint selects the server from StandIns on its chosen port, while an empty
        // string is written as it is instead of falling back.
        File.WriteAllText(work + "next", endpoint ?? $"https://localhost:{standIns.Port}/services/{service}");
        File.Move(work + "next", work + "01endpoint.txt");
    }

    /// <summary>
    /// A missing endpoint file shows the program has taken the request, and both conditions must
    /// hold within the polling window of Until.
    /// </summary>
    private bool Answered(string text) => Run.Until(() => !File.Exists(work + "01endpoint.txt") && Response.Contains(text));

    [Fact]
    public void FewerThanThreeArgumentsPrintUsageAndWriteNothing()
    {
        using var run = Start(null);
        Assert.True(run.Process.WaitForExit(30000));
        Assert.Contains("Uso: FSELink2.exe", run.Output);
        // With too few arguments the program must create nothing in the work folder, not even a
        // response file.
        Assert.Empty(Directory.GetFileSystemEntries(work));
    }

    [Fact]
    public void UnknownSerialWritesE001AndEnds()
    {
        using var run = Start(null, "FFFF");
        Assert.True(run.Process.WaitForExit(30000));
        Assert.Contains("<codice>E001</codice>", Response);
        Assert.Contains("Certificato CNS non trovato FFFF", Response);
    }

    /// <summary>
    /// Whatever the PIN outcome, the program must still reach its command loop and report E000. The
    /// last row starts it with CNS_PIN absent from its environment.
    /// </summary>
    [Theory]
    [InlineData("12345678", "12345678", "PIN iniettato nel modulo della Smart Card con successo!")]
    [InlineData("12345678", "87654321", "Errore iniezione PIN: Impossibile iniettare il PIN nel modulo CSP legacy.")]
    [InlineData("12345678", "", "Errore iniezione PIN: Il PIN non pu")]
    [InlineData(null, "12345678", "Errore iniezione PIN: Impossibile acquisire il contesto crittografico della Smart Card.")]
    public void CardIsFoundAndProgramActivatesWhateverThePin(string cnsPin, string pin, string message)
    {
        using var run = Start(cnsPin, "1A2B3C4D", pin);
        Assert.True(run.WaitFor("In attesa di comandi"), run.Output);
        Assert.Contains("CN=RSSMRA80A01F839X", run.Output);
        Assert.Contains("HAS PRIVATE KEY: True", run.Output);
        Assert.Contains(message, run.Output);
        Assert.Contains("<codice>E000</codice>", Response);
    }

    [Fact]
    public void RequestsAreSentWithTheCardAndAnsweredInTurn()
    {
        using var run = Start("12345678", "1A2B3C4D", "12345678");
        Send("fseRecuperoContesto", "<a/>");
        // lunghezza 4 is the length of the query "<a/>".
        Assert.True(Answered("<servizio>/services/fseRecuperoContesto</servizio><cn>RSSMRA80A01F839X</cn><contentType>text/xml; charset=utf-8</contentType><lunghezza>4</lunghezza>"), run.Output);
        // The consumed query is kept as 01query-old.txt.
        Assert.Equal("<a/>", File.ReadAllText(work + "01query-old.txt"));
        Send("fseComunicazioneMetadati", "--Part_Tes\r\n\r\n<b/>\r\n--Part_Tes--");
        Assert.True(Answered("<contentType>multipart/related; type=\"application/xop+xml\"; start=\"20022004\"; start-info=\"text/xml\" ; boundary=\"Part_Tes\"</contentType><soapAction />"), run.Output);
        Assert.EndsWith("/services/fseComunicazioneMetadati", File.ReadAllText(work + "01endpoint-old.txt"));
        Assert.False(run.Process.HasExited);
    }

    [Fact]
    public void ErrorsReachResponseFileAndLoopGoesOn()
    {
        using var run = Start(null, "1A2B3C4D");
        Send("fseRecuperoContesto", "non XML");
        Assert.True(Answered("<faultstring>XML non ben formato"), run.Output);
        Assert.True(run.WaitFor("=== FULL ERROR ==="), run.Output);
        Assert.Contains("<faultstring>XML non ben formato", run.Output);
        // Port 1 on localhost is expected to refuse the connection, giving E002. The empty
        // endpoint then gives E003, and the final normal request shows the loop survived both.
        Send(null, "<a/>", "https://localhost:1/services/fseRecuperoContesto");
        Assert.True(Answered("<codice>E002</codice>"), run.Output);
        Send(null, "<a/>", "");
        Assert.True(Answered("<codice>E003</codice>"), run.Output);
        Send("fseRecuperoContesto", "<a/>");
        Assert.True(Answered("<cn>RSSMRA80A01F839X</cn>"), run.Output);
    }
}
