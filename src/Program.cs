/*
 * Runs a file-driven bridge that sends requests using a smart card certificate. From a working
 * directory, a user id, a certificate serial and an optional PIN, it finds the certificate in the
 * current user's store and optionally supplies the PIN. It then loops forever. It waits for a
 * query file and an endpoint file prefixed by the user id, reads them, and renames them to "-old"
 * copies. It then POSTs the query over TLS with the certificate as client credential. Results go
 * to the user-prefixed response.xml, as either the server's reply or a return/codice/descrizione
 * document from fReturn.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Xml.Linq;

class Program
{
    /// <summary>
    /// Shared state set once in Main and read by fReturn and EseguiChiamataHttp; cDir is joined to
    /// file names by plain concatenation, so it must end with a separator, as in the usage text.
    /// </summary>
    private static string cDir = "";
    private static string cIdUtente = "";
    private static string cSeriale = "";
    private static string cPinCode = ""; 
    private static string cFileResponse = "";
    private static string cFileQuery = "";
    private static string cFileEndpoint = "";
    
    private const int SW_HIDE = 0;
    [DllImport("kernel32.dll")] private static extern IntPtr GetConsoleWindow();
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    static void Main(string[] args)
    {
        Console.WriteLine("FSELink2 Versione v2.0b - 2026-07-13 - TelriFen-Napoli - Tutti i diritti riservati");
        
        // Three arguments are required; a fourth, the PIN, is optional.
        if (args.Length < 3) {
            Console.WriteLine("Uso: FSELink2.exe \\WINSPAM\\FSELink\\ 01 Seriale [Pincode]");
            return;
        }

        cDir = args[0];
        cIdUtente = args[1];
        cSeriale = args[2];
        // null means no PIN was given, and it is what skips injection below.
        cPinCode = args.Length > 3 ? args[3] : null;

        Console.WriteLine("Directory lavoro: " + cDir);
        Console.WriteLine("Id Utente: " + cIdUtente);
        Console.WriteLine("Seriale CNS: " + cSeriale);
        if (cPinCode == null) Console.WriteLine("PinCode: NON FORNITO"); else Console.WriteLine("PinCode: ****");

        X509Certificate2 cert = GetCertificateBySerial(cSeriale);
        if (cert == null) {
            Console.WriteLine("Certificato CNS non trovato " + cSeriale);
            fReturn("E001", "Certificato CNS non trovato " + cSeriale);
            return;
        }

        Console.WriteLine($"\nINFO CERTIFICATO \n{cert.Subject}\nHAS PRIVATE KEY: {cert.HasPrivateKey}");

        // INIEZIONE DEL PIN NEL PROVIDER DELLA SCHEDA CNS
        try {
            // A failed injection is only printed: execution goes on and E000 is still written.
            if (cPinCode != null) {
                cert.InjectPin(cPinCode);
                Console.WriteLine("PIN iniettato nel modulo della Smart Card con successo!");
            }
        } catch (Exception ex) {
            Console.WriteLine("Errore iniezione PIN: " + ex.Message);
        }

        // Conferma attivazione
        fReturn("E000", "FSELink2 attivato correttamente");

        // With cDir "\WINSPAM\FSELink\" and user "01" this gives "\WINSPAM\FSELink\01query.txt".
        cFileQuery = cDir + cIdUtente + "query.txt";
        cFileEndpoint = cDir + cIdUtente + "endpoint.txt";
        cFileResponse = cDir + cIdUtente + "response.xml";

        // Spinner index cycles 0..3; after 3, (3+1) % 4 wraps back to 0.
        int zOrology = 0;
        string[] clessidra = { "|", "/", "-", "\\" };

        while (true)
        {
            Console.WriteLine("In attesa di comandi");
            
            // Polls once a second until both files exist, so a query without an endpoint file
            // keeps waiting.
            while (!File.Exists(cFileQuery) || !File.Exists(cFileEndpoint)) {
                Console.Write(clessidra[zOrology] + "\r");
                zOrology = (zOrology + 1) % clessidra.Length;
                System.Threading.Thread.Sleep(1000);
            }

            byte[] data = File.ReadAllBytes(cFileQuery);
            string cEndpointUrl = File.ReadAllText(cFileEndpoint);

            string cFileQueryOld = cDir + cIdUtente + "query-old.txt";
            string cFileEndpointOld = cDir + cIdUtente + "endpoint-old.txt";
            
            // The old copies are removed first because File.Move throws when the destination
            // already exists.
            if (File.Exists(cFileQueryOld)) File.Delete(cFileQueryOld);
            if (File.Exists(cFileEndpointOld)) File.Delete(cFileEndpointOld);
            
            File.Move(cFileQuery, cFileQueryOld);
            File.Move(cFileEndpoint, cFileEndpointOld);

            // A malformed or empty endpoint, or one that is not http(s), is answered with E003 and
            // the loop waits for the next request; the files are already renamed, so the same
            // request is not picked up again.
            Uri uri;
            if (!Uri.TryCreate(cEndpointUrl, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) {
                fReturn("E003", "Endpoint non valido: " + cEndpointUrl);
                continue;
            }
            // These settings apply to the service point for the URI's scheme, host and port, and
            // later requests to it reuse them; MaxIdleTime 600000 ms is ten minutes.
            ServicePoint sp = ServicePointManager.FindServicePoint(uri);
            sp.ConnectionLimit = 10;
            sp.MaxIdleTime = 600000;

            Console.WriteLine("\n--- ESECUZIONE RICHIESTA ---");
            EseguiChiamataHttp(cEndpointUrl, data, cert);

            // The window is hidden only after a request that reached the HTTP call, so it stays
            // visible until the first such request; an E003 skips this.
            IntPtr hWnd = GetConsoleWindow();
            if (hWnd != IntPtr.Zero) ShowWindow(hWnd, SW_HIDE);
        }
    }

    private static void EseguiChiamataHttp(string url, byte[] data, X509Certificate2 cert)
    {
        try
        {
            HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(url);
            httpRequest.KeepAlive = true;
            httpRequest.Method = "POST";

            // An endpoint whose URL contains this text is sent as MTOM/XOP multipart, so the query
            // file must already be a multipart body using boundary Part_Tes and the start part
            // named in the header; any other endpoint gets plain SOAP XML.
            if (url.Contains("fseComunicazioneMetadati"))
            {
                httpRequest.Headers.Add("SOAPAction", "");
                httpRequest.Headers.Add("MIME-Version", "1.0");
                httpRequest.Headers.Add("Accept-Encoding", "gzip,deflate");
                httpRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                httpRequest.ContentType = "multipart/related; type=\"application/xop+xml\"; start=\"20022004\"; start-info=\"text/xml\" ; boundary=\"Part_Tes\" ";
                httpRequest.Accept = "*/*";
            }
            else {
                httpRequest.ContentType = "text/xml; charset=utf-8";
            }

            httpRequest.ClientCertificates.Add(cert);
            // The server certificate is accepted only when validation reports no policy errors.
            httpRequest.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;

            using (Stream dataStream = httpRequest.GetRequestStream()) {
                dataStream.Write(data, 0, data.Length);
            }

            // On success the reply body replaces the response file verbatim; the status code is
            // only printed.
            using (HttpWebResponse httpResponse = (HttpWebResponse)httpRequest.GetResponse())
            using (StreamReader streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                Console.WriteLine($"STATUS: {httpResponse.StatusCode}");
                string result = streamReader.ReadToEnd();
                File.WriteAllText(cFileResponse, result);
            }
        }
        catch (WebException wex)
        {
            Console.WriteLine("\n=== ERROR RESPONSE ===");
            // HTTP error statuses arrive here with a Response, and their body is saved just like a
            // normal reply, so the caller reads the server's fault text rather than an E code.
            if (wex.Response != null) {
                using (Stream respStream = wex.Response.GetResponseStream())
                using (StreamReader sr = new StreamReader(respStream)) {
                    string errBody = sr.ReadToEnd();
                    Console.WriteLine(errBody);
                    File.WriteAllText(cFileResponse, errBody);
                }
            } else {
                // No reply at all (timeout, refused connection, TLS failure): E002, so the caller
                // does not read the previous response.
                fReturn("E002", "Errore di comunicazione: " + wex.Message);
            }
            // Printed in both branches; exceptions other than WebException are not caught here or
            // in Main.
            Console.WriteLine("\n=== FULL ERROR ===\n" + wex.Message);
        }
    }

    /// <summary>
    /// Finds the certificate by serial in the current user's personal store; validOnly false lets
    /// expired or untrusted certificates match, and when several match, the first is returned.
    /// </summary>
    private static X509Certificate2 GetCertificateBySerial(string serial)
    {
        using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser)) {
            store.Open(OpenFlags.ReadOnly);
            var certs = store.Certificates.Find(X509FindType.FindBySerialNumber, serial, false);
            if (certs.Count == 0) return null;
            return certs[0]; 
        }
    }

    /// <summary>
    /// Overwrites the response file with a return document; Path.Combine inserts a separator when
    /// cDir lacks one.
    /// </summary>
    public static void fReturn(string codice, string descrizione)
    {
        string cFileName = Path.Combine(cDir, cIdUtente + "response.xml");
        Console.WriteLine("Produco file xml " + cFileName);
        
        XDocument xmlDoc = new XDocument(
            new XElement("return",
                new XElement("codice", codice),
                new XElement("descrizione", descrizione)));
        
        xmlDoc.Save(cFileName);
    }
}
